using System;

using GaltaVan.Util.StdMath.Function;

 
namespace GaltaVan.LabAssistant.UI.Plots
{
	/// <summary>
	/// A function with an exponential interval.
	/// </summary>
	public class ExponentialFunction: SimpleFunction, IIntegratableFunction
	{
		readonly double m_x0;
		readonly double m_a;
		readonly double m_k;
		readonly double m_c;

		/// <summary>
		/// Creates a new instance of ExponentialFunction.
		/// </summary>
		/// <param name="x0"></param>
		/// <param name="a"></param>
		/// <param name="k"></param>
		/// <param name="c"></param>
		/// <param name="xMin"></param>
		/// <param name="xMax"></param>
		public ExponentialFunction(double x0, double a, double k, double c, 
			double xMin, double xMax): base(
			new SimpleFunction.Interval[1] { new ExponentialInterval (x0,a,k,c,xMin,xMax) })
		{
			m_x0 = x0;
			m_a = a;
			m_k = k;
			m_c = c;
		}

		/// <summary>
		/// Integrates the function between the specified limits.
		/// </summary>
		public virtual double integrate(double from, double to, bool ignoreGaps)
		{
			// Evaluate ainomalie integral and result
			double f = m_a / m_k * System.Math.Exp(m_k * (from - m_x0) );
			double t = m_a / m_k * System.Math.Exp(m_k * (to - m_x0) );
			double r = m_c * (to-from) +  t - f;
			return r;
		}

		internal class ExponentialInterval : Interval
		{
			public double x0;
			public double a;
			public double k;
			public double c;

			internal ExponentialInterval(double x0, double a, double k, double c, 
				double xMin, double xMax) : base(xMin, true, xMax, true)
			{
				this.x0 = x0;
				this.a = a;
				this.k = k;
				this.c = c;
			}

			public override double evaluate(double x) {
				return a*System.Math.Exp(k*(x - x0)) + c;
			}

		}
	}
}
