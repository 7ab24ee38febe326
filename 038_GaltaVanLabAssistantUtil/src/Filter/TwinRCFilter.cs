using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Summary description for TwinRCFilter.
	/// </summary>
	public class TwinRCFilter: Filter
	{
		private RCFilter filter1;
		private RCFilter filter2;

		/// <summary>
		/// Constructs a TwinRCFilter given its time constant.
		/// </summary>
		/// <param name="timeConstant">Time constant, in seconds.</param>
		public TwinRCFilter(double timeConstant)
		{
			// Two cascaded stages each get half the requested time constant, so TimeConstant
			// reports twice a stage's value.
			filter1 = new RCFilter(timeConstant/2);
			filter2 = new RCFilter(timeConstant/2);
		}

		/// <summary>
		/// Constructs a TwinRCFilter with a time constant of one second.
		/// </summary>
		public TwinRCFilter():this(1)
		{
			
		}


		/// <summary>
		/// The input passes through filter1 then filter2; the order is kept the same in every
		/// method so both stages stay in step.
		/// </summary>
		public double filter(double value, double deltaTime)
		{
			double intermediateValue = filter1.filter(value, deltaTime);
			double resultValue = filter2.filter(intermediateValue, deltaTime);
			return resultValue;
		}

		public double filterAbsolute(double value, double absoluteTime)
		{
			double intermediateValue = filter1.filterAbsolute(value, absoluteTime);
			double resultValue = filter2.filterAbsolute(intermediateValue, absoluteTime);
			return resultValue;
		}

		public double FilterAbsolute(double value, AbsTime absoluteTime)
		{
			return filterAbsolute(value, absoluteTime.ToDouble());
		}

		public void Set(double value)
		{
			filter1.Set(value);
			filter2.Set(value);
		}

		/// <summary>
		/// Only the second stage holds the cascade's output.
		/// </summary>
		public double Get()
		{
			return filter2.Get();
		}

		/// <summary>
		/// Both stages move by the same delta so the cascade keeps its relative state.
		/// </summary>
		public void shift(double delta)
		{
			filter1.shift(delta);
			filter2.shift(delta);
		}

		/// <summary>Set the RC time constant of this filter.
		/// </summary>
		/// <param name="timeConstant">Time constant, in seconds.</param>
		public void setTimeConstant(double timeConstant)
		{
			filter1.setTimeConstant(timeConstant/2);
			filter2.setTimeConstant(timeConstant/2);
		}

		public double TimeConstant
		{
			get
			{
				return filter1.TimeConstant*2;
			}
			set
			{
				setTimeConstant(value);
			}
		}

	    /// <summary>Reset the filter state.  This causes the filter to forget about previous
        /// values provided to filter, so that the next time filter is provided with a value,
        /// it will return that value.</summary>
	    public void resetFilter()
	    {
	        filter1.resetFilter();
	        filter2.resetFilter();
	    }
	}
}
