using System;
using System.Collections.Generic;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacity
{
	/// <summary>
	/// Chooses the range of an axis that shows the bulk of a set of values.
	/// </summary>
	internal static class Ranger
	{
		/// <summary>
		/// The range of the values without the outliers: the outlierFraction of the values at
		/// either end (of the sorted finite values) is left out, and the range of the rest is
		/// widened by marginFraction of its length on either side. For example, the values 1 to
		/// 100 with 0.05 and 0.20 give 6 to 95 widened by 17.8 each side. Undefined when no value
		/// is finite.
		/// </summary>
		public static Range GetHistogramRange(double[] values, double outlierFraction, double marginFraction)
		{
			List<double> finite = new List<double>();
			foreach (double value in values)
			{
				if (!double.IsNaN(value) && !double.IsInfinity(value))
					finite.Add(value);
			}
			if (finite.Count == 0)
				return Range.Undefined;
			finite.Sort();

			int cut = (int)(finite.Count * outlierFraction);
			double min = finite[cut];
			double max = finite[finite.Count - 1 - cut];
			double margin = (max - min) * marginFraction;
			return new Range(min - margin, max + margin);
		}
	}
}
