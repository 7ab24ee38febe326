namespace GaltaVan.LabAssistant.UI.Plots
{
	using System;
    using GaltaVan.Util.StdMath.Function;

	using GaltaVan.LabAssistant.Analysis;

	public class TwinExponentialFunction : SimpleFunction, IIntegratableFunction
	{
		readonly internal double m_C;
		readonly internal double m_k;
		readonly internal double m_x0;

		readonly internal double m_A1;
		readonly internal double m_k1;
		readonly internal double m_A2;
		readonly internal double m_k2;

		readonly internal TwinExponentialType m_type;

		/// <summary>
		/// The absolute location of the peak value, or null if there is no unique peak.
		/// </summary>
		internal double? m_xPeak;

		public TwinExponentialFunction(
				double C, double k, double x0, 
				double A1, double k1, double A2, double k2,
				TwinExponentialType type,
				double xMin, double xMax)
		{
			m_C = C;
			m_k = k;
			m_x0 = x0;

			m_A1 = A1;
			m_k1 = k1;
			m_A2 = A2;
			m_k2 = k2;

			m_type = type;

			CalculatePeakLocation();

			IntervalImpl interval = new IntervalImpl(this, xMin, xMax);
            SetSingleInterval(interval);
		}

		private void CalculatePeakLocation()
		{
			// A peak is only searched for when both exponentials decay.
			if (m_k1 >= 0 || m_k2 >= 0)
				return;

			// Use Newton's method to find, in terms of the relative x, x1,
			// where the slope of the exponential part is zero:
			// f(x1)  = A1*k1 * e^(x1*k1) + A2*k2 * e^(x1*k2)
			// f'(x1) = A1*k1^2 * e^(x1*k1) + A2*k2^2 * e^(x1*k2)
			// and update x1 with x1 -= f(x1)/f'(x1).

			double limitA = -1/m_k1;
			double limitB = -1/m_k2;
			// Starts at the smaller decay length, min(-1/k1, -1/k2), which is positive because
			// both rates are negative.
			double x1 = Math.Min(limitA, limitB);

			double cfA = m_A1*m_k1;
			double cfB = m_A2*m_k2;
			double cfA_d = cfA*m_k1;
			double cfB_d = cfB*m_k2;

			// A fixed number of iterations is used.
			for (int i = 0; i < 5; i++)
			{
				double eA = Math.Exp(m_k1 * x1);
				double eB = Math.Exp(m_k2 * x1);

				double fVal = cfA * eA + cfB * eB;
				// fDerivVal can be zero, for example when the terms cancel, which makes the update
				// infinite or NaN. A NaN x1 fails both checks below and so is stored as the peak.
				double fDerivVal = cfA_d * eA + cfB_d * eB;

				double update = -fVal / fDerivVal;
				x1 += update;
			}

			// A result outside (0, 4 × start] is treated as having no peak. For k1=-1 and k2=-2,
			// only 0 < x1 ≤ 2 is accepted.
			if (x1 <= 0 || x1 > 4 * Math.Min(limitA, limitB))
				return;

			m_xPeak = m_x0+x1;
		}

		#region IIntegratableFunction Members

		public double integrate(double from, double to, bool ignoreGaps)
		{
			double from_rel = from - m_x0;
			double to_rel = to - m_x0;
			// The exact integral of C + k·(x−x0) from `from` to `to`.
			double linearPart = m_C * (to - from) + m_k * 0.5 * (to_rel * to_rel - from_rel * from_rel);

			// "Clamp" the border values to 0 for the exponential that are not affected by the trigger value(pulse)
			// The eternal (HasTrigger) form has no trigger and is not clamped, as in evaluate.
			double clamp = m_type != TwinExponentialType.HasTrigger ? 0 : double.NegativeInfinity;
			double relNoTriggerFrom = Math.Max(from - m_x0, clamp);
			double relNoTriggerTo = Math.Max(to - m_x0, clamp);
			// The antiderivative of A·e^(kx) is (A/k)·e^(kx). A rate of zero gives an infinite
			// coefficient.
			double scA = m_A1 / m_k1;
			double scB = m_A2 / m_k2;
			double exponentialPartFrom = scA * Math.Exp(m_k1 * relNoTriggerFrom) + scB * Math.Exp(m_k2 * relNoTriggerFrom);
			double exponentialPartTo = scA * Math.Exp(m_k1 * relNoTriggerTo) + scB * Math.Exp(m_k2 * relNoTriggerTo);

			double exponentialPartDiff = exponentialPartTo - exponentialPartFrom;
			
			double result = linearPart + exponentialPartDiff;
			return result;
		}

		#endregion

		internal class IntervalImpl : Interval
		{	
			readonly TwinExponentialFunction m_owner;

			readonly bool m_pulse;

			internal IntervalImpl(TwinExponentialFunction owner, double xMin, double xMax)
				: base(xMin, true, xMax, true)
			{
				m_owner = owner;
				// A curve that is not HasTrigger is treated as a pulse: its exponentials are zero
				// before x0.
				m_pulse = m_owner.m_type != TwinExponentialType.HasTrigger;
			}

			public override double evaluate(double x)
			{
				double rel = x - m_owner.m_x0;
				double ret = m_owner.m_C + m_owner.m_k * rel;

				if (rel >= 0 || !m_pulse)
					ret += m_owner.m_A1 * Math.Exp(m_owner.m_k1 * rel) +
						   m_owner.m_A2 * Math.Exp(m_owner.m_k2 * rel);

				return ret;
			}

			public override void getMinMaxOver(double x1, double x2, GaltaVan.Util.Bounds minMax)
			{
				// The base class samples the curve, so a narrow peak between samples is added
				// explicitly to keep it inside the plot's scaling.
				base.getMinMaxOver (x1, x2, minMax);

				if (m_owner.m_xPeak != null )
				{
					double xPeak = (double)m_owner.m_xPeak;
					if (x1 <= xPeak && x2 >= xPeak)
					{
						double yPeak = evaluate(xPeak);
						minMax.include(yPeak);
					}
				}
			}
		}
	}
}
