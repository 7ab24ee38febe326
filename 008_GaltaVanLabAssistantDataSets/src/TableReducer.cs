/*
 * Thins a table's X column, its reducible Y columns and its connection flags in place, keeping the
 * newest points dense and merging older points ever more coarsely. Reduce gets the columns through
 * getAllReducableYColumns and walks them from newest to oldest into static buffers. Close points
 * are folded together through reduceLastPoint. The table's columns are then cleared, trimmed by
 * CapCapacity and refilled in ascending order. The static buffers are shared by every call and are
 * only used under a lock on the TableReducer type.
 */
using System;
using System.Collections;
using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.DataSets
{
	/// <summary>
	/// The stored ReductionMethod decides whether reduceLastPoint averages merged Y values or just
	/// drops the point; the parameterless constructor picks TrapezAverage.
	/// </summary>
	public abstract class TableReducerBase: ITableReducer
	{
		protected enum ReductionMethod
		{
			Sample,
			StepAverage,
			TrapezAverage
		}

		private ReductionMethod m_reductionMethod;
		private IDoubleVector m_xVec;
		private IDoubleVector[] m_yVecs;
		private IBoolVector m_connectVec;

		public abstract void Reduce(TableValue table, String xColumnName,
			ReducerState state, ReductionCause cause);

		protected TableReducerBase(ReductionMethod reductionMethod)
		{
			m_reductionMethod = reductionMethod;
		}

		protected TableReducerBase(): this(ReductionMethod.TrapezAverage) 
		{
		}

		public virtual int MaxSourceSize
		{
			get { return 0; }
		}

		/// <remarks>
		///	1. Averages Y-values between the last two points,
		///		weighted by distance between the points to the last point in X.
		///	2. Removes the last point from X, Ys and connectData
		/// </remarks>
		protected void reduceLastPoint(IDoubleVector xVec, IDoubleVector[] yVecs,
			IBoolVector connectData, double lastDelta, double thisDelta)
		{
			int lastIndex = xVec.Count-1;

			// With Sample the Y values are untouched and only the removal below happens. Example
			// of the weighting: lastDelta 1, thisDelta 3, last Y 10, previous Y 2 gives
			// (1*10+3*2)/4 = 4.
			if (m_reductionMethod == ReductionMethod.StepAverage ||
				m_reductionMethod == ReductionMethod.TrapezAverage)
			{
				for (int i=0; i<yVecs.Length; i++)
				{
					double newVal = (lastDelta*yVecs[i][lastIndex] + thisDelta*yVecs[i][lastIndex-1])/
						(lastDelta + thisDelta);

					yVecs[i][lastIndex-1] = newVal;
				}
			}

			xVec.RemoveAt(lastIndex);
			for (int i=0; i<yVecs.Length; i++) 
				yVecs[i].RemoveAt(lastIndex);
			connectData.RemoveAt(lastIndex);
		}


		/// <summary>
		/// Returns an array over all the DoubleColumns not counting FunctionColumns and xColumn.
		/// </summary>
		/// <param name="table"></param>
		/// <param name="xColumnName"></param>
		/// <returns>Null if any of the columns is not a DoubleColumn.</returns>
		protected IDoubleVector[] getAllReducableYColumns(TableValue table, string xColumnName)
		{
			using (KeyEnumerator enumerator = table.enumerateKeys())
			{
				ArrayList yNames = new ArrayList();

				while (enumerator.hasMoreKeys())
				{
					String key = enumerator.nextKey();

					if (key.Equals(xColumnName))
						continue;

					int columnType = table.getColumnTypeId(key);
					// This check runs before the function-column skip, so any column of another
					// type id, function column or not, makes the whole call return null.
					if (columnType != 1 &&
						columnType != 2)
					{
						return null;
					}

					if (table.isFunctionColumn(key))
						continue;

					yNames.Add(key);
				}

				int nYColumns = yNames.Count;
				IDoubleVector[] yColumns = new IDoubleVector[nYColumns];

				for (int i=0; i<nYColumns; i++)
				{
					yColumns[i] = table.getDoubleColumn((string)yNames[i]);
				}
				return yColumns;			
			}
		}

		protected void CapCapacity(IDoubleVector xColumn, IDoubleVector[] yColumns, IBoolVector connectData, int capacity)
		{
			// Allows 50% headroom: for a capacity of 400, cap is 600. A vector is shrunk only if
			// its storage exceeds that and its contents still fit.
			int cap = 3*capacity/2;
			if (xColumn.Capacity >  cap && xColumn.Count <= cap)
				xColumn.Capacity = cap;

			for (int i=0; i<yColumns.Length; i++)
			{
				IDoubleVector column = yColumns[i];
				if (column.Capacity >  cap && column.Count <= cap)
					column.Capacity = cap;
			}

			if (connectData.Capacity >  cap && connectData.Count <= cap)
				connectData.Capacity = cap;
		}

		protected void CapCapacity(TableValue table, string xColumnName, int capacity)
		{
			IDoubleVector xColumn = table.getDoubleColumn(xColumnName);
			IDoubleVector[] yColumns = getAllReducableYColumns(table, xColumnName);

			// Leaves every column untouched when some column is not reducible, just as Reduce
			// does.
			if (yColumns == null) return;

			IBoolVector connectData = table.getConnectionColumn();
		
			CapCapacity(xColumn, yColumns, connectData, capacity);
		}
	}

	public class TableReducer: TableReducerBase
	{
		#region *** protected fields ***
			/// <summary>
			/// Count of newest kept points held at full density, and count of further kept points
			/// after which the merge threshold doubles; Reduce reads both.
			/// </summary>
			protected int nUnreducedAtEnd = 600;
		protected int lenIntervalDouble = 300;
		#endregion

		#region *** private fields ***
			private static RegisteredTableReducerType regdReducer;
		/// <summary>
		/// Scratch buffers reused across calls to avoid reallocating; Reduce and RegisteredReducer
		/// guard them with the same type lock.
		/// </summary>
		private static ArrayDoubleVector tmpReducedXColumn = new ArrayDoubleVector();
		private static ArrayDoubleVector[] tmpReducedYColumns = new ArrayDoubleVector[0];
		private static ArrayBoolVector tmpReducedConnectData = new ArrayBoolVector();
		#endregion

		public TableReducer() {}

		#region *** methods ***

			public static void RegisterReducer() 
		{
			// Registers a single instance with TableReducerManager and remembers the returned
			// handle.
			if (regdReducer == null)
				regdReducer = TableReducerManager.RegisterTableReducerType(new TableReducer());
		}

		#endregion
		#region *** properties ***

			public static RegisteredTableReducerType RegisteredReducer
		{
			get
			{
				lock (typeof(TableReducer)) 
				{
					if (regdReducer == null)
						RegisterReducer();
					return regdReducer;
				}
			}
		}

		#endregion
		#region *** public methods ***
			public override void Reduce(TableValue table, String xColumnName,
			ReducerState state, ReductionCause cause)
		{
			try {
				IDoubleVector xColumn = table.getDoubleColumn(xColumnName);
				IDoubleVector[] yColumns = getAllReducableYColumns(table, xColumnName);

				if (yColumns == null) return;

				int nYColumns = yColumns.Length;
				IBoolVector connectData = table.getConnectionColumn();

				int len = xColumn.Count;
			
				double relativeInterval = 0;
				int prevIntervalStep = 0;

				lock (typeof(TableReducer)) 
				{
					IDoubleVector newXVals = tmpReducedXColumn;
					IBoolVector newConnectData = tmpReducedConnectData;
		
					// Resizes the Y buffer array to the current column count, reusing existing
					// vectors and creating only the missing ones.
					if (tmpReducedYColumns.Length != nYColumns)
					{
						ArrayDoubleVector[] newVec = new ArrayDoubleVector[nYColumns];

						int howMuchCopy = Math.Min(nYColumns, tmpReducedYColumns.Length);

						for (int i=0; i<howMuchCopy; i++)
							newVec[i] = tmpReducedYColumns[i];
						for (int i=howMuchCopy; i<nYColumns; i++)
							newVec[i] = new ArrayDoubleVector();

						tmpReducedYColumns = newVec;
					}
			
					IDoubleVector[] newYVals = tmpReducedYColumns;

					newXVals.Clear();
					newConnectData.Clear();
					for (int i=0; i<nYColumns; i++) newYVals[i].Clear();

					// always add the last value
					newXVals.Add(xColumn[len-1]);
					for (int j=0; j<nYColumns; j++)			
						newYVals[j].Add(yColumns[j][len-1]);
					newConnectData.Add(connectData[len-1]);
				
					// Reference spacing comes from the newest points: with 1000 points 0.5 apart,
					// numReduce is 600 and averageXAtEnd is 299.5/599 = 0.5.
					int numReduce = Math.Min(len, nUnreducedAtEnd);
					if (state.nAddedSinceLastCleanup > 0)			 
						numReduce = Math.Min(numReduce, state.nAddedSinceLastCleanup);

					double averageXAtEnd = Math.Abs(
						(xColumn[len-1] - xColumn[len-numReduce]) / (numReduce-1));
				
					// Stops at 1 because xColumn[i-1] is read below; index 0 is added after the
					// loop.
					for (int i=len-2; i>=1; i--)
					{
						double newX = xColumn[i];
						bool connect = connectData[i];
	
						int curLen = newXVals.Count;
						// With the defaults, fewer than 600 kept points give step 0, 600 to 899
						// give step 1, 900 to 1199 give step 2, and so on.
						int curIntervalStep = (curLen - nUnreducedAtEnd + lenIntervalDouble) / lenIntervalDouble;
						// the first max(0, ) below is IMPORTANT to avoid crash on very low captured Y value handling!
						if (curIntervalStep < 0) curIntervalStep = 0;

						if (curIntervalStep != prevIntervalStep)
						{
							// Step 1 gives about 1.41, step 2 about 2.83; while the step stays 0,
							// relativeInterval stays 0, so only points with zero spacing are
							// merged.
							relativeInterval = Math.Pow(2, curIntervalStep - 0.5);
							prevIntervalStep = curIntervalStep;
						}
				
						newXVals.Add(newX);
						for (int j=0; j<nYColumns; j++)
							newYVals[j].Add(yColumns[j][i]);
						newConnectData.Add(connect);

						int lastIndex = newXVals.Count-1;
					
						// Spacing between the point just added and the previously kept, newer
						// point.
						double curAverageXAtEnd = Math.Abs(newXVals[lastIndex-1]-newXVals[lastIndex]);
				
						if (curAverageXAtEnd/averageXAtEnd <= relativeInterval)
						{
							double thisDelta = xColumn[i] - xColumn[i-1];

							// remove the point if the next point is not a connect
							// do not remove, if this is not a connect
							bool newEmpty = !connect;
							bool oldEmpty = !connectData[i-1];
					
							// A point without a connection next to an older point without one is
							// simply dropped; one without a connection next to a connected older
							// point is kept, so gaps stay visible.
							if (newEmpty)
							{
								if (oldEmpty) 
								{
									int pos = newXVals.Count-1;
									newXVals.RemoveAt(pos);
									for (int k=0; k<nYColumns; k++)
										newYVals[k].RemoveAt(pos);
									newConnectData.RemoveAt(pos);
								}
							} 
							else 
							{
								// Folds the just-added point into the previously kept one,
								// weighting its Y by its spacing to that point and the kept Y by
								// the spacing to the next older point.
								reduceLastPoint(newXVals, newYVals, newConnectData, curAverageXAtEnd, thisDelta);
								// Before a gap, the surviving point takes over the older X so the
								// gap keeps its start position.
								if (oldEmpty)
									newXVals[newXVals.Count-1] = newX;
							}
						}
					}
				
					// always add the first value
					newXVals.Add(xColumn[0]);
					for (int j=0; j<nYColumns; j++)
						newYVals[j].Add(yColumns[j][0]);
					newConnectData.Add(connectData[0]);
		
					xColumn.Clear();
					for (int k=0; k<nYColumns; k++)
						yColumns[k].Clear();
					connectData.Clear();

					// to save space:
					CapCapacity(table, xColumnName, newXVals.Count);

					// The buffers hold points newest first, so copying them backwards restores
					// ascending order.
					for (int i=newXVals.Count-1; i>=0; i--)
					{
						xColumn.Add(newXVals[i]);
						for (int k=0; k<nYColumns; k++)
							yColumns[k].Add(newYVals[k][i]);
						connectData.Add(newConnectData[i]);
					}
				}
			}
			catch (DataSetException e)
			{
				// Data set errors are passed to Unexpected.exception instead of being thrown to
				// the caller.
				Unexpected.exception(e);
			}
		}

		#endregion
	}
}
