/*
 * Event data naming an axis and the range it now has; both fields are fixed once constructed.
 */
using System;

using GaltaVan.Util;

namespace GaltaVan.UI.Plots
{
	/// <summary>The range of an axis changed.</summary>
	public class RangeChangeEventArgs : EventArgs
	{
		public readonly ScalarAxis axis;
		public readonly Range range;

		public RangeChangeEventArgs(ScalarAxis axis, Range range)
		{
			this.axis = axis;
			this.range = range;
		}
	}
}
