using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>
	/// The data of a grid: its size, cells and headers, and the edits of its cells. A
	/// <see cref="GridControl"/> shows it and hands the user's edits back: startEdit gives the cell
	/// to edit (null where the cell may not be edited), endEdit takes it as edited.
	/// </summary>
	public interface IGridMatrix
	{
		/// <summary>Holds the matrix unchanged until Unlock; calls may nest on one thread.</summary>
		void Lock();
		void Unlock();
		IGridCell elementAt(int x, int y);
		RichString ColHeaderAt(int x);
		RichString RowHeaderAt(int y);
		/// <summary>Width columns by Height rows.</summary>
		SizeI getSize();
		/// <summary>Whether the grid shows an empty column beyond the last, where typing adds one.</summary>
		bool getExpandHorizontally();
		/// <summary>Whether the grid shows an empty row below the last, where typing adds one.</summary>
		bool getExpandVertically();
		IGridCell startEdit(int x, int y);
		void endEdit(IGridCell cell);
		/// <summary>Begins a change of several cells; false when the matrix takes them one by one.</summary>
		bool startUpdate();
		void endUpdate();
		/// <summary>Adds an <see cref="IMatrixListener"/>, told of changes of size, headers and cells.</summary>
		void AddMatrixListener(IEventListener listener);
		void RemoveMatrixListener(IEventListener listener);
	}
}
