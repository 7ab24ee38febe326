using System;
using System.Collections.Generic;

namespace GaltaVan.UI.Plots
{
	/// <summary>
	/// Tick choice of a linear scale: a step of 1, 2 or 5 times a power of ten that gives about
	/// the wanted number of ticks, the ticks on whole multiples of it, and the range widened to
	/// whole steps for autoscaling.
	/// </summary>
	internal static class TickSteps
	{
		/// <summary>The nice step (1, 2, 5 x 10^n) nearest to length / wanted.</summary>
		internal static double NiceStep(double length, int wanted)
		{
			length = Math.Abs(length);
			if (wanted < 1)
				wanted = 1;
			if (!(length > 0) || double.IsInfinity(length))
				return 1.0;
			double raw = length / wanted;
			double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
			double normal = raw / magnitude;
			double nice = normal < 1.5 ? 1 : normal < 3 ? 2 : normal < 7 ? 5 : 10;
			return nice * magnitude;
		}

		/// <summary>How many minor intervals a major step holds: 4 for a step of 2, else 5.</summary>
		internal static int MinorDivisions(double step)
		{
			double normal = step / Math.Pow(10, Math.Floor(Math.Log10(step) + 1e-9));
			return Math.Abs(normal - 2) < 1e-6 ? 4 : 5;
		}

		/// <summary>The multiples of step within [min, max] (ends included, with a little slack).</summary>
		internal static double[] Multiples(double min, double max, double step)
		{
			List<double> ticks = new List<double>();
			if (!(step > 0) || double.IsNaN(min) || double.IsNaN(max))
				return ticks.ToArray();
			double slack = step * 1e-9;
			double first = Math.Ceiling((min - slack) / step);
			double last = Math.Floor((max + slack) / step);
			if (last - first > 10000)
				return ticks.ToArray();
			// Counted, as i++ does not move a multiple index beyond 2^53 (a time axis of a narrow
			// range: the loop never ended).
			for (int k = 0; k <= (int)(last - first); k++)
			{
				double v = (first + k) * step;
				ticks.Add(Math.Abs(v) < slack ? 0.0 : v);
			}
			return ticks.ToArray();
		}

		/// <summary>
		/// The range that autoscaling gives for data from min to max: widened to whole tick
		/// steps. Data of one value gets a range of one step around it.
		/// </summary>
		internal static void NiceRange(double min, double max, int wanted, out double from, out double to)
		{
			if (min > max)
			{
				double t = min; min = max; max = t;
			}
			if (min == max)
			{
				double half = min == 0 ? 1.0 : Math.Abs(min) * 0.1;
				min -= half;
				max += half;
			}
			double step = NiceStep(max - min, wanted);
			from = Math.Floor(min / step + 1e-9) * step;
			to = Math.Ceiling(max / step - 1e-9) * step;
		}
	}
}
