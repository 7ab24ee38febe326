using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>
	/// Told of changes of a grid matrix (or of its formats). A start or count of -1 stands for all
	/// rows or all columns.
	/// </summary>
	public interface IMatrixListener : IEventListener
	{
		void sizeChanged();
		void rowHeaderChanged(int startRow, int nRows);
		void columnHeaderChanged(int startColumn, int nColumns);
		void dataChanged(int startRow, int startColumn, int nRows, int nColumns);
	}
}
