/*
 * Accumulates values and returns their mean, resetting the sum and count on each read.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	internal class AvgFilter
	{
		private double sum = 0;
		private int count = 0;

		internal void Input(double val)
		{
			sum += val;
			++count;
		}

		internal double Average
		{
			get
			{
				// With no input since the last read, 0/0 yields NaN.
				double result = sum / count;
				sum = 0;
				count = 0;
				return result;
			}
		}
	}
}
