namespace GaltaVan.LabAssistant.UI {
	/// <summary>The unit of a stored line width (LineWidthPicker.WidthDataUnit).</summary>
	public enum LengthUnit {
		Twips,
		Inch,
		Millimeter,
		Mm = Millimeter,
		Point,
		Points = Point,
		PT = Point
	}
}
