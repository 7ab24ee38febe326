using System.Drawing;

namespace GaltaVan.UI
{
	/// <summary>A matrix that draws its custom cells itself and gives the editors for them.</summary>
	public interface ICustomGridCellProvider
	{
		void Paint(Graphics g, IGridCell cell, Rectangle rect);
		ICustomCellEditor GetCellEditor(IGridCell cell);
	}
}
