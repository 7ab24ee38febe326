using System;

namespace GaltaVan.UI
{
	/// <summary>A change of a grid matrix as a <see cref="MatrixMulticaster"/> hands it to its listeners.</summary>
	public class MatrixEvent : ICloneable
	{
		public enum Kind
		{
			Size,
			RowHeader,
			ColumnHeader,
			Data
		}

		public Kind kind;
		public int startRow = -1;
		public int startColumn = -1;
		public int nRows = -1;
		public int nColumns = -1;

		public MatrixEvent()
		{
		}

		public MatrixEvent(Kind kind, int startRow, int startColumn, int nRows, int nColumns)
		{
			this.kind = kind;
			this.startRow = startRow;
			this.startColumn = startColumn;
			this.nRows = nRows;
			this.nColumns = nColumns;
		}

		public object Clone()
		{
			return MemberwiseClone();
		}
	}
}
