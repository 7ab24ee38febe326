using System;

namespace GaltaVan.LabAssistant.Util.Filter
{

	/// <summary>
	/// Implements a simple history window smoothing filter.
	/// </summary>
	public class HistoryWindowFilter
	{

		int historyLength;
		bool averages;
		double[] datas;
		double[] times;
		/// <summary>
		/// Index 0 always holds the newest sample; times are expected to decrease with index.
		/// </summary>
		int nValidDatas;

		public HistoryWindowFilter(int historyLength, bool averages)
		{
			this.historyLength = historyLength;
			this.averages = averages;

			datas = new double[historyLength];
			times = new double[historyLength];
			nValidDatas = 0;
		}

		/// <summary>
		/// Each store shifts the arrays by one, costing O(historyLength); once the buffer is full,
		/// the oldest sample drops out.
		/// </summary>
		public void store(double time, double value)
		{
			//Move all data one step backwards in time
			Array.Copy(datas, 0, datas, 1, historyLength -1);
			Array.Copy(times, 0, times, 1, historyLength -1);
			if(nValidDatas<historyLength)
				++nValidDatas;
			
			datas[0] = value;
			times[0] = time;
		}

		public void flush()
		{
			// Only the count is reset; stale entries stay in the arrays but are not read again.
			nValidDatas = 0;
		}

		public void shift(double shift)
		{
			for(int t=0; t<nValidDatas; ++t)
				datas[t] += shift;
		}
		
		public double getSample(double time)
		{
			int t0 = -1;

			// Walks back to the last sample newer than time; NaN is returned when time is at or
			// after the newest sample, or older than the oldest.
			while(t0+1 < nValidDatas && times[t0+1] > time)
				++t0;

			if(t0+1 >= nValidDatas)
				return Double.NaN;
			
			if(t0 < 0)
				return Double.NaN;
			
			return interpolateInterval(t0, time);
		}
		
		/// <summary>
		/// Gets the average of the interval. 
		/// Remember that, as sampling rates may be unevenly distributed, this is in general very different
		/// from the arithmetic mean.
		/// </summary>
		/// <param name="start">Start of interval</param>
		/// <param name="end">End of interval</param>
		/// <param name="clampInterval">Flag that determines whether to clamp the interval to the available data.</param>
		/// <returns>The average.</returns>
		public double getAverage(double start, double end, bool clampInterval)
		{
			double I = 0; //The integral
			double T = 0; //The time
			
			if(nValidDatas == 0)
				return Double.NaN;
			
			// Index 0 is the newest sample, so it bounds the end and the last valid index bounds
			// the start.
			if(end > times[0]) {
				if(clampInterval) end = times[0];
				else return Double.NaN;
			}
			
			int lastInd = nValidDatas-1;
			if(start < times[lastInd])
			{
				if(clampInterval) start = times[lastInd];
				else return Double.NaN;
			}
			
			// A zero-length interval falls back to a point sample, which is NaN at exactly the
			// newest time.
			if(start >= end) {
				if(start == end)
					return getSample(start);
				return Double.NaN;
			}
			
			int t0 = 0;
			
			//Find the first stored time that is within the interval:
			//Find the sample right before the integration interval
			while(t0 < nValidDatas && times[t0] >= end)
				++t0;
			
			//Sanity check. Should never happen
			if(t0 >= nValidDatas)
				return Double.NaN;
			
			// t0 == 0 means end is not after the newest sample, so there is no newer sample to
			// interpolate back from.
			if(t0 > 0)
			{ //True when we are within the available interval and not too close:
				//Handle the start of the integration interval
				if(start > times[t0]) {
					//We are close to the end (but inside it). Just interpolate (this deviates slightly
					//from the theoretically pure average, but it is a small deviation and hardly important.
					return integrateInterval(t0-1, start, end)/(end-start);
				} else {
					//We integrate from the time of the previous sample
					I += integrateInterval(t0-1, times[t0], end);
					T += end - times[t0];
				}
			} else {
				//We are too close to the start to find a previous sample
				if(clampInterval)
					end = times[t0];
				else
					return Double.NaN;
			}
			
			//The loop will be exited with t0 pointing to the first sample after the start of the interval
			while(t0+1 < nValidDatas && times[t0+1] > start) {
				
				// Segments run backward in time, so the arguments are (older time, newer time) to
				// keep the lengths positive.
				I += integrateInterval(t0, times[t0+1], times[t0]);
				T += times[t0] - times[t0+1];
				
				++t0;
			}
			
			I +=  integrateInterval(t0, start, times[t0]);
			T +=  times[t0] - start;
			
			// Dividing by the covered time T, not by the sample count, gives the time-weighted
			// mean; for example 2 for 1 s, then 4 for 3 s, averages to 3.5.
			return I/T;
		}
		
		/// <summary>
		/// Gets the average of the interval. 
		/// Remember that, as sampling rates may be unevenly distributed, this is in general very different
		/// from the arithmetic mean.
		/// </summary>
		/// <param name="start">Start of interval</param>
		/// <param name="end">End of interval</param>
		/// <returns>The average.</returns>
		public double getAverage(double start, double end)
		{
			return getAverage(start, end, false);
		}

		/// <summary>
		/// Integrate a single interval
		/// </summary>
		/// <param name="index">The index of the starting sample.</param>
		/// <param name="start">The start time of the integral. This must be less than end and less than the time of sample #index+1.</param>
		/// <param name="end">The end time of the integral. This must be larger than start and larger than the time of sample #index</param>
		/// <returns>The integral</returns>
		private double integrateInterval(int index, double start, double end)
		{
			if(start == end) return 0; //Be nice.
			
			// In averages mode each value is held constant over its segment instead of being
			// interpolated.
			if(averages)
				return datas[index]*(end - start);
			
			if(index+1 >= nValidDatas)
				return Double.NaN;
			
			double x0 = datas[index];
			double x1 = datas[index+1];
			double t0 = times[index];
			double t1 = times[index+1];

			// Equal neighbouring times give a zero divisor here, leading to infinity or NaN.
			double slope = (x1-x0)/(t1-t0);
			
			//Get the value at the end
			double xEnd = x0 + slope*(end - t0);
			
			//Get the value at the start
			double xStart = x0 + slope*(start - t0);
			
			//the integral is either of these multiplied by the length, or for non-smooth data the average
			//of the two multiplied with the length (actually this also works for the first case, hehe)
			return (xEnd+xStart)*(end-start)/2;
		}
		
		/// <summary>
		/// Interpolate a single interval
		/// </summary>
		/// <param name="index">The index of the starting sample.</param>
		/// <param name="time">The time at which to get the value </param>
		/// <returns>The value</returns>
		private double interpolateInterval(int index, double time)
		{
			// In averages mode the held value is returned without a neighbour check.
			if(averages)
				return datas[index];
			
			if(index < 0 || index+1 >= nValidDatas)
				return Double.NaN;
			
			double x0 = datas[index];
			double x1 = datas[index+1];
			
			double t0 = times[index];
			double t1 = times[index+1];
			
			double slope = (x1-x0)/(t1-t0);
			
			//Get the value
			double xStart = x0 + slope*(time - t0);

			return xStart;
		}

	
	}
}
