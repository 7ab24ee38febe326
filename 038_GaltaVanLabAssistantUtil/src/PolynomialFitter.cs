/*
 * Fits a polynomial in (x - xOffset) to y by weighted least squares, summing the normal equations
 * as samples arrive. Call beginFit first. It sizes the accumulators and, for the table
 * constructor, takes a read lock and fetches both columns. Then the addRange and addIndexRange
 * calls add samples, and endFit releases the lock and solves. matrix[i][j] sums w·x^(i+j) and
 * rgtVec[i] sums w·x^i·y, so coefficient i of the solved vector belongs to x^i.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Util
{
	public class PolynomialFitter
	{
		double xOffset;

		TableValue table;
		string xColumnName;
		string yColumnName;

		bool acquireVectorsFromTable;
		AcquiredLock acquiredLock;

		IDoubleVector xVector;
		IDoubleVector yVector;

		IncrementalVectorScanner vectorScanner = new IncrementalVectorScanner();

		int nDegrees;

		double[][] matrix;
		double[] rgtVec;
		double[] resultVector;

		double[] powVec = new double[0];

		public PolynomialFitter(TableValue table,string yColumnName,string xColumnName,
								double xOffset)
		{
			this.table = table;
			this.xColumnName = xColumnName;
			this.yColumnName = yColumnName;
			this.xOffset = xOffset;
			this.acquireVectorsFromTable = true;
		}

		public PolynomialFitter(IDoubleVector xVector,IDoubleVector yVector,
								double xOffset)
		{
			this.xVector = xVector;
			this.yVector = yVector;
			this.xOffset = xOffset;
		}

		/// <summary>
		/// Adds one weighted sample. For nDegrees 1, x 2 and weight 0.5, powVec becomes {0.5, 1,
		/// 2}, so matrix[1][1] gains 2 and rgtVec[1] gains 1·y.
		/// </summary>
		void addPoint(double x,double y,double weight)
		{
			double curpow = weight;

			for (int ix = 0; ix < powVec.Length; ix++)
			{
				powVec[ix] = curpow;
				curpow *= x;
			}
			
			for (int i = 0; i <= nDegrees; i++)
			{
				for (int j = 0; j <= nDegrees; j++)
				{
					matrix[i][j] += powVec[i+j];
				}
				rgtVec[i] += powVec[i]*y;
			}
		}

		/// <summary>
		/// Uses trapezoid weights, where each sample takes half the gap to each neighbour inside
		/// the range. For x = 0, 1, 3 the weights are 0.5, 1.5 and 1. A range of one sample gets
		/// weight 0. xOffset cancels in the differences.
		/// </summary>
		public void addIndexRange(int startIndex,int length)
		{
			for (int ix = 0; ix < length; ix++)
			{
				double x = xVector[startIndex+ix] - xOffset;
				double y = yVector[startIndex+ix];
				double weight = 0;
				if (ix > 0)
				{
					weight +=  (x - (xVector[startIndex+ix-1] - xOffset))/2;
				}
				if (ix < length-1)
				{
					weight += (xVector[startIndex+ix+1] - xOffset  - x)/2;
				}

				double curpow = weight;

				for (int jx = 0; jx < powVec.Length; jx++)
				{
					powVec[jx] = curpow;
					curpow *= x;
				}
            
				for (int i = 0; i <= nDegrees; i++)
				{
					for (int j = 0; j <= nDegrees; j++)
					{
						matrix[i][j] += powVec[i+j];
					}
					rgtVec[i] += powVec[i]*y;
				}
			}
		}

		/// <summary>
		/// Covers a part of one segment. It linearly interpolates y at start and end between
		/// samples indexLeft and indexLeft+1, then adds both points with half the part's width as
		/// weight. An index outside the vector adds nothing.
		/// </summary>
		private void addSquirt(int indexLeft,double start,double end)
		{
			if (indexLeft < 0 || indexLeft+1 >= xVector.Count)
			{
				return;
			}
			double leftVal = yVector[indexLeft];
			double leftkey = xVector[indexLeft];
			double rightVal = yVector[indexLeft+1];
			double rightkey = xVector[indexLeft+1];
			double startVal = leftVal + (rightVal-leftVal)*(start - leftkey)/(rightkey - leftkey);
			double endVal = leftVal + (rightVal-leftVal)*(end - leftkey)/(rightkey - leftkey);
			double weight = (end-start)/2;
			addPoint(start - xOffset,startVal,weight);
			addPoint(end - xOffset,endVal,weight);
		}

		/// <summary>
		/// Samples iStart through iEnd are added with trapezoid weights, then the partial segments
		/// on each side are interpolated. If iStart &gt; iEnd, only the segment beginning at iEnd
		/// is interpolated. A negative index from the scanner adds nothing.
		/// </summary>
		public void addRange(double start,double end)
		{
			int iStart = vectorScanner.findFirstHigher(start);
			int iEnd = vectorScanner.findLastLower(end);

			if (iStart >= 0 && iEnd >= 0)
			{
				if (iStart > iEnd)
				{
					addSquirt(iEnd,start,end);
					return;
				}
				addIndexRange(iStart,iEnd - iStart + 1);
				addSquirt(iStart-1,start,xVector[iStart]);
				addSquirt(iEnd,xVector[iEnd],end);
			}
		}

		/// <summary>
		/// Same as the two-bound overload, but runs from start to the last sample, so only the left
		/// partial segment is interpolated.
		/// </summary>
		public void addRange(double start)
		{
			int iStart = vectorScanner.findFirstHigher(start);
			int iEnd = yVector.Count-1;

			if (iStart >= 0 && iEnd >= 0)
			{
				addIndexRange(iStart,iEnd - iStart + 1);
				addSquirt(iStart-1,start,xVector[iStart]);
			}
		}

		/// <summary>
		/// Each call allocates new zeroed arrays, so every beginFit starts a fresh fit of the given
		/// degree. A DataSetException frees any lock taken and is rethrown as
		/// CalculationFailedException.
		/// </summary>
		public void beginFit(int nDegrees)
		{
			try
			{
				this.nDegrees = nDegrees;
				if (acquireVectorsFromTable)
				{
					acquiredLock = table.Lock(LockType.READ);
					xVector = table.getDoubleColumn(xColumnName);
					yVector = table.getDoubleColumn(yColumnName);
				}

				vectorScanner.setVector(xVector);

				matrix = new double[nDegrees+1][];
				for (int i = 0; i < nDegrees+1; i++)
				{
					matrix[i] = new double[nDegrees+1];
				}

				rgtVec = new double[nDegrees+1];
				resultVector = new double[nDegrees+1];

				powVec = new double[nDegrees*2+1];
			}
			catch (DataSetException ex)
			{
				if (acquiredLock != null)
				{
					acquiredLock.Unlock();
					acquiredLock = null;
				}
				throw new CalculationFailedException("Caught DataSetException: " + ex.ToString());
			}
		}

		public double[] endFit()
		{
			// The lock is released before solving, so a failed solve still leaves the table
			// unlocked.
			if (acquireVectorsFromTable)
			{
				acquiredLock.Unlock();
				acquiredLock = null;
				xVector = null;
				yVector = null;
			}

			if (!MatrixUtilities.getThreadInstance().solve(matrix,rgtVec,resultVector))
			{
				throw new CalculationFailedException("Failed to invert matrix");
			}
			
			double[] result = MemUtilities.copy(resultVector);

			// return the coefficients
			return result;

		}

	}
}
