namespace GaltaVan.UI.RichTexts
{
	/// <summary>How text lines up at a tab stop or in a paragraph.</summary>
	public enum Justification
	{
		Left,
		Center,
		Right
	}
}
