namespace GaltaVan.UI
{
	/// <summary>How an element selector sizes its elements.</summary>
	public enum ElementSelectorSizeMode
	{
		Auto,
		MaintainMinSize = Auto,
		Fill
	}
}
