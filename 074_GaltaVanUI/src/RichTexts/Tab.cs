namespace GaltaVan.UI.RichTexts
{
	/// <summary>A tab stop, its position in points from the paragraph's left indent.</summary>
	public class Tab
	{
		public readonly float Position;
		public readonly Justification Justification;

		public Tab(float position, Justification justification)
		{
			Position = position;
			Justification = justification;
		}
	}
}
