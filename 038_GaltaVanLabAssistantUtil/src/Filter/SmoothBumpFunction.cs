/*
 * Symmetric function that resembles an even pdf.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Gives a smooth even bump like pdf.
	/// </summary>
	public class SmoothBumpFunction : ISymmetricFunction
	{
		public double Evaluate(double x)
		{
			if(x<=-1 || x>=1)
				return 0;
			// Exp of a large negative number underflows to 0 near the edges; the NaN check guards
			// against an evaluation that yields no number.
			double tmp=Math.Exp(-1.0/(1.0-x*x));
			if(double.IsNaN(tmp))
				return 0;
			return tmp;
		}
	}
}
