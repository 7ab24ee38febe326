using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Summary description for Differentiator.
	/// </summary>
	public abstract class Differentiator
	{
		/// <summary>
		/// Clears the differentiators state, so that the next time a
		/// value is passed, it will only be returned in the value field
		/// in the result of expand.
		/// </summary>
		public abstract void reset();
		/// <summary>
		/// The TaylorExpansion returned may be a shared instance reused on later calls.
		/// </summary>
		public abstract TaylorExpansion expand(double value,
			double deltaTime);
		public abstract void shift(double delta);
		/// <summary>
		/// Turns absolute times into deltas with one DoubleDelta per instance, so calls must come
		/// in increasing time order.
		/// </summary>
		public TaylorExpansion expandAbsolute(double value,
			double time)
		{
			// This is a complete hack to create something works ok.
			double deltaTime = deltaTimer.delta(time);
			TaylorExpansion expansion = expand(value, deltaTime);
			return expansion;
		}

		public TaylorExpansion ExpandAbsolute(double value, AbsTime absTime)
		{
			return expandAbsolute(value, absTime.ToDouble());
		}

		private DoubleDelta deltaTimer = new DoubleDelta();
		
		public class TaylorExpansion {
			public double value;
			public double diff; // Diff at relativetime
			public double diffDiff; // Second derivative at relativetime
			public double relativeTime; // This time is relative to the current
			// No guarantees that the difference is calculated in relation
			// to this time though ...
		};
	}


}
