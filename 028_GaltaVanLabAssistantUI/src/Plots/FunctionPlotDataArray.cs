/*
 * Turns a piecewise function into plot points by sampling each interval at a fixed x step, with
 * all samples placed in one index range. getDataAt maps a global index to its interval and
 * evaluates the interval there. It caches the current interval, so consecutive reads skip the
 * search.
 */
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots
{
	public class FunctionPlotDataArray : PlotDataArray
	{
		protected int nTotalData;
		protected int indexCurrentInterval;
		protected int startCurrentInterval;
		private FunctionPlotDataArray.IntervalData[] intervals = new FunctionPlotDataArray.IntervalData[0];
		
		protected PlotDataType[] dataTypes = 
			{PlotDataType.X, PlotDataType.Y};
			
		private class IntervalData
		{
			internal SimpleFunction.Interval interval;
			internal double xMin;
			internal double xMax;
			internal double xDelta;
			internal int nData;
		}
		
		public FunctionPlotDataArray ()
		{
		}
		
		public FunctionPlotDataArray (SimpleFunction.Interval interval, double xDelta)
		{
			addInterval (interval, xDelta);
		}

		public FunctionPlotDataArray (SimpleFunction function, double xDelta)
		{
			SimpleFunction.Interval[] theIntervals = function.getIntervalsOverSpan (
					double.NegativeInfinity, double.PositiveInfinity);
			for (int i= 0; i<theIntervals.Length; ++i)
				addInterval (theIntervals [i], xDelta);
		}
		
		public void addInterval (SimpleFunction.Interval interval, double xDelta)
		{
			FunctionPlotDataArray.IntervalData intervalData = new
					FunctionPlotDataArray.IntervalData ();
			intervalData.interval = interval;
			intervalData.xDelta = xDelta;
			intervalData.xMin = interval.MinX;
			intervalData.xMax = interval.MaxX;
			// The step count is truncated. xMin 0, xMax 1 and xDelta 0.25 give 4 points at 0,
			// 0.25, 0.5 and 0.75, so xMax itself is not sampled.
			intervalData.nData = (int) ((intervalData.xMax - intervalData.xMin)
					 / xDelta);
			this.intervals = 
						ArrayUtilities.Add (this.intervals,	intervalData);
			this.nTotalData += intervalData.nData;
		}

		public override int getNumData ()
		{
			return this.nTotalData;
		}

		public override bool getDataAt (int pos, GaltaVan.UI.Plots.PlotData plotData)
		{
			FunctionPlotDataArray.IntervalData intervalData = this.intervals [this.indexCurrentInterval];
			// On a miss, the search restarts from the first interval. With intervals of 3 and 4
			// points, pos 5 falls in the second interval, which starts at 3, so x = xMin +
			// 2*xDelta.
			if (pos < this.startCurrentInterval || pos >= this.startCurrentInterval + intervalData.nData)
			{
				// go back to beginning
				this.indexCurrentInterval = 0;
				this.startCurrentInterval = 0;
				
				while (pos >= this.startCurrentInterval + 
						intervals [this.indexCurrentInterval].nData)
				{
					this.startCurrentInterval += intervals [this.indexCurrentInterval].nData;
					++ this.indexCurrentInterval;
				}
				intervalData = this.intervals [this.indexCurrentInterval];
			}
			
			double x = intervalData.xMin + intervalData.xDelta * (pos - 
					this.startCurrentInterval);
			
			plotData.entries [0].val = x;
			plotData.entries [1].val = intervalData.interval.evaluate (x);
			
			return pos > this.startCurrentInterval;	// x>0 cuts out all piecewise functions jumps
													// so the plot need not be broken
		}
					
		public override PlotDataType[] getDataTypes ()
		{
			return dataTypes;
		}

	}
}
