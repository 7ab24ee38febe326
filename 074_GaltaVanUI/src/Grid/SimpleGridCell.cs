namespace GaltaVan.UI
{
	/// <summary>Grid cell that holds its kind and value as given.</summary>
	public class SimpleGridCell : IGridCell
	{
		private readonly CellType type;
		private readonly object data;

		public SimpleGridCell(CellType type, object data)
		{
			this.type = type;
			this.data = data;
		}

		public SimpleGridCell(CellType type)
			: this(type, null)
		{
		}

		public CellType getType() { return type; }
		public object getData() { return data; }
	}
}
