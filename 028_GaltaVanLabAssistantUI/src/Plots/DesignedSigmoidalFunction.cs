/*
 * Evaluates and integrates a curve that follows a left baseline up to SigmoidMidPoint minus
 * SigmoidRadius and a right baseline from the midpoint plus the radius. In between, it blends the
 * two lines with weights taken from a precomputed smooth bump integral table. The table is built
 * once and shared through a weak reference, and each instance's interval holds it strongly while
 * alive. Integration uses exact line averages on the straight parts and a 100-step trapezoid sum
 * across the transition.
 */
namespace GaltaVan.LabAssistant.UI.Plots {
	using System;
	using GaltaVan.Util;
	using GaltaVan.Util.StdMath.Function;
	using GaltaVan.LabAssistant.Analysis;

	public partial class DesignedSigmoidalFunction : SimpleFunction, IIntegratableFunction {
		private const int DefaultNumSamples = 1024;
		private const int DefaultNumSubSamples = 10;

		static private readonly object s_syncRoot = new Object();
		static WeakReference s_refSmoothBumpIntegral;
		private SigmoidDesign m_sigmoidDesign;

		private	partial class DesignInterval : SimpleFunction.Interval {
			private readonly DesignedSigmoidalFunction Owner;	
			private double[] m_smoothBumpIntegral;		

			public DesignInterval(DesignedSigmoidalFunction owner) {
				Owner = owner;
				// Holding a strong reference here keeps the shared table from being collected
				// while this function exists.
				m_smoothBumpIntegral = GetSmoothBumpIntegral();
			}

			public override double evaluate(double x) {
				return DesignedSigmoidalFunction.Evaluate(x, Owner.m_sigmoidDesign, 
														  m_smoothBumpIntegral	);
			}
		}
	
		public DesignedSigmoidalFunction(SigmoidDesign sigmoidDesign) {
			m_sigmoidDesign = sigmoidDesign;

			DesignInterval interval = new DesignInterval(this);
			SetSingleInterval(interval);
		}


		/// <summary>
		/// Runs under the lock so that concurrent callers reuse one table instead of each building
		/// its own; a new table is built whenever the previous one has been collected.
		/// </summary>
		static double[] GetSmoothBumpIntegral() {
			// Look for the smooth bump integral in the weak cache;
			lock(s_syncRoot) {
				// First, see if it's around as a weak ref;
				if (s_refSmoothBumpIntegral!=null) {
					// Try to get it;
					double[] integral = (double[]) s_refSmoothBumpIntegral.Target;

					// Was it around?;
					if (integral!=null) {
						// Succeeded!  Yipee!;
						return integral;
					}
				}

				// Make a new one...;
				double[] refIntegral = Util.Filter.SmoothBumpUtil.PreCalculateIntegral(DefaultNumSamples,
																					   DefaultNumSubSamples);         												
				// ...and cache it;
				s_refSmoothBumpIntegral = new WeakReference(refIntegral);

				return refIntegral;
			}
		}

		static double Evaluate(double x, SigmoidDesign sigmoidDesign, double[] smoothBumpIntegral) {
			double rel = x - sigmoidDesign.SigmoidMidPoint;

			double radius = sigmoidDesign.SigmoidRadius;

			if (rel<=-radius) { // left of the left base line;
				Line line = sigmoidDesign.LeftBaseline;

				return line.Y0 + line.DYDX*(x - line.X0);
			}
			else if (rel>=radius) { // right of the right base line;
				Line line = sigmoidDesign.RightBaseline;

				return line.Y0 + line.DYDX*(x - line.X0);
			}
			else { 
				Line leftLine = sigmoidDesign.LeftBaseline;
				double leftValue = leftLine.Y0 + leftLine.DYDX*(x - leftLine.X0);

				Line rightLine = sigmoidDesign.RightBaseline;
				double rightValue = rightLine.Y0 + rightLine.DYDX*(x - rightLine.X0);

				// t goes from [-1, 1], (reference point is at left edge of bump);
				double t = rel / radius;
				
				// Example: midpoint 10, radius 2 and x = 11 give rel 1 and t 0.5; the result is (1
				// - w) times the left line plus w times the right line at x, where w is the table
				// value at 0.5.
				double integralValue = Util.Filter.SmoothBumpUtil.EvalIntegral(t, smoothBumpIntegral);
				double integralValueInverted = 1.0 - integralValue;

				return integralValueInverted*leftValue + integralValue*rightValue;
			}
		}

		#region IIntegratableFunction Members

		public double integrate(double from, double to, bool ignoreGaps) {
			return IntegrateSigmoid(m_sigmoidDesign, new Range(from, to));
		}

		#endregion

		/// <summary>
		/// A line's integral equals the mean of its end values times the width; e.g. values 2 and 4
		/// over width 3 give 9.
		/// </summary>
		static double IntegrateLine(Line line, Range range) {
			double v0 = line.Evaluate(range.Min);
			double v1 = line.Evaluate(range.Max);

			double avg = (v0+v1)*0.5;
			double n = avg*range.Length;

			return n;	
		}

		static double IntegrateTransition(SigmoidDesign sigmoidDesign, Range range) {
			int n = 100;

			double delta = range.Length / n;     

			double p0 = range.Min;

			double f0 = 0.0;

			double[] smoothBumpIntegral = GetSmoothBumpIntegral();

			double value = 0.0;

			// Starts at i = 0, where p1 equals p0, so the first step has zero width and only sets
			// f0; the 100 steps after it each span a hundredth of the range.
			for (int i = 0; i<=n; i++) {		
				double p1 = range.Min + delta*i;						
				double f1 = Evaluate(p1, sigmoidDesign, smoothBumpIntegral);

				value += (p1 - p0)*(f1 + f0)*0.5;
					
				p0 = p1;
				f0 = f1;
			}		

			return value;
		}

		public static double IntegrateSigmoid(SigmoidDesign sigmoidDesign, Range range) {
			double value = 0.0;

			double p0 = range.Min;
			double p1 = range.Max;

			// Splits the range at the transition edges; e.g. midpoint 10, radius 2 and range 5 to
			// 15 add the left line on 5..8, the transition on 8..12 and the right line on 12..15.
			// A range lying wholly beyond one edge returns only that line's integral.
			double t0 = sigmoidDesign.SigmoidMidPoint - sigmoidDesign.SigmoidRadius;

			if (p0<t0) {
				if (p1<=t0) {
					return IntegrateLine(sigmoidDesign.LeftBaseline, range);
				}
				else {
					value += IntegrateLine(sigmoidDesign.LeftBaseline, new Range(p0, t0));
					p0 = t0;
				}
			}
	
			double t1 = sigmoidDesign.SigmoidMidPoint + sigmoidDesign.SigmoidRadius;

			if (p1>t1) {
				if (p0>=t1) {
					return value + IntegrateLine(sigmoidDesign.RightBaseline, new Range(p0, p1));
				}
				else {
					value += IntegrateLine(sigmoidDesign.RightBaseline, new Range(t1, p1));
					p1 = t1;
				}
			}

			value += IntegrateTransition(sigmoidDesign, new Range(p0, p1));
			
			return value;
		}
	}
}
