/*
 * Keeps a growable table of timestamped rows in one two-dimensional array, with the time in column
 * 0 and the values in columns 1 to NumColumns. Add appends a row and grows the array when it is
 * full. Each column is exposed as an IHistory view that reads the owner's current array and row
 * count, newest row first.
 */
using System;


namespace GaltaVan.LabAssistant.Util.Dynamics
{
	/// <summary>
	/// Stores a multicolumn history sequence
	/// </summary>
	public class MultiColumnFullHistory
	{
		public readonly int NumColumns;
		private double[,] history;
		private readonly SingleHistory[] SingleColumnHistories; 

		private int numDataPoints = 0;

		public MultiColumnFullHistory(int nColumns)
		{
			NumColumns = nColumns;

			// Starts with room for 10 rows and one extra column for the time.
			this.history = new double[10, 1 + nColumns];
			
			SingleColumnHistories = new SingleHistory[nColumns];

			for (int i = 0; i < nColumns; i++)
			{
				// Caller column i maps to internal column i + 1, because column 0 holds the time.
				SingleColumnHistories[i] = new SingleHistory(this, i + 1);
			}
		}
		
		public int NumDataPoints
		{
			get 
			{ 
				return numDataPoints;
			}
		}

		public IHistory this[int indexColumn]
		{
			get
			{
				return SingleColumnHistories[indexColumn];
			}
		}

		public IHistory[] Histories
		{
			get
			{
				// Returns array copy
				return (IHistory[]) SingleColumnHistories.Clone();
			}
		}
		
		internal double[,] InternalData
		{ 
			get 
			{ 
				return history;
			}
		}

		internal int GetInternalColumnIndexHistory(int indexHistory)
		{
			return indexHistory + 1;
		}

		internal int GetInternalColumnIndexTime()
		{
			return 0;
		}
		
		public double GetTime(int indexRow)
		{
			if(indexRow < 0 || indexRow >= numDataPoints)
			{
				throw new ArgumentException("Illegal index", "indexRow");
			}

			return history[indexRow, 0];
		}

		public void GetRow(int indexRow, double[] destArray)
		{
			if(indexRow < 0 || indexRow >= numDataPoints)
			{
				throw new ArgumentException("Illegal index", "indexRow");
			}
			
			if(destArray.Length != NumColumns)
			{
				throw new ArgumentException("Size mismatch");
			}

			for(int i = 0; i < NumColumns; i++)
			{
				destArray[i] = history[indexRow, i + 1];
			}
		}
		
		private void ExpandHistory()
		{
			// Grows to twice the row count plus 5, so a full 10-row table becomes 25 rows, then
			// 55. Only the first numDataPoints rows are copied.
			int gotoDataPoints = numDataPoints * 2 + 5;

			double[,] newHistory = new double[gotoDataPoints, 1 + NumColumns];

			for(int i = 0; i < numDataPoints; i++)
			{
				for(int j = 0; j <= NumColumns; j++) // Ceiling count on j
				{
					newHistory[i, j] = history[i, j];
				}
			}

			this.history = newHistory;
		}
		
		/// <summary>Clears the history of the current instance</summary>
		public void Clear()
		{
			// Replaces the array instead of zeroing it. The column views read Owner.history on
			// every call, so they see the new empty table.
			this.history = new double[10, 1 + NumColumns];
			this.numDataPoints = 0;
		}

		/// <summary>Appends a datapoint to the history</summary>
		/// <param name="time">The timestamp that goes with the datapoint</param>
		/// <param name="columnEntries">The columns entries for the datapoint</param>
		public void Add (double time, double[] columnEntries)
		{
			// Grows only when every allocated row is in use. columnEntries must hold at least
			// NumColumns values, and any extra ones are ignored.
			if(numDataPoints >= history.GetLength(0))
			{
				ExpandHistory();
			}

			int indexRow = numDataPoints;
			
			history[indexRow, 0] = time;
			for(int i = 0; i < NumColumns; i++)
			{
				history[indexRow, i + 1] = columnEntries[i];
			}

			numDataPoints++;
		}
		
		private class SingleHistory : IHistory
		{
			private readonly MultiColumnFullHistory Owner;
			private readonly int Index;

			internal SingleHistory(MultiColumnFullHistory owner, int index)
			{
				this.Owner = owner;
				this.Index = index;
			}

			public int Count
			{
				get 
				{
					return Owner.numDataPoints;
				}
			}

			public DataPoint GetPoint(int age)
			{
				// Age counts back from the newest row: with 3 points, age 0 reads row 2 and age 2
				// reads row 0.
				int clusterIndex = Owner.numDataPoints - age - 1;
				double time = Owner.history[clusterIndex, 0];
				double y = Owner.history[clusterIndex, Index];
				return new DataPoint(time, y);
			}
		}
	}
}
