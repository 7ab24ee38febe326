/*
 * Accumulates integrals of signal1 times several averages of signal2, taken from a companion
 * ApproximateLaplaceIntegrator, and estimates that integral for any time constant by interpolating
 * between them. The companion must receive each sample first: Input checks that the companion's
 * last time and value match, then adds dt times signal1 times each average. Slot 0 uses the full
 * average, slots 1 to NumTimeConstants use the exponential averages in order, and the last slot
 * uses signal2 itself. Integrals can decay through FadeTimeConstant, and OnInput listeners are
 * told after each sample.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Approximates an integral type 1.
	/// </summary>
	public class ApproxIntExpIntegrator {
		public readonly ApproximateLaplaceIntegrator Integrator;

		private double maxTimeConstant;
		private double interval;
		private double ooInterval;
		private double logInterval;
		private double? m_fadeTimeConstant;
		double[] integrals;
		private double lastSignal1;
		private AbsTime timeLastInput;
		private double[] prevExpAvgs;
		public AbsTimedTwinDataHandler OnInput;
		private bool spline = true;


		public ApproxIntExpIntegrator(ApproximateLaplaceIntegrator integrator) {
			this.Integrator = integrator;
			this.maxTimeConstant = integrator.MaxTimeConstant;
			this.interval = integrator.Interval;
			this.ooInterval = 1f / interval;
			this.logInterval = Math.Log(interval);
			integrals = new double[integrator.NumTimeConstants + 2];
			prevExpAvgs = new double[integrals.Length];
		}

		internal AbsTime TimeLastInput { get { return timeLastInput; } }

		public bool Spline {
			get { return spline; }
			set { spline = value; }
		}

		private DoubleDelta deltaTimer = new DoubleDelta();

		public double? FadeTimeConstant {
			get { return m_fadeTimeConstant; }
			set { m_fadeTimeConstant = value; }
		}

		/// <summary>
		/// Does nothing when no fade time constant is set. It runs before the new contribution is
		/// added; for example, dt equal to the fade time constant scales every slot by about 0.368.
		/// </summary>
		protected void FadeIntegrals(double dt) {
			if(!m_fadeTimeConstant.HasValue)
				return;
			double scale = Math.Exp(-dt / m_fadeTimeConstant.Value);
			for(int i = 0, len = integrals.Length; i < len; i++) {
				integrals[i] *= scale;
			}
		}

		public void Input(AbsTime time, double signal1, double signal2) {
			AbsTime absTime = Integrator.TimeLastInput;
			if((time != absTime)) {
				throw new System.InvalidOperationException("LaplaceIntegrator must be given data prior to ApproxIntExpIntegrator");
			}

			if(signal2 != Integrator.LastInput)
				throw new InvalidOperationException("LaplaceIntegrator must be given data prior to ApproxIntExpIntegrator");

			timeLastInput = time;
			lastSignal1 = signal1;

			// dt comes from deltaTimer, which Wipe also advances, so Input and Wipe share one
			// reference time.
			double dt = deltaTimer.delta(time.ToDouble());
			FadeIntegrals(dt);

			integrals[0] += dt * signal1 * Integrator.GetFullAverage();
			int nt = Integrator.NumTimeConstants;
			for(int i = 0; i < nt; i++) {
				double expAvg = Integrator.GetExpAverage(i);
				prevExpAvgs[i + 1] = expAvg;
				integrals[i + 1] += dt * signal1 * expAvg;
			}

			integrals[nt + 1] += dt * signal1 * signal2;


			// The delegate is copied to a local first, so an unsubscribe between the check and the
			// call can't leave it null.
			AbsTimedTwinDataHandler myOnInput = OnInput;
			if(myOnInput != null)
				myOnInput(time, signal1, signal2);
		}

		/// <summary>
		/// Zeroes every slot and advances deltaTimer to time, so the next Input doesn't integrate
		/// over the gap. It also snapshots the current exponential averages.
		/// </summary>
		public void Wipe(AbsTime time, double dt) {
			timeLastInput = time;
			lastSignal1 = 0;

			deltaTimer.delta(time.ToDouble());

			for(int i = 0; i < integrals.Length; i++)
				integrals[i] = 0;

			for(int i = 0, nt = Integrator.NumTimeConstants; i < nt; i++) {
				prevExpAvgs[i + 1] = Integrator.GetExpAverage(i);
			}
		}

		/// <summary>
		/// Maps tau to a fractional slot as log(max/tau)/log(interval) plus 1; for example, max
		/// 100, interval 2 and tau 25 give 2 + 1 = 3. Above max it returns 1 - max/tau, which lies
		/// between 0 and 1 (tau 200 gives 0.5) and blends slot 0 with slot 1. Past the last grid
		/// point it adds 1 - tau/minTau to NumTimeConstants + 1.
		/// </summary>
		private double CalculateIndex(double tau) {
			double max = Integrator.MaxTimeConstant;
			double logInterval = Math.Log(Integrator.Interval);
			double index = Math.Log(max / tau) / logInterval;
			if(index < 0) {
				double ratio = max / tau;
				return 1 - ratio;
			} else if(index > Integrator.NumTimeConstants) {
				double minTau = max * Math.Exp(-(Integrator.NumTimeConstants - 1) * logInterval);
				double ratio = tau / minTau;
				double x = 1 - ratio;
				return 1 + Integrator.NumTimeConstants + x;
			} else {
				return index + 1;
			}
		}

		internal double CalculateApproximateExpAvgIntegral(double timeConstant) {
			if(timeConstant < 0)
				throw new ArgumentException("Time constant must be greater than or equal to zero");
			double dIndex = CalculateIndex(timeConstant);
			int max = integrals.Length;
			// Floor gives the lower slot, clamped to the last slot, and x2 is the weight of the
			// upper neighbour. For example, dIndex 2.25 blends slots 2 and 3 with weights 0.75 and
			// 0.25.
			int index = Math.Min((int)Math.Floor(dIndex), max - 1);
			double x2 = dIndex - index;
			int index2 = Math.Min(index + 1, max - 1);
			double x1 = 1.0 - x2;

			// Between slot 0 and slot 1, both weights are rescaled by 1/timeConstant, and the
			// upper weight is also multiplied by maxTimeConstant.
			if(index == 0) {
				double oot = 1 / timeConstant;
				x2 *= (maxTimeConstant * oot);
				x1 *= (oot);
			}

			double splined;
			// The cubic spline is used only where slots index-1 through index+2 all exist.
			// Otherwise the linear blend below is used.
			if(spline && index > 1 && index + 3 < integrals.Length) {
				splined = SplineUtil.Spline(x2, integrals[index - 1],
					integrals[index + 0], integrals[index + 1], integrals[index + 2]);

				return splined;
			}

			double xAndUint = integrals[index] * x1 + integrals[index2] * x2;
			return xAndUint;
		}

		public double CalculateApproximateIntegral(double timeConstant) {
			double expAvgIntegral = CalculateApproximateExpAvgIntegral(timeConstant);
			return expAvgIntegral * timeConstant;
		}

		/// <summary>
		/// Both instances must have the same slot count, because the arrays are copied using the
		/// source length.
		/// </summary>
		public static void CopyState(ApproxIntExpIntegrator src, ApproxIntExpIntegrator dst) {
			dst.deltaTimer.Set(src.deltaTimer);
			Array.Copy(src.integrals, dst.integrals, src.integrals.Length);
			dst.lastSignal1 = src.lastSignal1;
			dst.timeLastInput = src.timeLastInput;
			Array.Copy(src.prevExpAvgs, dst.prevExpAvgs, src.prevExpAvgs.Length);
		}
	}
}
