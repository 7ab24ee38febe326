using System;

namespace GaltaVan.UI.Layouts
{
	/// <summary>Row of cells of a RowLayouter; disposing it disposes nothing but takes its cells away.</summary>
	public class LayoutRow : IDisposable
	{
		private LayoutCell[] cells;

		public LayoutRow(params LayoutCell[] cells)
		{
			this.cells = cells ?? new LayoutCell[0];
		}

		public LayoutCell[] GetCells()
		{
			return (LayoutCell[])cells.Clone();
		}

		public void Dispose()
		{
			cells = new LayoutCell[0];
		}
	}
}
