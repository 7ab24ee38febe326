namespace GaltaVan.LabAssistant.UI {
	/// <summary>The unit of a stored line width (LineWidthPicker.WidthDataUnit). The report graph's
	/// widths are stored in twentieths of a point, as the graph draws them, which its pages'
	/// designer code spells PT and Points: twips.</summary>
	public enum LengthUnit {
		Twips,
		Points = Twips,
		PT = Twips,
		Inch,
		Millimeter,
		Mm = Millimeter,
		Point
	}
}
