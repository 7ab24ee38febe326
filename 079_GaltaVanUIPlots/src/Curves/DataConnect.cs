namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// How a curve joins its points (CurveAppearance.dataConnect, "appearance.lineType" in data
	/// sets).
	/// </summary>
	public static class DataConnect
	{
		/// <summary>Points are not joined.</summary>
		public const int None = 0;
		/// <summary>Straight lines from point to point, where the data array joins them.</summary>
		public const int Lines = 1;
		/// <summary>Points are not joined; a horizontal line runs from each point to the y axis.</summary>
		public const int NoneHorDrop = 2;
	}
}
