using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Tracks noise of the incoming signal using a double low pass function.
	/// </summary>
	public class NoiseMeasurer
	{
		private double timeConstant;
		private double sum;   // == E(x)
		private double sumSq; // == E(x^2)
		private DoubleDelta deltaTimer=new DoubleDelta();

		private bool first=true;

		/// <summary>
		/// Constructor taking time constant as parameter.
		/// </summary>
		/// <param name="timeConstant"></param>
		public NoiseMeasurer(double timeConstant)
		{
			this.timeConstant=timeConstant;
		}

		/// <summary>
		/// Restes the quantity to its initial state.
		/// </summary>
		public void reset()
		{
			sum=0;
			sumSq=0;
			deltaTimer.reset();
			first=true;
		}

		/// <summary>
		/// Gives the standard deviation of the signal.
		/// </summary>
		public double getStdDev()
		{
			// E(x^2)-E(x)^2 = var(x)
			if(first)
				return double.NaN;
			// Rounding can drive E(x^2)-E(x)^2 slightly negative for a nearly constant signal, so
			// it is clamped to 0.
			double var=sumSq-sum*sum;
			if(var<=0)
				return 0;
			return Math.Sqrt(var);
		}

		/// <summary>
		/// Enters a datapoint to the tracked history.
		/// </summary>
		public double input(double value, double deltaTime)
		{
			// Non-finite samples are skipped so they do not poison the running sums permanently.
			if(double.IsNaN(value) || double.IsInfinity(value))
				return getStdDev();

			if(first)
			{
				// Seeding with the first sample avoids a slow rise from zero.
				sum=value;
				sumSq=value*value;
				first=false;
			}

			// An exponential decay per elapsed time; deltaTime equal to tau keeps about 37% of the
			// old state.
			double ratio=Math.Exp(-deltaTime/timeConstant);
			sum=sum*ratio+value*(1-ratio);
			sumSq=sumSq*ratio+value*value*(1-ratio);
			return getStdDev();
		}

		/// <summary>
		/// Inputs a value with absolute time, only makes sense with time units of seconds.
		/// </summary>
		public double inputAbsolute(double value,double time)
		{
			double deltaTime=deltaTimer.delta(time);
			return input(value,deltaTime);
		}

		/// <summary>
		/// Sets a new time constant.
		/// </summary>
		/// <param name="tau"></param>
		public void setTimeConstant(double tau)
		{
			timeConstant=tau;
		}
	}
}
