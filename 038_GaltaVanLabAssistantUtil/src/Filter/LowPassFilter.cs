/*
 * Supplies ConvolutionFilter with the low-pass kernel norm*sin(n*omega)/n, using norm*omega at n =
 * 0, where omega is 2*pi/periodCutoff.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Summary description for LowPassFilter.
	/// </summary>
	public class LowPassFilter:ConvolutionFilter
	{
		private double periodCutoff, omegaCutoff;
		private double norm;

		public LowPassFilter(double periodCutoff)
		{
			this.periodCutoff = periodCutoff;
			omegaCutoff = 2*Math.PI/periodCutoff;
			Function = new ConvolutionIndexFunction(EvalConvolution);
			// norm is the reciprocal of the kernel's sum, estimated by sampling every intStep
			// indices over 10000 steps; for example, period 250 gives intStep 3.
			int intStep = (int) Math.Ceiling(periodCutoff/100.0);


			// Here, we need to evaluate the norm
			int numSteps = 10000;
			double normSum = omegaCutoff;
			double numSum = 0;
			for (int i = 1; i < numSteps; i++)
			{
				double xVal = i*intStep;
				numSum += Math.Sin(xVal*omegaCutoff)/xVal;
			}
			normSum += 2*numSum*intStep;
			norm = 1/normSum;
		}

		private double EvalConvolution(int index)
		{
			if (index == 0)
			{
				return norm*omegaCutoff;
			}
			else
			{
				return norm*Math.Sin(index*omegaCutoff)/index;
			}
		}
	}
}
