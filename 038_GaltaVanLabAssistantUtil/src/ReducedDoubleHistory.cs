using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// Class for storing a half-lifed bucket brigade delay lines.
	/// </summary>
	public class ReducedDoubleHistory
	{
		private int historyLength;
		private int refreshRate;
		private int[] stepSizes;
		private double[] shiftWeights;
		private int reducedHistoryLength;

		private double[] doubleHistory;
		private double[] reducedHistory;

		/// <summary>
		/// Count of leading steps of size 1 that keep single samples.
		/// </summary>
		private int nonReducedHistory=10;
		/// <summary>
		/// Number of steps at each size before the step size doubles.
		/// </summary>
		private int reductionHalfCount=5;

		private bool useShiftWeights=true;

		/// <summary>
		/// Index of the newest sample; the ring buffer fills backward, so older samples have higher
		/// indices modulo length.
		/// </summary>
		private int historyStart;
		private int nAddedDatas;
		private int nAccumulatedShifts;


		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="historyLength"></param>
		public ReducedDoubleHistory(int historyLength) : this(historyLength,10,5){}
		public ReducedDoubleHistory(int historyLength, int nonReducedHistory, int reductionHalfCount)
		{
			this.historyLength=historyLength;
			this.nonReducedHistory=nonReducedHistory;
			this.reductionHalfCount=reductionHalfCount;
			// The reduced history is rebuilt from scratch once per history length of shifts, which
			// limits drift building up in the incremental updates.
			refreshRate=historyLength;
			doubleHistory=new double[historyLength];
			calculateSteps(historyLength);
			reducedHistory=new double[reducedHistoryLength];
		}

		/// <summary>
		/// Returns the length of the reduced history.
		/// </summary>
		/// <returns></returns>
		public int getReducedHistoryLength()
		{
			return reducedHistoryLength;
		}

		/// <summary>
		/// Returns true if the entire double history is filled with non-default data.
		/// </summary>
		/// <returns></returns>
		public bool isFull()
		{
			// Counts every add ever made, so it stays true after the buffer wraps.
			return nAddedDatas>=historyLength;
		}

		/// <summary>
		/// Sets the history to be equal to another  reduced double history.
		/// </summary>
		/// <param name="source"></param>
		public void Set(ReducedDoubleHistory source)
		{
			double[] srcHistory=source.doubleHistory;
			for(int i=0;i<historyLength;i++)
				doubleHistory[i]=srcHistory[i];
			double[] srcRedHist=source.reducedHistory;
			for(int i=0;i<reducedHistoryLength;i++)
				reducedHistory[i]=srcRedHist[i];
			historyStart=source.historyStart;
			nAddedDatas=source.nAddedDatas;
			nAccumulatedShifts=source.nAccumulatedShifts;
		}

		/// <summary>
		/// Returns the delay line step sizes as an array.
		/// </summary>
		/// <returns></returns>
		public int[] getStepSizes()
		{
			return stepSizes;
		}

		private int log2Ceil(int value)
		{
			int retVal=0;
			for(int currentValue=1;currentValue<value;currentValue+=currentValue)
				retVal++;
			return retVal;
		}

		private void calculateSteps(int historyLength)
		{
			stepSizes=new int[historyLength];

			// Steps cover historyLength-1 samples. For length 32 with defaults that is 10 steps of
			// 1, then 5 of 2, 5 of 4 and a last step of 1, 21 steps in all.
			int stepLength=historyLength-1; // last one is zero diff
			reducedHistoryLength=0;
			int accumulatedHistoryLength=0;
			
			for ( int i = 0; i < nonReducedHistory; i++ )
			{
				if(accumulatedHistoryLength>=stepLength)
					break;
				stepSizes[reducedHistoryLength++]=1;
				accumulatedHistoryLength+=1;
				
			}
			int currentStepSize=1;
			while(accumulatedHistoryLength<stepLength)
			{
				currentStepSize*=2;
				for(int j=0;j<reductionHalfCount;j++)
				{
					if(accumulatedHistoryLength>=stepLength)
					{
						break;
					}
					for ( int i = 0; i < currentStepSize; i++ )
					{
						if(accumulatedHistoryLength>=stepLength)
						{
							break;
						}
						accumulatedHistoryLength++;
						stepSizes[reducedHistoryLength]++;
					}
					reducedHistoryLength++;
				}
			}

			// Trim to the number of steps actually used.
			stepSizes=MemUtilities.realloc(stepSizes,reducedHistoryLength);
			
			// Shift weights (only up to half-weights)
			shiftWeights=new double[reducedHistoryLength];
			if(useShiftWeights)
			{
				for(int i=0;i<shiftWeights.Length;i++)
				{
					// Weight is 1 over the step size rounded up to a power of two; a step of 3
					// gets 1/4.
					shiftWeights[i]=1.0/(1<<log2Ceil(stepSizes[i]));
				}
			}
			// Shift weights all ones
			else
			{
				for(int i=0;i<shiftWeights.Length;i++)
				{
					shiftWeights[i]=1;
				}
			}
		}

		// Add difference over delay to reduced history.
		private void shiftReducedHistory()
		{
			int currentIndex=historyStart;
			for(int i=0;i<reducedHistoryLength;i++)
			{
				int stepSize=stepSizes[i];
				// Single-sample steps copy the value; wider steps add the weighted difference
				// across the step, an incremental update of the weighted window sum.
				if(stepSize==1)
				{
					reducedHistory[i]=doubleHistory[currentIndex++];
					if(currentIndex>=historyLength)
						currentIndex-=historyLength;
				}
				else
				{
					double weight=shiftWeights[i];

					double value=doubleHistory[currentIndex];
					currentIndex+=stepSize;
					if(currentIndex>=historyLength)
						currentIndex-=historyLength;
					
					value-=doubleHistory[currentIndex];

					reducedHistory[i]+=value*weight;

				}
			}
		}


		/// <summary>
		/// Adds a new double to the history.
		/// </summary>
		/// <param name="value"></param>
		public void addToHistory(double value)
		{
			historyStart--;
			if(historyStart<0)
				historyStart+=historyLength;
			doubleHistory[historyStart]=value;

			nAddedDatas++;

			shiftReducedHistory();

			nAccumulatedShifts++;

			// Refresh ?
			if(refreshRate!=0 && nAccumulatedShifts>=refreshRate)
				refreshReducedHistory();
		}

		/// <summary>
		/// zeroes the history.
		/// </summary>
		public void flush()
		{
			historyStart=0;
			nAddedDatas=0;
			for(int i=0;i<doubleHistory.Length;i++)
				doubleHistory[i]=0;

			for(int i=0;i<reducedHistory.Length;i++)
				reducedHistory[i]=0;
			
			nAccumulatedShifts=0;

		}

		/// <summary>
		/// Calculates the reduced history from the full history discarding all intermediate results.
		/// </summary>
		public void refreshReducedHistory()
		{
			// Exact weighted window sums, replacing the drift built up by the incremental updates.
			int currentIndex=historyStart;
			for(int i=0;i<reducedHistoryLength;i++)
			{
				int stepSize=stepSizes[i];
				double valueSum=0;
				for(int j=0;j<stepSize;j++)
				{
					valueSum+=doubleHistory[currentIndex++];
					if(currentIndex>=historyLength)
						currentIndex-=historyLength;
				}
				reducedHistory[i]=valueSum*shiftWeights[i];
			}
			nAccumulatedShifts=0;
		}

		/// <summary>
		/// Return the reduced history as a double[].
		/// </summary>
		/// <returns></returns>
		public double[] getReducedDoubleHistory()
		{
			return reducedHistory;
		}
	}
}
