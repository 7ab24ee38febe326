/*
 * Dense and sparse matrices over an element type whose zero, addition, multiplication and
 * subtraction come from an Algebra<T>, plus context factories that build them from arrays,
 * diagonals, stacked or joined blocks and zero padding. Every factory result passes through the
 * virtual DoCreate, so the sparse context's override makes the shared building code return
 * GenericSparseMatrix. Binary operations on matrices pick the more derived operand's CreateMatrix,
 * so mixing dense and sparse yields sparse. Nothing here writes a matrix's entries after
 * construction, which is what lets Transpose and the sparse nonzero indexes be computed once and
 * kept.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Regulation
{
	public class GenericMatrixContext<T>
	{
		private Algebra<T> Algebra;

		public GenericMatrixContext(Algebra<T> algebra)
		{
			this.Algebra = algebra;
		}

		/// <summary>
		/// The entries array is cloned, so later changes by the caller do not reach the matrix;
		/// subclasses override this to choose the matrix type.
		/// </summary>
		virtual protected GenericMatrix<T> DoCreate(T[,] entries)
		{
			return new GenericMatrix<T>((T[,])(entries.Clone()), Algebra);
		}

		public GenericMatrix<T> Create(T[,] entries)
		{
			// Unlike the other builders, this constructs a GenericMatrix directly rather than
			// going through DoCreate.
			return new GenericMatrix<T>((T[,])(entries.Clone()), Algebra);
		}

		protected T[,] CreateZeroEntryMatrix(int height, int width)
		{
			// A new T array holds default(T), so each cell is set to Algebra.Zero explicitly,
			// since the algebra's zero need not be the default value.
			T [,] array = new T[height, width];
			for (int row = 0; row < height; row++)
			{
				for(int column = 0; column < width; column++)
				{
					array[row, column] = Algebra.Zero;
				}
			}
			
			return array;
		}

		// Creates a square matrix of given size with the value on the diagonal
		public GenericMatrix<T> CreateConstant(int size, T value)
		{
			// For size 3 and value v this gives v at (0,0), (1,1) and (2,2) and Algebra.Zero in
			// the other six cells.
			T [,] array = CreateZeroEntryMatrix(size, size);
			int index;
			for(index = 0; index < size; index++)
			{
				array[index, index] = value;
			}

			GenericMatrix<T> op = DoCreate(array);
			return op;
		}

		/// <summary>
		/// Routes through DoCreate, so a subclass override of DoCreate also decides the type of
		/// every zero matrix.
		/// </summary>
		virtual protected GenericMatrix<T> DoCreateZero(int height, int width)
		{
			T [,] array = CreateZeroEntryMatrix(height, width);
			return DoCreate(array);
		}
		
		public GenericMatrix<T> CreateZero(int height, int width)
		{
			return DoCreateZero(height, width);
		}

		public GenericMatrix<T> CreateZero(GenericMatrix<T> template)
		{
			return CreateZero(template.Height, template.Width);
		}

		public GenericMatrix<T> CreateZero(int size)
		{
			return CreateZero(size, size);
		}

		public GenericMatrix<T> CreateDiagonal(T[] diagonalEntries)
		{
			// An empty array gives a 0 by 0 matrix.
			int size = diagonalEntries.Length;
			T [,] array = CreateZeroEntryMatrix(size, size);
			for(int index = 0; index < size; index++)
			{
				array[index, index] = diagonalEntries[index];
			}

			return DoCreate(array);
		}

		public GenericMatrix<T> CreateDiagonal(GenericMatrix<T>[] ops)
		{
			// First pass checks each block is square and sums the sizes; for blocks of 2 by 2 and
			// 3 by 3 the result is 5 by 5.
			int size = 0;
			for(int index = 0; index < ops.Length; index++)
			{
				int opSize = ops[index].Height;
				if(ops[index].Width != opSize)
					throw new System.ArgumentException("Matrices must be square");

				size += opSize;
			}
			
			T [,] array = CreateZeroEntryMatrix(size, size);
			int indexStart = 0;
			for(int matrixIndex = 0; matrixIndex < ops.Length; matrixIndex++)
			{
				GenericMatrix<T> op = ops[matrixIndex];
				T [,] opEntries = op.Entries;
				int opSize = op.Height;
				for(int row = 0; row < opSize; row++)
				{
					for(int column = 0; column < opSize; column++)
					{
						array[indexStart + row, indexStart + column] = opEntries[row, column];
					}
				}

				// Each block starts where the previous one ended on the diagonal, so in the
				// example the 3 by 3 block fills rows and columns 2 to 4.
				indexStart += opSize;
			}
			
			return DoCreate(array);
		}

		public GenericMatrix<T> CreateDiagonal(GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			return CreateDiagonal(new GenericMatrix<T>[]{op1, op2});
		}

		public GenericMatrix<T> CreateColumnVec(T[] columnEntries)
		{
			int height = columnEntries.Length;
			T [,] array = new T[height,1];
			for(int index = 0; index < height; index++)
			{
				array[index, 0] = columnEntries[index];
			}

			return DoCreate(array);
		}

		public GenericMatrix<T> CreateRowVec(T[] rowEntries)
		{
			int width = rowEntries.Length;
			T [,] array = new T[1, width];
			for(int index = 0; index < width; index++)
			{
				array[0, index] = rowEntries[index];
			}

			return DoCreate(array);
		}

		public GenericMatrix<T> Stack(GenericMatrix<T>[] ops)
		{
			// ops[0] sets the width every other block must match; an empty array fails on this
			// index.
			int width = ops[0].Width;
			int height = ops[0].Height;
			for(int index = 1; index < ops.Length; index++)
			{
				GenericMatrix<T> op = ops[index];
				if(op.Width != width)
					throw new System.ArgumentException("Width mismatch");

				// Heights add up, so a 2 by 3 block stacked on a 1 by 3 block gives a 3 by 3
				// matrix.
				height += op.Height;
			}
			
			T [,] array = new T[height, width];
			// index2 is the running output row, carried across blocks so each block lands directly
			// under the previous one.
			int index2 = 0;
			for(int opIndex = 0; opIndex < ops.Length; opIndex++)
			{
				GenericMatrix<T> op = ops[opIndex];
				T [,] opEntries = op.Entries;
				int opHeight = op.Height;
				for(int row = 0; row < opHeight; row++)
				{
					for(int column = 0; column < width; column++)
					{
						array[index2, column] = opEntries[row, column];
					}

					index2++;
				}
			}

			return DoCreate(array);
		}

		public GenericMatrix<T> Stack(GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			return Stack(new GenericMatrix<T>[]{op1, op2});
		}

		public GenericMatrix<T> Stack(GenericMatrix<T> op1, GenericMatrix<T> op2, GenericMatrix<T> op3)
		{
			return Stack(new GenericMatrix<T>[]{op1, op2, op3});
		}

		public GenericMatrix<T> PadBelow(GenericMatrix<T> op1, int nRows)
		{
			return Stack(op1, CreateZero(nRows, op1.Width));
		}

		public GenericMatrix<T> PadAbove(int nRows, GenericMatrix<T> op2)
		{
			return Stack(CreateZero(nRows, op2.Width), op2);
		}

		public GenericMatrix<T> Concat(GenericMatrix<T>[] ops)
		{
			// Mirrors Stack sideways: all blocks must share ops[0]'s height, and widths add up, so
			// 2 by 1 joined with 2 by 3 gives 2 by 4.
			int height = ops[0].Height;
			int width = ops[0].Width;
			for(int index = 1; index < ops.Length; index++)
			{
				GenericMatrix<T> op = ops[index];
				// Thrown when heights differ.
				if(op.Height != height)
					throw new System.ArgumentException("Width mismatch");

				width += op.Width;
			}
			
			T [,] array = new T[height, width];
			int indexStart = 0;
			for(int opIndex = 0; opIndex < ops.Length; opIndex++)
			{
				GenericMatrix<T> op = ops[opIndex];
				T [,] opEntries = op.Entries;
				int opWidth = op.Width;
				for(int row = 0; row < height; row++)
				{
					for(int column = 0; column < opWidth; column++)
					{
						array[row, indexStart + column] = opEntries[row, column];
					}
				}
				// Moves the column offset past the block just copied, so the next block starts at
				// the following column.
				indexStart += opWidth;
			}

			return DoCreate(array);
		}
        
		public GenericMatrix<T> Concat(GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			return Concat(new GenericMatrix<T>[]{op1, op2});
		}

		public GenericMatrix<T> PadRight(GenericMatrix<T> op1, int nColumns)
		{
			return Concat(op1, CreateZero(op1.Height, nColumns));
		}

		public GenericMatrix<T> PadLeft(int nColumns, GenericMatrix<T> op2)
		{
			return Concat(CreateZero(op2.Height, nColumns), op2);
		}

		public GenericMatrix<T> Assemble(GenericMatrix<T> opTL, GenericMatrix<T> opTR, 
			GenericMatrix<T> opBL, GenericMatrix<T> opBR)
		{
			// The left blocks must share a width, the right blocks another, and each block row
			// must share a height, so the four pieces tile a rectangle with no gaps.
			int widthLeft = opTL.Width;
			int widthRight = opTR.Width;
			if(opBL.Width != widthLeft || opBR.Width != widthRight)
			{
				throw new System.ArgumentException("Width mismatch");
			}

			int heightTop = opTL.Height;
			int heightBottom = opBL.Height;
			if(opTR.Height != heightTop || opBR.Height != heightBottom)
			{
				throw new System.ArgumentException("Height mismatch");
			}

			T [,] array = new T[heightTop + heightBottom, widthLeft + widthRight];
			T [,] opTlEntries = opTL.Entries;
			T [,] opTrEntries = opTR.Entries;
			// row is not reset between the two halves: the bottom blocks continue at row
			// heightTop.
			int row = 0;
			int column, columnIndex, opRow;
			for(opRow = 0; opRow < heightTop; opRow++)
			{
				columnIndex = 0;
				for(column = 0; column < widthLeft; column++)
				{
					array[row, columnIndex++] = opTlEntries[opRow, column];
				}
				for(column = 0; column < widthRight; column++)
				{
					array[row, columnIndex++] = opTrEntries[opRow, column];
				}

				row++;
			}

			T [,] opBlEntries = opBL.Entries;
			T [,] opBrEntries = opBR.Entries;
			for(int opRow2 = 0; opRow2 < heightBottom; opRow2++)
			{
				int columnIndex2 = 0;
				for(int column2 = 0; column2 < widthLeft; column2++)
				{
					array[row, columnIndex2++] = opBlEntries[opRow2, column2];
				}
				for(int column3 = 0; column3 < widthRight; column3++)
				{
					array[row, columnIndex2++] = opBrEntries[opRow2, column3];
				}

				row++;
			}

			return DoCreate(array);
		}

		public GenericMatrix<T> PadBelowRight(GenericMatrix<T> op1, int nRows, int nColumns)
		{
			// For a 2 by 2 op1 with nRows 1 and nColumns 3, the result is 3 by 5 with op1 in the
			// top left and zeros elsewhere.
			return Assemble(op1, CreateZero(op1.Height, nColumns),
				CreateZero(nRows, op1.Width), CreateZero(nRows, nColumns));
		}

	}

	public class GenericSparseMatrixContext<T> : GenericMatrixContext<T>
	{
		public new readonly SparseAlgebra<T> SparseAlgebra;

		public GenericSparseMatrixContext(SparseAlgebra<T> sparseAlgebra) : base(sparseAlgebra)
		{
			this.SparseAlgebra = sparseAlgebra;
		}

		override protected GenericMatrix<T> DoCreate(T[,] entries)
		{
			// Building a GenericSparseMatrix here makes every base builder that goes through
			// DoCreate return a sparse matrix, which is why the casts in this class hold.
			return new GenericSparseMatrix<T>((T[,])(entries.Clone()), SparseAlgebra);
		}

		public new GenericSparseMatrix<T> Create(T[,] entries)
		{
			return (GenericSparseMatrix<T>)DoCreate(entries);
		}

		public new GenericSparseMatrix<T> CreateConstant(int size, T value)
		{
			return (GenericSparseMatrix<T>)base.CreateConstant(size, value);
		}

		override protected GenericMatrix<T> DoCreateZero(int height, int width)
		{
			// Delegates to the base, whose DoCreate call reaches the sparse override above.
			return base.DoCreateZero(height, width);
		}
		
		public new GenericSparseMatrix<T> CreateZero(int height, int width)
		{
			return (GenericSparseMatrix<T>)base.CreateZero(height, width);
		}

		public new GenericSparseMatrix<T> CreateZero(GenericMatrix<T> template)
		{
			return (GenericSparseMatrix<T>)base.CreateZero(template.Height, template.Width);
		}

		public GenericSparseMatrix<T> CreateZero(int size)
		{
			return CreateZero(size, size);
		}

		public new GenericSparseMatrix<T> CreateDiagonal(T[] diagonalEntries)
		{
			return (GenericSparseMatrix<T>)base.CreateDiagonal(diagonalEntries);
		}

		public new GenericMatrix<T> CreateDiagonal(GenericMatrix<T>[] ops)
		{
			return (GenericSparseMatrix<T>)base.CreateDiagonal(ops);
		}

		public new GenericSparseMatrix<T> CreateDiagonal(GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			return (GenericSparseMatrix<T>)base.CreateDiagonal(op1, op2);
		}
		
		public new GenericMatrix<T> CreateColumnVec(T[] columnEntries)
		{
			return (GenericSparseMatrix<T>)base.CreateColumnVec(columnEntries);
		}

		public new GenericMatrix<T> CreateRowVec(T[] rowEntries)
		{
			return (GenericSparseMatrix<T>)base.CreateRowVec(rowEntries);
		}
	}

	public partial class GenericMatrix<T>
	{
		/// <summary>
		/// Used by the binary operators, which require both operands to hold the same Algebra
		/// instance.
		/// </summary>
		public readonly Algebra<T> Algebra;

		public readonly int Height;
		public readonly int Width;

		protected readonly T[,] m_entries;

		/// <summary>
		/// Cached transpose; the field is filled on the first read of Transpose.
		/// </summary>
		private GenericMatrix<T>	m_transpose;
		private GenericMatrix<T>	m_inverse;

		/// <summary>
		/// Virtual so each subclass keeps its own type for results of GetSubMatrix, Transpose,
		/// CreateZero and the operators.
		/// </summary>
		virtual public GenericMatrix<T> CreateMatrix(T[,] entries)
		{
			return new GenericMatrix<T>(entries, Algebra);
		}

		protected T[,] CreateZeroEntryMatrix(int height, int width)
		{
			T [,] array = new T[height,width];
			for(int row = 0; row < height; row++)
			{
				for(int column = 0; column < width; column++)
				{
					array[row,column] = this.Algebra.Zero;
				}
			}
			
			return array;
		}

		public GenericMatrix<T> CreateZero(int height, int width)
		{
			T [,] array = CreateZeroEntryMatrix(height, width);
			return CreateMatrix(array);
		}

		public GenericMatrix(T[,] entries, Algebra<T> algebra)
		{
			this.Algebra = algebra;
			Height = entries.GetLength(0);
			Width = entries.GetLength(1);
			// The clone keeps the caller's array separate from this matrix, so later writes to it
			// do not change the matrix.
			m_entries = (T[,])entries.Clone();
		}

		/// <summary>
		/// Returns the backing array itself, not a copy, so internal callers must only read it.
		/// </summary>
		internal T[,] Entries
		{
			get { return m_entries; }
		}

		public T this [int row, int column]
		{
			get { return this.m_entries[row, column]; }
		}

		public T[] GetRow(int row)
		{
			T[] rowEntries = new T[Width];
			for(int index = 0; index < rowEntries.Length; index++)
			{
				rowEntries[index] = m_entries[row, index];
			}

			return rowEntries;
		}


		public T[] GetColumn(int column)
		{
			T[] columnEntries = new T[Height];
			for(int index = 0; index < columnEntries.Length; index++)
			{
				columnEntries[index] = m_entries[index, column];
			}

			return columnEntries;
		}

		/// <summary>
		/// No bounds check of its own: a region reaching past the matrix fails with the array's
		/// index exception. For rowStart 1, colStart 2, height 2, width 1 it copies entries (1,2)
		/// and (2,2).
		/// </summary>
		public GenericMatrix<T> GetSubMatrix(int rowStart, int colStart, int height, int width)
		{
			T[,]  entries= new T[height, width];

			for(int row = 0; row < height; row++)
			{
				for(int column = 0; column < width; column++)
				{
					entries[row,column] = m_entries[row + rowStart, column + colStart];
				}
			}

			return CreateMatrix(entries);
		}

		public GenericMatrix<T> GetRowMatrix(int row)
		{
			return GetSubMatrix(row, 0, 1, Width);
		}

		public GenericMatrix<T> GetColumnMatrix(int column)
		{
			return GetSubMatrix(0, column, Height, 1);
		}

		public GenericMatrix<T> Transpose
		{
			get
			{
				// Built once; the new matrix's transpose is pointed back at this one, so
				// Transpose.Transpose returns this same instance without copying.
				if(m_transpose == null)
				{
					T [,] array = new T[Width,Height];
					for(int row = 0; row < Width; row++)
					{
						for(int column = 0; column < Height; column++)
						{
							array[row,column] = m_entries[column,row];
						}
					}
					m_transpose = CreateMatrix(array);
					m_transpose.m_transpose = this;
				}

				return m_transpose;
			}
		}

		public T Trace
		{
			get
			{
				// Only square matrices have a trace; the sum runs over the Height diagonal entries
				// using the algebra's addition.
				if(Width != Height) 
					throw new System.InvalidOperationException("Cannot calculate trace of non square matrix");

				T trace = Algebra.Zero;
				for(int index = 0; index < Height; index++)
				{
					trace = Algebra.AddOperator(trace, m_entries[index, index]);
				}

				return trace;
			}
		}

		/// <summary>
		/// Returns op2 when its type is op1's type or derives from it, else op1. For dense op1 and
		/// sparse op2 that is op2; for sparse op1 and dense op2 it is op1, so a sparse operand
		/// decides the result type either way.
		/// </summary>
		static private GenericMatrix<T> GetSubClass(GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			if(op1.GetType().IsAssignableFrom(op2.GetType()))
				return op2;
			else
				return op1;
		}

		/// <summary>
		/// The counterpart of GetSubClass, returning the less derived of the two operands.
		/// </summary>
		static private GenericMatrix<T> GetSuperClass(GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			if(op1.GetType().IsAssignableFrom(op2.GetType()))
				return op1;
			else
				return op2;
		}

		static private GenericMatrix<T> CreateMatrix(T[,] entries, GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			GenericMatrix<T> subMatrix = GenericMatrix<T>.GetSubClass(op1, op2);
			return subMatrix.CreateMatrix(entries);
		}
		
		static public GenericMatrix<T> Multiply(GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			// Operands must share the same Algebra instance, compared by reference, not merely an
			// equal one.
			if(op1.Algebra != op2.Algebra) 
				throw new System.ArgumentException("Algebra mismatch");

			if(op1.Width != op2.Height)
				throw new System.ArgumentException("Size mismatch");

			T [,] op1Entries = op1.m_entries;
			T [,] op2Entries = op2.m_entries;
			// Result is op1.Height by op2.Width; a 2 by 3 times 3 by 4 product is 2 by 4, with
			// each entry the sum of three products folded from Algebra.Zero.
			T [,] entries = op1.CreateZeroEntryMatrix(op1.Height, op2.Width);
			int width = op2.Width;
			int height = op1.Height;
			int innerSize = op1.Width;

			Algebra<T> algebra = op1.Algebra;

			for(int row = 0; row < height; row++)
			{
				for(int column = 0; column < width; column++)
				{
					T val1 = algebra.Zero;
					for(int index = 0; index < innerSize; index++)
					{
						val1 = algebra.AddOperator(val1, algebra.MulOperator(op1Entries[row,index], op2Entries[index, column]));
					}

					entries[row,column] = val1;
				}
			}

			return CreateMatrix(entries, op1, op2);
		}

		static public GenericMatrix<T> operator * (GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			return Multiply(op1, op2);
		}

		static public GenericMatrix<T> Multiply(T op1, GenericMatrix<T> op2)
		{
			int width = op2.Width;
			int height = op2.Height;
			T [,] op2Entries = op2.m_entries;
			Algebra<T> algebra = op2.Algebra;

			SparseAlgebra<T> sparseAlgebra = algebra as SparseAlgebra<T>;
			// With a sparse algebra a zero scalar skips the loop and returns a zero matrix of
			// op2's type and size.
			if(sparseAlgebra != null && sparseAlgebra.IsZeroOperator(op1))
			{
				return op2.CreateZero(height, width);
			}
			else
			{
				T [,] entries = new T[height, width];
				for(int row = 0; row < height; row++)
				{
					for(int column = 0; column < width; column++)
					{
						entries[row,column] = algebra.MulOperator(op1, op2Entries[row,column]);
					}
				}

				// The result takes op2's type through its CreateMatrix override.
				return op2.CreateMatrix(entries);
			}
		}

		static public GenericMatrix<T> operator * (T op1, GenericMatrix<T> op2)
		{
			return Multiply(op1, op2);
		}

		static public GenericMatrix<T> Add(GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			if(op1.Algebra != op2.Algebra) 
				throw new System.ArgumentException("Algebra mismatch");

			if(op1.Height != op2.Height || op1.Width != op2.Width)
				throw new System.ArgumentException("Size mismatch");

			int width = op1.Width;
			int height = op1.Height;
			T [,] op1Entries = op1.Entries;
			T [,] op2Entries = op2.Entries;

			T [,] entries = new T[height, width];
			Algebra<T> algebra = op1.Algebra;
			
			for(int row = 0; row < height; row++)
			{
				for(int column = 0; column < width; column++)
				{
					entries[row, column] = algebra.AddOperator(op1Entries[row, column], op2Entries[row, column]);
				}
			}

			return CreateMatrix(entries, op1, op2);
		}

		static public GenericMatrix<T> operator + (GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			return Add(op1, op2);
		}

		static public GenericMatrix<T> Subtract(GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			if(op1.Algebra != op2.Algebra) 
				throw new System.ArgumentException("Algebra mismatch");

			if(op1.Height != op2.Height || op1.Width != op2.Width)
				throw new System.ArgumentException("Size mismatch");

			int width = op1.Width;
			int height = op1.Height;
			T [,] op1Entries = op1.Entries;
			T [,] op2Entries = op2.Entries;

			T [,] entries = new T[height, width];
			Algebra<T> algebra = op1.Algebra;

			BinaryOperator<T> op = algebra.SubOperator;
			// The null test comes before any entry is computed, so an algebra without subtraction
			// fails with InvalidOperationException rather than a NullReferenceException inside the
			// loop.
			if(op == null) throw new System.InvalidOperationException("Inverse add not supported by the algebra");
			
			for(int row = 0; row < height; row++)
			{
				for(int column = 0; column < width; column++)
				{
					entries[row, column] = algebra.SubOperator(op1Entries[row, column], op2Entries[row, column]);
				}
			}

			return CreateMatrix(entries, op1, op2);
		}

		static public GenericMatrix<T> operator - (GenericMatrix<T> op1, GenericMatrix<T> op2)
		{
			return Subtract(op1, op2);
		}

		static public GenericMatrix<T> operator - (GenericMatrix<T> op)
		{
			int width = op.Width;
			int height = op.Height;
			T [,] opEntries = op.Entries;

			T [,] entries = new T[height, width];
			Algebra<T> algebra = op.Algebra;

			BinaryOperator<T> binaryOp = algebra.SubOperator;
			if(binaryOp == null) throw new System.InvalidOperationException("Inverse add not supported by the algebra");
			
			for(int row = 0; row < height; row++)
			{
				for(int column = 0; column < width; column++)
				{
					// Negation is computed as Zero minus each entry, so it needs the algebra's
					// subtraction as well.
					entries[row, column] = binaryOp(algebra.Zero, opEntries[row, column]);
				}
			}

			return op.CreateMatrix(entries);
		}
	}

	public class GenericSparseMatrix<T> : GenericMatrix<T> 
	{
		public new readonly SparseAlgebra<T> SparseAlgebra;

		public GenericSparseMatrix(T[,] entries, SparseAlgebra<T> algebra) : base(entries, algebra)
		{
			this.SparseAlgebra = algebra;
		}

		override public GenericMatrix<T> CreateMatrix(T[,] entries)
		{
			return new GenericSparseMatrix<T>(entries, SparseAlgebra);
		}

		/// <summary>
		/// Records for each row the columns of its nonzero entries, packed to the left of that row
		/// in m_indexNonZeroesByRow, with their count in m_nNonZeroesByRow. A row reading 0, a, 0,
		/// b gives count 2 and indexes 1 and 3; m_nFullZeroRows counts rows whose count is 0.
		/// </summary>
		private void UpdateNonZeroesByRow()
		{
			if(m_isNonZeroesByRowValid) 
				return;
			
			if(m_nNonZeroesByRow == null)
			{
				// The arrays are allocated on first use only; each row slot has room for Width
				// indexes, the most a row can hold.
				m_nNonZeroesByRow = new int[Height];
				m_indexNonZeroesByRow = new int[Height, Width];
			}

			int nFullZeroes = 0;
			for(int row = 0; row < Height; row++)
			{
				int nEntriesInRow = 0;
				for(int column = 0; column < Width; column++)
				{
					if(!SparseAlgebra.IsZeroOperator(m_entries[row, column]))
					{
						m_indexNonZeroesByRow[row, nEntriesInRow++] = column;
					}
				}

				m_nNonZeroesByRow[row] = nEntriesInRow;
				if(nEntriesInRow == 0)
					nFullZeroes++;
			}

			m_nFullZeroRows = nFullZeroes;
			m_isNonZeroesByRowValid = true;
		}

		/// <summary>
		/// Column counterpart of UpdateNonZeroesByRow: for each column the row indexes of its
		/// nonzero entries are packed down that column of m_indexNonZeroesByColumn.
		/// </summary>
		private void UpdateNonZeroesByColumn()
		{
			if(m_isNonZeroesByColumnValid) 
				return;
			
			if(m_nNonZeroesByColumn == null)
			{
				m_nNonZeroesByColumn = new int[Width];
				m_indexNonZeroesByColumn = new int[Height, Width];
			}

			int nFullZeroes = 0;
			for(int column = 0; column < Width; column++)
			{
				int nEntriesInColumn = 0;
				for(int row = 0; row < Height; row++)
				{
					if(!SparseAlgebra.IsZeroOperator(m_entries[row, column]))
					{
						m_indexNonZeroesByColumn[nEntriesInColumn++, column] = row;
					}
				}

				m_nNonZeroesByColumn[column] = nEntriesInColumn;
				if(nEntriesInColumn == 0)
					nFullZeroes++;
			}

			m_nFullZeroColumns = nFullZeroes;
			m_isNonZeroesByColumnValid = true;
		}


		public new GenericSparseMatrix<T> GetSubMatrix(int rowStart, int colStart, int height, int width)
		{
			// The cast holds because the base builds through CreateMatrix, which this class
			// overrides to return GenericSparseMatrix.
			return (GenericSparseMatrix<T>)base.GetSubMatrix(rowStart, colStart, height, width);
		}

		public new GenericSparseMatrix<T> GetRowMatrix(int row)
		{
			return (GenericSparseMatrix<T>)base.GetRowMatrix(row);
		}

		public new GenericSparseMatrix<T> GetColumnMatrix(int column)
		{
			return (GenericSparseMatrix<T>)base.GetColumnMatrix(column);
		}


		public new GenericSparseMatrix<T> Transpose
		{
			get
			{
				return (GenericSparseMatrix<T>)base.Transpose;
			}
		}

		public new GenericSparseMatrix<T> Inverse
		{
			get { return (GenericSparseMatrix<T>)base.Inverse; }
		}
		
		/// <summary>
		/// The valid flags are set once and never cleared, so these indexes describe the entries as
		/// they were at first use.
		/// </summary>
		bool m_isNonZeroesByRowValid = false;
		int[] m_nNonZeroesByRow;
		int[,] m_indexNonZeroesByRow;
		int m_nFullZeroRows;

		bool m_isNonZeroesByColumnValid;
		int[] m_nNonZeroesByColumn;
		int[,] m_indexNonZeroesByColumn;
		int m_nFullZeroColumns;

		override public bool IsZero
		{
			get
			{
				// Uses the column index if it is already built; otherwise it builds the row index,
				// and either one reports zero when no row or column has a nonzero entry.
				if(m_isNonZeroesByColumnValid)
				{
					for(int column = 0; column < Width; column++)
					{
						if(m_nNonZeroesByColumn[column] > 0)
							return false;
					}

					return true;
				}
				else
				{
					if(!m_isNonZeroesByRowValid)
						UpdateNonZeroesByRow();

					for(int row = 0; row < Height; row++)
					{
						if(m_nNonZeroesByRow[row] > 0)
							return false;
					}

					return true;
				}
			}
		}
	}
}
