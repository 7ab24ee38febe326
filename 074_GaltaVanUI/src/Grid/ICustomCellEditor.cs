using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>Editor that a matrix gives the grid for one of its custom cells; the grid places, shows and focuses it.</summary>
	public interface ICustomCellEditor : IDisposable
	{
		Rectangle Bounds { get; set; }
		bool Focus();
		bool Visible { get; set; }
		Control Parent { get; set; }
		/// <summary>Whether the user changed the value since the edit began.</summary>
		bool Modified { get; }
		bool Focused { get; }
		/// <summary>The cell as edited, which the grid hands back to the matrix's endEdit.</summary>
		IGridCell CellData { get; }
		event EventHandler LostFocus;
		event KeyPressEventHandler KeyPress;
	}
}
