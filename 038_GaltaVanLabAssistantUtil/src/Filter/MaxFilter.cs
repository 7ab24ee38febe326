using System;

namespace GaltaVan.LabAssistant.Util.Filter
{


	/// <summary>
	/// Holds the peak: rises at once to larger inputs and decays exponentially toward smaller ones.
	/// </summary>
	public class MaxFilter : Filter
	{
		private double tau;

		private double signal;
		
		public MaxFilter() : this(1.0)
		{
		}

		private DoubleDelta timeDelta = new DoubleDelta();

		public MaxFilter(double tau)
		{
			this.tau = tau;
		}

		public void setTimeConstant(double tau)
		{
			this.tau = tau;
		}

		public void resetFilter()
		{
			this.timeDelta.reset();
			this.signal = 0;
		}

		// Perform another execution of the filter
		// Parameters:
		//  value     : value to be filtered
		//  deltaTime : time elapsed since the previous execution
		public double filter(double value, double deltaTime)
		{
			// A zero time constant makes the filter pass values straight through.
			if(value > this.signal || this.tau==0)
			{
				this.signal = value;
			}
			else
			{
				// With tau 1 and deltaTime 1, decay is about 0.368, so the signal moves about 63%
				// of the way down toward the value.
				double decay = Math.Exp(-deltaTime/this.tau);
				this.signal = this.signal*decay + value*(1-decay); // lowpass of everything lower thatn the current value
			}
			
			return this.signal;
		}

		public double filterAbsolute(double value, double absTime)
		{
			double deltaTime = this.timeDelta.delta(absTime);

			return this.filter(value, deltaTime);
		}

		// Returns the signal of the current execution
		public double Get()
		{
			return this.signal;
		}

		/// <summary>
		/// Offsets the held signal, for example after a change of reference level.
		/// </summary>
		public void shift(double delta)
		{
			this.signal += delta;
		}


	}

}
