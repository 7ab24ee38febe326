using System;

namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// An immutable real matrix with the block operations that the equation builders use: products,
	/// sums, transpose, inverse, padding with zero rows or columns, stacking and concatenation.
	/// The entries are kept in a plain array; a matrix may have zero rows or zero columns.
	/// </summary>
	[Serializable]
	public class SimpleSparseMatrix
	{
		private readonly double[,] m;

		/// <summary>A matrix holding a copy of entries.</summary>
		public SimpleSparseMatrix(double[,] entries) {
			m = (double[,])entries.Clone();
		}

		/// <summary>A zero matrix of height rows and width columns.</summary>
		public SimpleSparseMatrix(int height, int width) {
			m = new double[height, width];
		}

		private SimpleSparseMatrix(double[,] entries, bool own) {
			m = entries;
		}

		public int Height { get { return m.GetLength(0); } }
		public int Width { get { return m.GetLength(1); } }

		public double this[int row, int column] {
			get { return m[row, column]; }
		}

		/// <summary>A copy of the entries.</summary>
		public double[,] Entries {
			get { return (double[,])m.Clone(); }
		}

		public SimpleSparseMatrix Transpose {
			get {
				double[,] r = new double[Width, Height];
				for (int i = 0; i < Height; i++)
					for (int j = 0; j < Width; j++)
						r[j, i] = m[i, j];
				return new SimpleSparseMatrix(r, true);
			}
		}

		/// <summary>
		/// The inverse, by Gauss-Jordan elimination with partial pivoting. Throws
		/// ArithmeticException when the matrix is not square or is singular.
		/// </summary>
		public SimpleSparseMatrix Inverse {
			get {
				int n = Height;
				if (Width != n)
					throw new ArithmeticException("Only a square matrix has an inverse");
				double[,] a = Entries;
				double[,] inv = new double[n, n];
				for (int i = 0; i < n; i++)
					inv[i, i] = 1;
				for (int col = 0; col < n; col++) {
					int pivot = col;
					for (int i = col + 1; i < n; i++)
						if (Math.Abs(a[i, col]) > Math.Abs(a[pivot, col]))
							pivot = i;
					if (a[pivot, col] == 0 || double.IsNaN(a[pivot, col]))
						throw new ArithmeticException("Matrix is singular");
					swapRows(a, col, pivot);
					swapRows(inv, col, pivot);
					double f = 1 / a[col, col];
					for (int j = 0; j < n; j++) {
						a[col, j] *= f;
						inv[col, j] *= f;
					}
					for (int i = 0; i < n; i++) {
						double g = a[i, col];
						if (i == col || g == 0)
							continue;
						for (int j = 0; j < n; j++) {
							a[i, j] -= g * a[col, j];
							inv[i, j] -= g * inv[col, j];
						}
					}
				}
				return new SimpleSparseMatrix(inv, true);
			}
		}

		/// <summary>True when every entry is zero.</summary>
		public bool IsZero {
			get {
				foreach (double v in m)
					if (v != 0)
						return false;
				return true;
			}
		}

		/// <summary>The largest absolute value of the entries (0 for an empty matrix).</summary>
		public double MaxAbsNorm {
			get {
				double max = 0;
				foreach (double v in m)
					max = Math.Max(max, Math.Abs(v));
				return max;
			}
		}

		/// <summary>The sum of the diagonal entries.</summary>
		public double Trace {
			get {
				double sum = 0;
				for (int i = 0; i < Math.Min(Height, Width); i++)
					sum += m[i, i];
				return sum;
			}
		}

		/// <summary>True when an entry is NaN or infinite.</summary>
		public bool ContainsInvalidValue {
			get {
				foreach (double v in m)
					if (double.IsNaN(v) || double.IsInfinity(v))
						return true;
				return false;
			}
		}

		/// <summary>Row index as a matrix of one row.</summary>
		public SimpleSparseMatrix GetRowMatrix(int index) {
			return Extract(index, 1, 0, Width);
		}

		/// <summary>Column index as an array.</summary>
		public double[] GetColumn(int index) {
			double[] r = new double[Height];
			for (int i = 0; i < r.Length; i++)
				r[i] = m[i, index];
			return r;
		}

		private SimpleSparseMatrix Extract(int row, int height, int column, int width) {
			double[,] r = new double[height, width];
			for (int i = 0; i < height; i++)
				for (int j = 0; j < width; j++)
					r[i, j] = m[row + i, column + j];
			return new SimpleSparseMatrix(r, true);
		}

		public static SimpleSparseMatrix CreateZero(int height, int width) {
			return new SimpleSparseMatrix(height, width);
		}

		public static SimpleSparseMatrix CreateIdentity(int size) {
			double[] ones = new double[size];
			for (int i = 0; i < size; i++)
				ones[i] = 1;
			return CreateDiagonal(ones);
		}

		public static SimpleSparseMatrix CreateDiagonal(double[] diagonal) {
			double[,] r = new double[diagonal.Length, diagonal.Length];
			for (int i = 0; i < diagonal.Length; i++)
				r[i, i] = diagonal[i];
			return new SimpleSparseMatrix(r, true);
		}

		/// <summary>The block diagonal matrix of blocks.</summary>
		public static SimpleSparseMatrix CreateDiagonal(params SimpleSparseMatrix[] blocks) {
			int height = 0, width = 0;
			foreach (SimpleSparseMatrix b in blocks) {
				height += b.Height;
				width += b.Width;
			}
			double[,] r = new double[height, width];
			int row = 0, column = 0;
			foreach (SimpleSparseMatrix b in blocks) {
				b.CopyInto(r, row, column);
				row += b.Height;
				column += b.Width;
			}
			return new SimpleSparseMatrix(r, true);
		}

		public static SimpleSparseMatrix CreateRowVec(double[] entries) {
			double[,] r = new double[1, entries.Length];
			for (int j = 0; j < entries.Length; j++)
				r[0, j] = entries[j];
			return new SimpleSparseMatrix(r, true);
		}

		public static SimpleSparseMatrix CreateColumnVec(double[] entries) {
			double[,] r = new double[entries.Length, 1];
			for (int i = 0; i < entries.Length; i++)
				r[i, 0] = entries[i];
			return new SimpleSparseMatrix(r, true);
		}

		/// <summary>The matrices one below the other; their widths must agree.</summary>
		public static SimpleSparseMatrix Stack(params SimpleSparseMatrix[] parts) {
			int height = 0, width = parts.Length > 0 ? parts[0].Width : 0;
			foreach (SimpleSparseMatrix p in parts) {
				if (p.Width != width)
					throw new ArgumentException("Stacked matrices differ in width");
				height += p.Height;
			}
			double[,] r = new double[height, width];
			int row = 0;
			foreach (SimpleSparseMatrix p in parts) {
				p.CopyInto(r, row, 0);
				row += p.Height;
			}
			return new SimpleSparseMatrix(r, true);
		}

		/// <summary>The matrices side by side; their heights must agree.</summary>
		public static SimpleSparseMatrix Concat(params SimpleSparseMatrix[] parts) {
			SimpleSparseMatrix[] transposed = new SimpleSparseMatrix[parts.Length];
			for (int i = 0; i < parts.Length; i++)
				transposed[i] = parts[i].Transpose;
			return Stack(transposed).Transpose;
		}

		/// <summary>m with numColumns zero columns added on the right.</summary>
		public static SimpleSparseMatrix PadRight(SimpleSparseMatrix m, int numColumns) {
			return Pad(m, 0, 0, 0, numColumns);
		}

		/// <summary>m with numColumns zero columns added on the left.</summary>
		public static SimpleSparseMatrix PadLeft(int numColumns, SimpleSparseMatrix m) {
			return Pad(m, 0, 0, numColumns, 0);
		}

		/// <summary>m with numRows zero rows added below.</summary>
		public static SimpleSparseMatrix PadBelow(SimpleSparseMatrix m, int numRows) {
			return Pad(m, 0, numRows, 0, 0);
		}

		/// <summary>m with numRows zero rows added above.</summary>
		public static SimpleSparseMatrix PadAbove(int numRows, SimpleSparseMatrix m) {
			return Pad(m, numRows, 0, 0, 0);
		}

		/// <summary>m with numRows zero rows added below and numColumns zero columns on the right.</summary>
		public static SimpleSparseMatrix PadBelowRight(SimpleSparseMatrix m, int numRows, int numColumns) {
			return Pad(m, 0, numRows, 0, numColumns);
		}

		private static SimpleSparseMatrix Pad(SimpleSparseMatrix m, int above, int below, int left, int right) {
			double[,] r = new double[above + m.Height + below, left + m.Width + right];
			m.CopyInto(r, above, left);
			return new SimpleSparseMatrix(r, true);
		}

		private void CopyInto(double[,] dest, int row, int column) {
			for (int i = 0; i < Height; i++)
				for (int j = 0; j < Width; j++)
					dest[row + i, column + j] = m[i, j];
		}

		private static void swapRows(double[,] a, int r1, int r2) {
			if (r1 == r2)
				return;
			for (int j = 0; j < a.GetLength(1); j++) {
				double t = a[r1, j];
				a[r1, j] = a[r2, j];
				a[r2, j] = t;
			}
		}

		private static SimpleSparseMatrix Combine(SimpleSparseMatrix op1, SimpleSparseMatrix op2, double sign) {
			if (op1.Height != op2.Height || op1.Width != op2.Width)
				throw new ArgumentException("Matrix dimensions differ");
			double[,] r = op1.Entries;
			for (int i = 0; i < op1.Height; i++)
				for (int j = 0; j < op1.Width; j++)
					r[i, j] += sign * op2.m[i, j];
			return new SimpleSparseMatrix(r, true);
		}

		public static SimpleSparseMatrix operator +(SimpleSparseMatrix op1, SimpleSparseMatrix op2) {
			return Combine(op1, op2, 1);
		}

		public static SimpleSparseMatrix operator -(SimpleSparseMatrix op1, SimpleSparseMatrix op2) {
			return Combine(op1, op2, -1);
		}

		public static SimpleSparseMatrix operator -(SimpleSparseMatrix op) {
			return -1 * op;
		}

		public static SimpleSparseMatrix operator *(double factor, SimpleSparseMatrix op) {
			double[,] r = op.Entries;
			for (int i = 0; i < op.Height; i++)
				for (int j = 0; j < op.Width; j++)
					r[i, j] *= factor;
			return new SimpleSparseMatrix(r, true);
		}

		public static SimpleSparseMatrix operator *(SimpleSparseMatrix op, double factor) {
			return factor * op;
		}

		/// <summary>The matrix product; zero entries of op1 are skipped.</summary>
		public static SimpleSparseMatrix operator *(SimpleSparseMatrix op1, SimpleSparseMatrix op2) {
			if (op1.Width != op2.Height)
				throw new ArgumentException("Matrix dimensions do not allow the product");
			double[,] r = new double[op1.Height, op2.Width];
			for (int i = 0; i < op1.Height; i++)
				for (int k = 0; k < op1.Width; k++) {
					double a = op1.m[i, k];
					if (a == 0)
						continue;
					for (int j = 0; j < op2.Width; j++)
						r[i, j] += a * op2.m[k, j];
				}
			return new SimpleSparseMatrix(r, true);
		}
	}
}
