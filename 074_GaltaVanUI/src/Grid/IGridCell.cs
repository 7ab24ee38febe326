namespace GaltaVan.UI
{
	/// <summary>Cell of a grid matrix: the kind of its value and the value.</summary>
	public interface IGridCell
	{
		CellType getType();
		object getData();
	}
}
