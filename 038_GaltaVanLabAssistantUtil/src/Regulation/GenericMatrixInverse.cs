namespace GaltaVan.LabAssistant.Util.Regulation
{
	public partial class GenericMatrix<T>
	{
		private bool IsZeroEntry(T entry)
		{
			SparseAlgebra<T> sparseAlgebra = Algebra as SparseAlgebra<T>;
			return sparseAlgebra != null ? sparseAlgebra.IsZeroOperator(entry) : Equals(entry, Algebra.Zero);
		}

		/// <summary>True when every entry is the algebra's zero.</summary>
		public virtual bool IsZero
		{
			get
			{
				for (int row = 0; row < Height; row++)
					for (int column = 0; column < Width; column++)
						if (!IsZeroEntry(m_entries[row, column]))
							return false;
				return true;
			}
		}

		/// <summary>
		/// The inverse of a square matrix, by Gauss-Jordan elimination in place over the algebra
		/// (entries multiplied from the left, so block matrices invert too), with row exchanges
		/// where a pivot is zero. Computed once and cached.
		/// </summary>
		public GenericMatrix<T> Inverse
		{
			get
			{
				if (m_inverse == null)
				{
					if (Height != Width)
						throw new System.InvalidOperationException("Only a square matrix has an inverse");
					int n = Height;
					T[,] a = (T[,])m_entries.Clone();
					int[] swappedWith = new int[n];
					for (int k = 0; k < n; k++)
					{
						int pivotRow = k;
						while (pivotRow < n && IsZeroEntry(a[pivotRow, k]))
							pivotRow++;
						if (pivotRow == n)
							throw new System.InvalidOperationException("The matrix is singular");
						swappedWith[k] = pivotRow;
						if (pivotRow != k)
							for (int j = 0; j < n; j++)
							{
								T t = a[k, j]; a[k, j] = a[pivotRow, j]; a[pivotRow, j] = t;
							}
						T p = Algebra.InvOperator(a[k, k]);
						a[k, k] = p;
						for (int j = 0; j < n; j++)
							if (j != k)
								a[k, j] = Algebra.MulOperator(p, a[k, j]);
						for (int i = 0; i < n; i++)
						{
							if (i == k)
								continue;
							for (int j = 0; j < n; j++)
								if (j != k)
									a[i, j] = Algebra.SubOperator(a[i, j], Algebra.MulOperator(a[i, k], a[k, j]));
							a[i, k] = Algebra.SubOperator(Algebra.Zero, Algebra.MulOperator(a[i, k], p));
						}
					}
					// A row exchange of the matrix is a column exchange of its inverse.
					for (int k = n - 1; k >= 0; k--)
						if (swappedWith[k] != k)
							for (int i = 0; i < n; i++)
							{
								T t = a[i, k]; a[i, k] = a[i, swappedWith[k]]; a[i, swappedWith[k]] = t;
							}
					m_inverse = CreateMatrix(a);
					m_inverse.m_inverse = this;
				}
				return m_inverse;
			}
		}
	}
}
