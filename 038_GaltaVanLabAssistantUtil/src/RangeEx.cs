using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util
{
	/// <summary>
	/// Structure that holds a range with valid values. Each part can be set with a special
	/// value to represent that the range is open in that direction.
	/// </summary>
	[Serializable]
	public struct RangeEx
	{
		public readonly DoubleEx Lower;
		public readonly DoubleEx Upper;

		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="lower">Lower value for the range. Set to an invalid value to make the range open</param>
		/// <param name="upper">Upper value for the range. Set to an invalid value to make the range open</param>
		public RangeEx(DoubleEx lower, DoubleEx upper)
		{
			Lower = lower;
			Upper = upper;
		}
		
		/// <summary>
		/// Clamps/constrains the value to this range.
		/// </summary>
		/// <param name="val">Value to constrain to the range.</param>
		/// <returns>The lower value, the uppper value or the a value in between that equals without any contraints.</returns>
		public double Clamp(double val)
		{
			// An invalid bound leaves that side open; with only Upper valid at 5, Clamp(9) is 5
			// and Clamp(-100) stays -100.
			if(this.Lower.Valid && val < this.Lower.Value)
				val = this.Lower.Value;

			// Upper is applied last, so if Lower exceeds Upper the result is Upper.
			if(this.Upper.Valid && val > this.Upper.Value)
				val = this.Upper.Value;

			return val;
		}

	}
}
