using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Summary description for RCDifferentiator.
	/// </summary>
	public class RCDifferentiator: Differentiator
	{
		/// <summary>
		/// This timer is separate from the base class one, and reset replaces only this one;
		/// expandAbsolute keeps using the base timer.
		/// </summary>
		private DoubleDelta deltaTimer = new DoubleDelta();
		/// <summary>
		/// Kept only for Clone and the compensation helpers; setTimeConstant and the TimeConstant
		/// setter update it too.
		/// </summary>
		private double timeConstant;
		private double lastValue;
		private bool hasLastValue;
		private double lastDiff;
		private bool hasLastDiff;
	    private RCFilter diffFilter;
		private TwinRCFilter diffDiffFilter;
		private TaylorExpansion tmpExpansion = new TaylorExpansion();

		public RCDifferentiator(double timeConstant)
		{
			this.timeConstant = timeConstant;
			diffFilter = new RCFilter(timeConstant);
			diffDiffFilter = new TwinRCFilter(timeConstant);
		}

	    public RCDifferentiator():this(1.0)
		{
		}

		/// <summary>Sets the time constant of this filter and its underlying filters.
		/// </summary>
		/// <param name="timeConstant">Time constant, in seconds.</param>
		public void setTimeConstant(double timeConstant)
		{
			this.timeConstant = timeConstant;
			diffFilter.setTimeConstant(timeConstant);
			diffDiffFilter.setTimeConstant(timeConstant);
		}

		public double TimeConstant
		{
			get
			{
				return diffFilter.TimeConstant;
			}
			set
			{
				timeConstant = value;
				diffFilter.TimeConstant = value;
				diffDiffFilter.TimeConstant = value;
			}
		}

		public override void reset()
		{
			deltaTimer = new DoubleDelta();
			hasLastValue = false;
			hasLastDiff = false;
			diffFilter.resetFilter();
			diffDiffFilter.resetFilter();
		}

		/// <summary>
		/// Moves only the first-derivative state; the stored value and second-derivative filter are
		/// untouched.
		/// </summary>
		public void shiftDiff(double delta)
		{
			diffFilter.shift(delta);
			if (hasLastDiff)
			{
				lastDiff += delta;
			}
		}

		/// <summary>
		/// The first call gives only value, the second adds diff, from the third on diffDiff too;
		/// missing parts are NaN. A zero deltaTime divides by zero.
		/// </summary>
		public override TaylorExpansion expand(double value, double deltaTime)
		{
			tmpExpansion.value = value;
			tmpExpansion.relativeTime = 0;
			tmpExpansion.diff = Double.NaN;
			tmpExpansion.diffDiff = Double.NaN;
			if (hasLastValue)
			{
				double rawDiff = (value - lastValue) / deltaTime;
				// filter
				double filteredDiff = diffFilter.filter(rawDiff, deltaTime);
				tmpExpansion.diff = filteredDiff;
				if (hasLastDiff)
				{
					double rawDiffDiff = (filteredDiff - lastDiff) / deltaTime;
					// filter
					double filteredDiffDiff = diffDiffFilter.filter(rawDiffDiff, deltaTime);
					tmpExpansion.diffDiff = filteredDiffDiff;
				}
				lastDiff = filteredDiff;
				hasLastDiff = true;
			}
			lastValue = value;
			hasLastValue = true;
			return tmpExpansion;
		}

		/// <summary>
		/// Returns the same shared object expand fills, so it changes on the next expand call.
		/// </summary>
		public TaylorExpansion Get()
		{
			if (!hasLastValue)
			{
				tmpExpansion.diff = tmpExpansion.diffDiff = double.NaN;
				tmpExpansion.value = Double.NaN;
			}
			return tmpExpansion;
		}

		public override void shift(double delta)
		{
			lastValue += delta;
		}

		/// <summary>Create a clone of this RCDifferentiator, which is initially as if reset had been called.</summary>
        public virtual object Clone()
		{
			return new RCDifferentiator(timeConstant);
		}

        /**
        * Calculate what value of the filter time constant you need in order for the
        * time constant of the data to have the correct value.
        */
        public static double calculateCompensatedTimeConstant(double tauFilter, double uncompensatedTimeConstant)
        {
            double filterComp = uncompensatedTimeConstant - tauFilter;
            return filterComp;
        }

        public double calculateCompensatedTimeConstant(double uncompensatedTimeConstant)
        {
            return calculateCompensatedTimeConstant(timeConstant, uncompensatedTimeConstant);
        }

        public static double calculateUncompensatedTimeConstant(double tauFilter, double compensatedTimeConstant)
        {
            double tau = compensatedTimeConstant + tauFilter;
            return tau;
        }

        public double calculateUncompensatedTimeConstant(double compensatedTimeConstant)
        {
            return calculateUncompensatedTimeConstant(timeConstant, compensatedTimeConstant);
        }
    }
}
