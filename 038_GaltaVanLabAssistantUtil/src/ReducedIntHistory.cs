using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util
{
	///<summary>space-optimizable integer history class
	///this history returns a reduced history, with different scales. Useful if the length of the history is to be very long.
	///It has to be noted, that the reduced history is going YOUNGer to older - while the normal history is going
	///older.</summary>
	public class ReducedIntHistory
	{
		/// <summary>
		/// Ring buffer size; both constructors expect it to be at least 2 so the bucket layout has
		/// something to cover.
		/// </summary>
		private int historyLength = 0;

		private int [] stepSizes;

		private int [] shifts;

		private int reducedHistoryLength = 0;

		private int [] intHistory;

		private int historyStart = 0;

		private int nAddedDatas = 0;

		private int [] reducedHistory;

		private int nonReducedHistory = 10;

		private int reductionHalfCount = 5;

		///<summary>Construct with 'reductionHalfCount' = 5 and 'nonReducedHistory' = 10</summary>
		public ReducedIntHistory(int historyLength) : this(historyLength, 10, 5) { }

		///<summary>Constructor with more informative call. These to can be tweaked to modify the history settings.
		///Normally, default values should be used</summary>
		public ReducedIntHistory(int historyLength, int nonReducedHistory, int reductionHalfCount)
		{
			this.historyLength = historyLength;
			this.nonReducedHistory = nonReducedHistory;
			this.reductionHalfCount = reductionHalfCount;

			intHistory = new Int32[historyLength];

			calculateSteps(historyLength);

			reducedHistory = new Int32[reducedHistoryLength];
		}

		///<summary>Get length of reduced history</summary>
		public int getReducedHistoryLength()
		{
			return reducedHistoryLength;
		}

		///<summary>Get histogram step sizes</summary>
		public int [] getStepSizes()
		{
			return stepSizes;
		}

		///<summary>get shifts of the current resolution</summary>
		public int [] getShifts()
		{
			return shifts;
		}

		///<summary>Returns true if the reduced history is already filled with data.</summary>
		public bool isFull()
		{
			return nAddedDatas >= historyLength;
		}
		/// <summary>
		/// Smallest r such that 2^r &gt;= value; gives 0 for values of 1 or less.
		/// </summary>
		private int log2Ceil(int value)
		{
			int result = 0;
			for (int t = 1; t < value; t += t)
			{
				result++;
			}

			return result;
		}
		/// <summary>
		/// Builds the bucket layout: nonReducedHistory buckets of width 1, then groups of
		/// reductionHalfCount buckets whose width doubles per group (2, 4, 8...), until
		/// historyLength - 1 samples are covered. With historyLength 21 and the defaults: ten 1s,
		/// then 2,2,2,2,2 gives 20.
		/// </summary>
		private void calculateSteps(int historyLength)
		{
			stepSizes = new Int32[historyLength];

			// One slot is left out because shiftReducedHistory reads the slot just past each
			// bucket, and the last bucket's end must still lie inside the ring.
			int historyLeft = historyLength - 1;
			reducedHistoryLength = 0;
			int len = 0;

			int i;
			for (i = 0;i < nonReducedHistory;i++)
			{
				if (len >= historyLeft) break;
				stepSizes[reducedHistoryLength++] = 1;

				len++;
			}

			int twoPowI = 1;
			while (len < historyLeft)
			{
				twoPowI *= 2;
                    
				int k;
				for (k = 0;k < reductionHalfCount;k++)
				{
					if (len >= historyLeft) break;

					int j;
					for (j = 0;j < twoPowI;j++)
					{
						if (len >= historyLeft) break;

						len++;

						// The last bucket in a group can end up narrower than twoPowI when the
						// history runs out partway through it.
						stepSizes[reducedHistoryLength]++;
					}
                        
					reducedHistoryLength++;
				}
			}

			// The array was sized to historyLength as an upper bound; here it is cut down to the
			// buckets actually used.
			stepSizes = MemUtilities.realloc(stepSizes, reducedHistoryLength);

			shifts = new Int32[reducedHistoryLength];

			for (int r = 0;r < shifts.Length;r++)
			{
				// Each shift is the rounded-up log2 of its bucket width, so a bucket stores its
				// sum divided by that power of two (width 4 gives shift 2, i.e. the mean). A
				// partial bucket of width 3 also gets shift 2 and so holds 3/4 of the mean.
				shifts[r] = log2Ceil(stepSizes[r]);
			}
		}
        
		/// <summary>
		/// Updates every bucket incrementally after one sample has been pushed: width-1 buckets are
		/// copied, and wider buckets add the sample entering at their young end and subtract the
		/// one leaving at their old end. This only holds if it runs exactly once per addToHistory.
		/// </summary>
		private void shiftReducedHistory()
		{
			int current = historyStart;

			for (int t = 0;t < reducedHistoryLength;t++)
			{
				int stepSize = stepSizes[t];

				if (stepSize == 1)
				{
					reducedHistory[t] = intHistory[current++];

					if (current >= historyLength)
					{
						current -= historyLength;
					}
				}
				else
				{
					int shift = shifts[t];

					// Shifting each sample separately (rather than the sum) keeps the add and the
					// later subtract of the same sample equal, so rounding does not build up over
					// time.
					reducedHistory[t] += (intHistory[current] >> shift);

					current += (stepSize);
					if (current >= historyLength)
					{
						current -= historyLength;
					}

					reducedHistory[t] -= (intHistory[current] >> shift);
				}
			}
		}
        
		///<summary>Add a integer value to the history</summary>
		public void addToHistory(int intValue)
		{
			// Moving the start backwards keeps the newest value at historyStart, so indexing
			// forward from it goes from younger to older.
			historyStart--;

			if (historyStart < 0)
			{
				historyStart += historyLength;
			}

			intHistory[historyStart] = intValue;

			nAddedDatas++;

			shiftReducedHistory();
		}

		///<summary>Clear history. Start from scratch.</summary>
		public void flush()
		{
			historyStart = 0;
			nAddedDatas = 0;
			for (int t = 0;t < intHistory.Length;t++)
			{
				intHistory[t] = 0;
			}
			for (int u = 0;u < reducedHistory.Length;u++)
			{
				reducedHistory[u] = 0;
			}
		}

		///<summary>get the reduced history</summary>
		public int [] getReducedIntHistory()
		{ 
			return reducedHistory;
		}
    

	}
    
}
