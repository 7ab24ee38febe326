/*
 * Combines two approximate Laplace integrators, one per axis, into a grid of integrals indexed by
 * a pair of slots, and evaluates that grid at any pair of reciprocal time constants. Each
 * reciprocal is turned into a fractional slot index, and the grid is interpolated between slots:
 * with a bicubic spline away from the edges, bilinearly otherwise. Each axis is wrapped in an
 * IntegratorHandler that subscribes to its integrator's OnInput. On each input the owner polls
 * both integrators' last-input times and steps once both have moved past the last added time,
 * unless both keep full histories. Evaluate pairs the interpolated average with an exponent built
 * from the shared m_sumDeltaTimes, while CalculateApproxConvolution folds that exponent back in.
 * Clear, Wipe and CopyState reset or copy this grid state together with each handler's own
 * buffers.
 */
using System;
using System.Runtime.InteropServices;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// Supports an evaluation over a continuous space of reciprocal time-constant combinations.
	/// </summary>
	public partial class TwinApproxLaplaceIntegrator2 : ITwinTauEvaluator2 {
		/// <summary>
		/// Alpha-axis integrator; its handler's slot count fixes the first dimension of
		/// m_integrals.
		/// </summary>
		private ApproximateLaplaceIntegrator2 m_integrator1;
		private ApproximateLaplaceIntegrator2 m_integrator2;
		/// <summary>
		/// Null disables fading, so FadeIntegrals returns without touching m_sumDeltaTimes.
		/// </summary>
		private double? m_fadeTimeConstant = null;

		private IntegratorHandler m_integHandler1;
		private IntegratorHandler m_integHandler2;

		/// <summary>
		/// True only when both integrators are recalling integrators. It decides whether
		/// m_integralProgress is allocated, and it turns PollForInput into a no-op.
		/// </summary>
		private bool hasFullHistory = false;
		/// <summary>
		/// One value per slot pair, indexed [slot of integrator1, slot of integrator2]. It is sized
		/// once in the constructor and never resized.
		/// </summary>
		private double[,] m_integrals;
		/// <summary>
		/// Elapsed time shared by both axes in CalculateExpAvgExponent. Clear and Wipe reset it to
		/// zero, and FadeIntegrals scales it down.
		/// </summary>
		private double m_sumDeltaTimes = 0.0;
		/// <summary>
		/// Per-cell position in the source history. It stays null unless hasFullHistory.
		/// </summary>
		private int[,] m_integralProgress;
		/// <summary>
		/// Null until the first step and again after Clear. While null, the first poll that sees
		/// both last-input times steps unconditionally.
		/// </summary>
		private double? m_timeLastAdd;
		private DoubleDelta m_deltaTimer = new DoubleDelta();
		/// <summary>
		/// Selects the 4x4 spline path in CalculateExpAverage whenever the indices leave room for
		/// it.
		/// </summary>
		private bool spline = true;
		/// <summary>
		/// Reusable scratch vectors for GetAndInitTimeFirstNeededVec. They start empty, so the
		/// first call allocates.
		/// </summary>
		private int[] timeIndexFirstNeeded1 = new int[0];
		private int[] timeIndexFirstNeeded2 = new int[0];

		public TwinApproxLaplaceIntegrator2(ApproximateLaplaceIntegrator2 integrator1, ApproximateLaplaceIntegrator2 integrator2) {
			m_integrator1 = integrator1;
			m_integrator2 = integrator2;
			// Both handlers subscribe, so an input on either integrator triggers PollForInput.
			bool subscribe = true;
			m_integHandler1 = new IntegratorHandler(this, integrator1, subscribe);
			m_integHandler2 = new IntegratorHandler(this, integrator2, subscribe);
			hasFullHistory = m_integHandler1.HasFullHistory && m_integHandler2.HasFullHistory;
			m_integrals = new double[m_integHandler1.NumSlots, m_integHandler2.NumSlots];

			if (hasFullHistory) {
				// Every cell starts at -1. Wipe later sets each cell to the history count minus
				// one, so -1 matches an empty history.
				m_integralProgress = new int[m_integHandler1.NumSlots, m_integHandler2.NumSlots];
				for (int i = 0; i < m_integralProgress.GetLength(0); i++) {
					for (int j = 0; j < m_integralProgress.GetLength(1); j++) {
						m_integralProgress[i, j] = -1;
					}
				}
			}
		}

		/// <summary>
		/// The compound LaplaceIntegrator representing the alpha axis
		/// </summary>
		/// <remarks>
		/// Note that only the time constant is shared (TimeLastInput is not)
		/// </remarks>
		public ApproximateLaplaceIntegrator2 Integrator1 {
			get { return m_integrator1; }
		}

		/// <summary>
		/// The compond LaplaceIntegrator representing the beta axis
		/// </summary>
		/// <remarks>
		/// Note that only the time constant is shared (TimeLastInput is not)
		/// </remarks>
		public ApproximateLaplaceIntegrator2 Integrator2 {
			get { return m_integrator2; }
		}

		/// <summary>
		/// Optional parameter determining a time constant for fading past integrals.
		/// </summary>
		/// <remarks>
		/// Equivalent to both integrators having full histories that are the same as those
		/// maintained in the corresponding RecallingLaplaceIntegrators.
		/// </remarks>
		public double? FadeTimeConstant {
			get { return m_fadeTimeConstant; }
			set { m_fadeTimeConstant = value; }
		}

		public event TimedTwinDataHandler OnInput;

		/// <summary>
		/// Zeroes the integrals, the time sum and each handler's previous averages, but leaves
		/// m_integralProgress unchanged, unlike Wipe.
		/// </summary>
		public void Clear() {
			int imax = m_integrals.GetLength(0);
			int jmax = m_integrals.GetLength(1);
			for (int i = 0; i < imax; i++) {
				for (int j = 0; j < jmax; j++) {
					m_integrals[i, j] = 0.0;
				}
			}
			m_sumDeltaTimes = 0.0;
			m_integHandler1.Clear();
			m_integHandler2.Clear();
			m_timeLastAdd = null;
			m_deltaTimer.reset();
		}

		/// <summary>
		/// Decrease m_sumDeltaTimes by a factor of exp(-dt/m_fadeTimeConstant), if a time constant has been set.
		/// </summary>
		/// <param name="dt">The time since the last time the time was advanced</param>
		protected void FadeIntegrals(double dt) {
			if (!m_fadeTimeConstant.HasValue) {
				return;
			}
			// Example: dt = 2 with a fade constant of 4 gives exp(-0.5) ≈ 0.607, shrinking the sum
			// by about 39%. With dt = 0 the decay is 1 and nothing changes.
			double decay = System.Math.Exp(-dt / m_fadeTimeConstant.Value);
			m_sumDeltaTimes *= decay;
		}

		private double CalculateIndex(ApproximateLaplaceIntegrator2 integrator, double ooTau) {
			return integrator.ExpUtil.CalculateSlotIndex(ooTau);
		}

		/// <summary>
		/// Snaps each component independently to the nearest reciprocal that its own integrator
		/// represents exactly.
		/// </summary>
		public ReciprocalTimeConstantPair GetClosestExactReciprocalTimeConstantSet(ReciprocalTimeConstantPair pair) {
			double ooTimeConstant1 = Integrator1.ExpUtil.GetClosestExactReciprocalTimeConstant(pair.OOTimeConstant1);
			double ooTimeConstant2 = Integrator2.ExpUtil.GetClosestExactReciprocalTimeConstant(pair.OOTimeConstant2);

			return new ReciprocalTimeConstantPair(ooTimeConstant1, ooTimeConstant2);
		}

		/// <summary>
		/// The distance is Euclidean in fractional slot-index space, not in reciprocal units. For
		/// example, index differences of 3 and 4 give 5.
		/// </summary>
		public double CalculateDistance(ReciprocalTimeConstantPair pair1, ReciprocalTimeConstantPair pair2) {
			double index1 = CalculateIndex(Integrator1, pair1.OOTimeConstant1);
			double index2 = CalculateIndex(Integrator2, pair1.OOTimeConstant2);

			double otherIndex1 = CalculateIndex(Integrator1, pair2.OOTimeConstant1);
			double otherIndex2 = CalculateIndex(Integrator2, pair2.OOTimeConstant2);

			double d1 = index1 - otherIndex1;
			double d2 = index2 - otherIndex2;

			double d = d1 * d1 + d2 * d2;
			return System.Math.Sqrt(d);
		}

		/// <summary>
		/// Reuses oldVec when it is long enough, otherwise allocates a new array. Only the first
		/// length entries are set to int.MaxValue, so a reused array keeps its old values beyond
		/// that.
		/// </summary>
		private int[] GetAndInitTimeFirstNeededVec(int[] oldVec, int length) {
			int[] ret;
			if (oldVec.Length >= length) {
				ret = oldVec;
			} else {
				ret = new int[length];
			}
			for (int i = 0; i < length; i++) {
				ret[i] = int.MaxValue;
			}
			return ret;
		}

		/// <summary>
		/// Example: index1 = 2.25 gives low 2, high 3, frac 0.25 and complement 0.75.
		/// </summary>
		public double CalculateExpAverage(double ooTau1, double ooTau2) {
			double index1 = CalculateIndex(Integrator1, ooTau1);
			double index2 = CalculateIndex(Integrator2, ooTau2);
			int imax = m_integrals.GetLength(0);
			int jmax = m_integrals.GetLength(1);

			int index1Low = (int)System.Math.Floor(index1);
			int index2Low = (int)System.Math.Floor(index2);
			double index1Frac = index1 - index1Low;
			// For a whole-number index, Ceiling equals Floor and the fraction is 0, so the
			// bilinear branch puts all the weight on the low cell.
			int index1High = (int)System.Math.Ceiling(index1);
			double index1Frac2 = 1 - index1Frac;
			double index2Frac = index2 - index2Low;
			int index2High = (int)System.Math.Ceiling(index2);
			double index2Frac2 = 1 - index2Frac;

			// The spline reads rows and columns low-1 through low+2, so it needs low >= 1 and
			// low+2 < max. For example, imax = 10 allows index1Low from 1 to 7.
			if (spline && index1Low >= 1 && index1Low + 2 < imax && index2Low >= 1 && index2Low + 2 < jmax) {
				EnsureIntegralsCalculated(index1Low - 1, index2Low - 1, index1High + 2, index2High + 2);
				// Each lineN interpolates along the second axis at index2Frac over columns
				// low-1..low+2. line0 to line3 cover rows low-1 to low+2.
				double line0 = SplineUtil.Spline(index2Frac, m_integrals[index1Low - 1, index2Low - 1], m_integrals[index1Low - 1, index2Low], m_integrals[index1Low - 1, index2Low + 1], m_integrals[index1Low - 1, index2Low + 2]);
				double line1 = SplineUtil.Spline(index2Frac, m_integrals[index1Low, index2Low - 1], m_integrals[index1Low, index2Low], m_integrals[index1Low, index2Low + 1], m_integrals[index1Low, index2Low + 2]);
				double line2 = SplineUtil.Spline(index2Frac, m_integrals[index1Low + 1, index2Low - 1], m_integrals[index1Low + 1, index2Low], m_integrals[index1Low + 1, index2Low + 1], m_integrals[index1Low + 1, index2Low + 2]);
				double line3 = SplineUtil.Spline(index2Frac, m_integrals[index1Low + 2, index2Low - 1], m_integrals[index1Low + 2, index2Low], m_integrals[index1Low + 2, index2Low + 1], m_integrals[index1Low + 2, index2Low + 2]);
				// Interpolates the four row results along the first axis at index1Frac.
				double line = SplineUtil.Spline(index1Frac, line0, line1, line2, line3);
				return line;
			} else {
				// Bilinear fallback, used near the grid edges or when spline is false.
				EnsureIntegralsCalculated(index1Low, index2Low, index1High, index2High);
				// Example: with fracs 0.25 (first axis) and 0.5 (second), the weights are 0.375
				// for low/low, 0.375 for low/high, 0.125 for high/low and 0.125 for high/high,
				// summing to 1.
				double value = m_integrals[index1Low, index2Low] * index1Frac2 * index2Frac2
					+ m_integrals[index1Low, index2High] * index1Frac2 * index2Frac
					+ m_integrals[index1High, index2Low] * index1Frac * index2Frac2
					+ m_integrals[index1High, index2High] * index1Frac * index2Frac;
				return value;
			}
		}

		/// <summary>
		/// Both axes apply their own reciprocal to the same m_sumDeltaTimes. Adding the exponents
		/// corresponds to multiplying the two exponential factors.
		/// </summary>
		public double CalculateExpAvgExponent(double ooTimeConstant1, double ooTimeConstant2) {
			double exponent1 = m_integrator1.ExpUtil.CalculateExponent(ooTimeConstant1, m_sumDeltaTimes);
			double exponent2 = m_integrator2.ExpUtil.CalculateExponent(ooTimeConstant2, m_sumDeltaTimes);
			return exponent1 + exponent2;
		}

		/// <summary>
		/// Keeps the exponent separate from the value, whereas CalculateApproxConvolution applies
		/// it directly.
		/// </summary>
		public ExponentialValue Evaluate(double ooTimeConstant1, double ooTimeConstant2) {
			double value = CalculateExpAverage(ooTimeConstant1, ooTimeConstant2);
			double exponent = CalculateExpAvgExponent(ooTimeConstant1, ooTimeConstant2);
			return new ExponentialValue(value, exponent);
		}

		public double CalculateApproxConvolution(double ooTimeConst1, double ooTimeConst2) {
			double avg = CalculateExpAverage(ooTimeConst1, ooTimeConst2);
			double exponent = CalculateExpAvgExponent(ooTimeConst1, ooTimeConst2);
			// Math.Exp returns infinity for exponents above about 709 and 0 for very negative
			// ones; Evaluate avoids this by returning the parts separately.
			return System.Math.Exp(exponent) * avg;
		}

		/// <summary>
		/// Resets the grid to an empty state at the given time. Because m_timeLastAdd becomes that
		/// time, a later poll steps only once both integrators report input after it.
		/// </summary>
		public void Wipe(double time, double sumDeltaTime) {
			m_timeLastAdd = time;
			m_deltaTimer.delta(time);
			int imax = m_integrals.GetLength(0);
			int jmax = m_integrals.GetLength(1);
			int numDataPoints_1 = hasFullHistory ? m_integHandler1.SourceHistory.Count : 0;
			// Example: 5 history points give progress 4. Without full history, progress is -1, but
			// the progress array is null and stays unset.
			int progress = numDataPoints_1 - 1;
			for (int i = 0; i < imax; i++) {
				for (int j = 0; j < jmax; j++) {
					m_integrals[i, j] = 0.0;
					// m_integralProgress is only allocated when both handlers have full history.
					if (m_integralProgress != null) {
						m_integralProgress[i, j] = progress;
					}
				}
			}
			m_sumDeltaTimes = 0.0;
			m_integHandler1.Wipe(time, sumDeltaTime);
			m_integHandler2.Wipe(time, sumDeltaTime);
		}

		/// <summary>
		/// Copies into dst's existing arrays using src's dimensions, so dst needs at least as many
		/// slots. Progress cells are copied only when both sides have the array. The fade constant
		/// and spline flag are not copied.
		/// </summary>
		public static void CopyState(TwinApproxLaplaceIntegrator2 src, TwinApproxLaplaceIntegrator2 dst) {
			dst.m_deltaTimer.Set(src.m_deltaTimer);
			dst.m_timeLastAdd = src.m_timeLastAdd;
			dst.m_sumDeltaTimes = src.m_sumDeltaTimes;
			int imax = src.m_integrals.GetLength(0);
			int jmax = src.m_integrals.GetLength(1);
			double[,] oldIntegrals = src.m_integrals;
			double[,] newIntegrals = dst.m_integrals;
			int[,] oldIntegralProgress = src.m_integralProgress;
			int[,] newIntegralProgress = dst.m_integralProgress;
			for (int i = 0; i < imax; i++) {
				for (int j = 0; j < jmax; j++) {
					newIntegrals[i, j] = oldIntegrals[i, j];
					if (oldIntegralProgress != null && newIntegralProgress != null) {
						newIntegralProgress[i, j] = oldIntegralProgress[i, j];
					}
				}
			}
			IntegratorHandler.CopyState(src.m_integHandler1, dst.m_integHandler1);
			IntegratorHandler.CopyState(src.m_integHandler2, dst.m_integHandler2);
		}

		private void PollForInput() {
			if (hasFullHistory) { // don't use this function if we have full histories
				return;
			}
			double? time1 = this.Integrator1.TimeLastInput;
			double? time2 = this.Integrator2.TimeLastInput;
			if (!time1.HasValue || !time2.HasValue) {
				return;
			}
			// Steps on the first poll, or once both integrators have input newer than the last
			// add. Example: last add 10 with times 12 and 11 steps at 11; if only one integrator
			// has advanced, the poll waits.
			if (!m_timeLastAdd.HasValue || time1 > m_timeLastAdd && time2 > m_timeLastAdd) {
				// Using the earlier time ensures a step never runs ahead of either integrator.
				double time = time1 < time2 ? time1.Value : time2.Value; // if both have the same time, it doesn't matter which we use
				m_timeLastAdd = time;
				Step(m_timeLastAdd.Value);
			}
		}

		/// <summary>
		/// Wraps one axis: it holds scratch arrays sized to the slot count, and a recaller only
		/// when the integrator is a recalling one.
		/// </summary>
		private class IntegratorHandler {
			// IMPORTANT NOTE: this class will ALWAYS have the same time-constant set
			// IMPORTANT NOTE: (cont) as the corresponding ogai
			private TwinApproxLaplaceIntegrator2 owner;
			internal readonly ApproximateLaplaceIntegrator2 Integrator;
			internal readonly RecallingApproxLaplaceIntegrator2 RecallingIntegrator;
			private bool m_subscribe;
			/// <summary>
			/// Null unless the integrator is a recalling one.
			/// </summary>
			internal readonly IHistory SourceHistory = null;
			private int nSlots;

			private double[] prevExpAvgs;
			private double[] tmpExpAvgs;
			private double[] tmpAvgExpAvgs;//avgs across twin
			private ExpAvgRecaller tmpRecaller;

			internal IntegratorHandler(TwinApproxLaplaceIntegrator2 owner, ApproximateLaplaceIntegrator2 integrator, bool subscribe) {
				this.owner = owner;
				Integrator = integrator;
				// The as-cast yields null for non-recalling integrators. That makes HasFullHistory
				// false and leaves tmpRecaller null.
				RecallingIntegrator = integrator as RecallingApproxLaplaceIntegrator2;
				m_subscribe = subscribe;
				if (RecallingIntegrator != null) {
					SourceHistory = RecallingIntegrator.SourceHistory;
					tmpRecaller = new ExpAvgRecaller(RecallingIntegrator);
				}
				nSlots = integrator.ExpUtil.NumSlots;
				prevExpAvgs = new double[nSlots];
				tmpExpAvgs = new double[nSlots];
				tmpAvgExpAvgs = new double[nSlots];
				if (m_subscribe) {
					Integrator.OnInput += new TimedSingleDataHandler(Integrator_OnInput);
				}
			}

			internal bool HasFullHistory {
				get { return RecallingIntegrator != null; }
			}

			/// <summary>
			/// Time and data are ignored, because the owner reads last-input times from both
			/// integrators itself.
			/// </summary>
			private void Integrator_OnInput(double time, double data) {
				owner.PollForInput();
			}

			internal int NumSlots {
				get { return nSlots; }
			}

			internal void Clear() {
				for (int i = 0; i < prevExpAvgs.Length; i++) {
					prevExpAvgs[i] = 0.0;
				}
			}

			/// <summary>
			/// Re-reads the slot count on every call and reallocates only tmpExpAvgs when it
			/// changes. The returned array is shared and overwritten by the next call.
			/// </summary>
			internal double[] GetExpAvgs() {
				nSlots = Integrator.ExpUtil.NumSlots;
				if (tmpExpAvgs.Length != nSlots) {
					tmpExpAvgs = new double[nSlots];
				}
				for (int i = 0; i < nSlots; i++) {
					tmpExpAvgs[i] = Integrator.GetExpAverage(i);
				}
				return tmpExpAvgs;
			}

			internal double CalculateSlotIndex(double ooTau) {
				return Integrator.ExpUtil.CalculateSlotIndex(ooTau);
			}

			/// <summary>
			/// Valid only when HasFullHistory; otherwise tmpRecaller is null. The same recaller
			/// instance is returned on each call.
			/// </summary>
			internal ExpAvgRecaller PrepareRecaller(int indexExpAvgFirst, int[] timeIndexFirstNeeded, int numExpAvgs) {
				tmpRecaller.Init(indexExpAvgFirst, timeIndexFirstNeeded, numExpAvgs);
				return tmpRecaller;
			}

			/// <summary>
			/// Copies src lengths into dst's arrays, so dst's arrays must be at least as long.
			/// </summary>
			internal static void CopyState(IntegratorHandler src, IntegratorHandler dst) {
				Array.Copy(src.prevExpAvgs, dst.prevExpAvgs, src.prevExpAvgs.Length);
				Array.Copy(src.tmpExpAvgs, dst.tmpExpAvgs, src.tmpExpAvgs.Length);
				Array.Copy(src.tmpAvgExpAvgs, dst.tmpAvgExpAvgs, src.tmpAvgExpAvgs.Length);
				if (src.tmpRecaller != null && dst.tmpRecaller != null) {
					ExpAvgRecaller.CopyState(src.tmpRecaller, dst.tmpRecaller);
				}
			}

			internal void Wipe(double time, double sumDeltaTime) {
				for (int i = 0; i < prevExpAvgs.Length; i++) {
					prevExpAvgs[i] = 0.0;
				}
				for (int i = 0; i < tmpExpAvgs.Length; i++) {
					tmpExpAvgs[i] = 0.0;
				}
				for (int i = 0; i < tmpAvgExpAvgs.Length; i++) {
					tmpAvgExpAvgs[i] = 0.0;
				}
				if (tmpRecaller != null) {
					tmpRecaller.Wipe(time, sumDeltaTime);
				}
			}
		}

		private partial class ExpAvgRecaller {
			/// <summary>
			/// Caches one recalled average per slot in a window starting at indexExpAvgFirst, each
			/// tied to the time index given to Init.
			/// </summary>
			private readonly RecallingApproxLaplaceIntegrator2 Integrator;

			private int indexExpAvgFirst;
			private int numExpAvgs;
			/// <summary>
			/// Initial capacity is 4. Init grows both arrays together and never shrinks them.
			/// </summary>
			private int[] expAvgProgress = new int[4];
			private double[] tmpExpAvgs = new double[4];

			internal ExpAvgRecaller(RecallingApproxLaplaceIntegrator2 integrator) {
				Integrator = integrator;
			}

			internal void Init(int indexExpAvgFirst, int[] timeIndexFirstNeeded, int numExpAvgs) {
				this.indexExpAvgFirst = indexExpAvgFirst;
				this.numExpAvgs = numExpAvgs;
				if (numExpAvgs > tmpExpAvgs.Length) {
					tmpExpAvgs = new double[numExpAvgs];
					expAvgProgress = new int[numExpAvgs];
				}
				// Example: 10 points with timeIndex 7 gives history offset 2. A timeIndex of
				// int.MaxValue, the fill value from GetAndInitTimeFirstNeededVec, gives a negative
				// offset and stores NaN.
				int numDataPoints = Integrator.SourceHistory.Count;
				for (int i = 0; i < numExpAvgs; i++) {
					int timeIndex = timeIndexFirstNeeded[i];
					int indexCurrHistory = numDataPoints - timeIndex - 1;
					if (indexCurrHistory >= 0) {
						tmpExpAvgs[i] = Integrator.RecallExpAverage(indexExpAvgFirst + i, indexCurrHistory);
					} else {
						tmpExpAvgs[i] = double.NaN;
					}
					expAvgProgress[i] = timeIndex;
				}
			}

			/// <summary>
			/// Returns the cached value only when timeIndex equals the recorded progress. An
			/// earlier timeIndex returns null, while a later one or a slot outside the window
			/// throws.
			/// </summary>
			internal double? GetExpAvg(int indexExpAvg, int timeIndex) {
				int i = indexExpAvg - indexExpAvgFirst;
				if (i < 0 || i >= numExpAvgs) {
					throw new ArgumentException("indexExpAvg");
				}
				int progress = expAvgProgress[i];
				if (timeIndex > progress) {
					throw new ArgumentException("timeIndex greater current progress");
				} else if (timeIndex < progress) {
					return null;
				} else {
					return tmpExpAvgs[i];
				}
			}

			/// <summary>
			/// When the lengths differ, dst gets a clone of src's array; the following Array.Copy
			/// then repeats the same values.
			/// </summary>
			internal static void CopyState(ExpAvgRecaller src, ExpAvgRecaller dst) {
				dst.indexExpAvgFirst = src.indexExpAvgFirst;
				dst.numExpAvgs = src.numExpAvgs;
				if (dst.expAvgProgress.Length != src.expAvgProgress.Length) {
					dst.expAvgProgress = (int[])src.expAvgProgress.Clone();
				}
				Array.Copy(src.expAvgProgress, dst.expAvgProgress, src.expAvgProgress.Length);
				if (dst.tmpExpAvgs.Length != src.tmpExpAvgs.Length) {
					dst.tmpExpAvgs = (double[])src.tmpExpAvgs.Clone();
				}
				Array.Copy(src.tmpExpAvgs, dst.tmpExpAvgs, src.tmpExpAvgs.Length);
			}

			internal void Wipe(double time, double sumDeltaTime) {
			}
		}
#pragma warning disable 169
		/// <summary>
		/// The fields are readonly references, so the arrays they point to can still be changed in
		/// place.
		/// </summary>
		private struct IntegUpdate {
			public readonly double[] Remainders;
			public readonly double[] Contribs;
			internal IntegUpdate(double[] remainders, double[] contribs) {
				Remainders = remainders;
				Contribs = contribs;
			}
		}
#pragma warning restore 169
	}
}
