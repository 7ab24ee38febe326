namespace GaltaVan.UI.Layouts
{
	/// <summary>The margins and gaps, in pixels, that code laying out controls keeps.</summary>
	public static class AutoLayoutGuidelines
	{
		public const int DefaultHorizontalBorderMargin = 8;
		public const int DefaultVerticalBorderMargin = 8;
		public const int DefaultHorizontalControlGap = 6;
		public const int DefaultVerticalControlGap = 6;
		/// <summary>The room a group box's caption takes above its contents.</summary>
		public const int DefaultGroupBoxTopPad = 16;
	}
}
