using System;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor
{
    /// <summary>
    /// <p>Estimates the factor that best scales a weighted combination of two
    /// source signals to a destination signal. The time derivatives of the
    /// signals are accumulated by <code>Input</code>, and <code>Solve</code>
    /// returns the least-squares factor for the combination
    /// <code>Src1 + weightSrc2*Src2</code>.</p>
    /// <p>When <code>DiffCeiling</code> is set, large derivatives of the
    /// destination signal are damped by the factor
    /// <code>1/sqrt(1+(d(<i>dst</i>)/dt/<i>diffCeiling</i>)^2)</code>.</p>
    /// <p><code>Break</code> marks a gap in the input so that no derivative
    /// is taken across it.</p>
    /// </summary>
    class ComboTensionOptimizer
    {
        #region Properties

		public double? DiffCeiling
		{
			get {
				return m_diffCeiling;
			}
			set {
				if (value != null && ((double)value) <= 0) {
					throw new ArgumentException("DiffCeiling must be positive");
				}
				m_diffCeiling = value;
			}
		}
		#endregion

		#region Break

		/// <summary>
		/// After this call the next Input only stores its sample, so no derivative spans the gap.
		/// </summary>
		public void Break()
		{
			hasLastPoint = false;
			deltaTimer.reset();
		}
		#endregion

		#region Input

		/// <summary>
		/// Gives a set of signals to the detector
		/// </summary>
		/// <param name="time">Time of the samples</param>
		/// <param name="ySrc1">First source signal</param>
		/// <param name="ySrc2">Second source signal</param>
		/// <param name="yDst">Destination signal</param>
		public void Input(AbsTime time, double ySrc1, double ySrc2, double yDst)
		{
			double delta = deltaTimer.delta(time.ToDouble());

			// The first sample, and any sample with a non-positive time step, contributes nothing
			// except becoming the new last point.
			if (hasLastPoint && delta > 0) {
				double deriveSrc1 = (ySrc1 - ySrc1Last) / delta;
				double deriveSrc2 = (ySrc2 - ySrc2Last) / delta;
				double deriveDst = (yDst - yDstLast) / delta;

				double deriveDstModified;

				if (m_diffCeiling != null) {
					double quot = (deriveDst / (double)m_diffCeiling);
					// Soft limit: for example, with a ceiling of 1 a derivative of 1 becomes about
					// 0.71, and large values approach ±ceiling.
					deriveDstModified = deriveDst / Math.Sqrt(1 + quot * quot);
				} else {
					deriveDstModified = deriveDst;
				}

				// Each product is weighted by delta, so the sums approximate time integrals that
				// are independent of the sampling rate.
				sumSrc1Src1 += delta * deriveSrc1 * deriveSrc1;
				sumSrc1Rgt += delta * deriveSrc1 * deriveDstModified;
				sumSrc1Src2 += delta * deriveSrc1 * deriveSrc2;

				sumSrc2Src2 += delta * deriveSrc2 * deriveSrc2;
				sumSrc2Rgt += delta * deriveSrc2 * deriveDstModified;
			}
			ySrc1Last = ySrc1;
			ySrc2Last = ySrc2;
			yDstLast = yDst;
			hasLastPoint = true;
		}
		#endregion

		#region Solve

		/// <summary>
		/// Least-squares factor k minimizing ∫(dst' − k(src1' + w·src2'))². It returns null when
		/// the combined source derivative carried no energy, such as with no input.
		/// </summary>
		public double? Solve(double weightSrc2)
		{
			double bottom = sumSrc1Src1 + 2 * weightSrc2 * sumSrc1Src2 + weightSrc2 * weightSrc2 * sumSrc2Src2;
			double top = sumSrc1Rgt + weightSrc2 * sumSrc2Rgt;

			if (bottom == 0) {
				return null;
			}
			double solution = top / bottom;
			return solution;
		}
		#endregion

        #region Private fields

        private double sumSrc1Src1;
		private double sumSrc1Rgt;
		private double sumSrc1Src2;
		
		private double sumSrc2Src2;
		private double sumSrc2Rgt;

        private DoubleDelta deltaTimer = new DoubleDelta();

		private double ySrc1Last;
		private double ySrc2Last;
		private double yDstLast;
		private bool hasLastPoint = false;

		private double? m_diffCeiling = null;
		#endregion
    }
}
