namespace GaltaVan.UI.RichTexts
{
	/// <summary>How a run of text is underlined. The parts name the two kinds in several ways.</summary>
	public enum Underline
	{
		None = 0,
		NoUnderline = None,
		none = None,
		Single = 1,
		SingleUnderline = Single,
		Standard = Single,
		normal = Single
	}
}
