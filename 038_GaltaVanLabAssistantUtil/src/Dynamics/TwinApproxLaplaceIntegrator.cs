using System;
using GaltaVan.Dynamics;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {

	/// <summary>
	///  This class provides integrals of the product of the outputs
	///  from two ApproximateLaplaceIntegrators. That is, given A(t) and B(t) from
	///  two different integrators and two time constant points tau1 and tau2, this class
	///  calculates the integral from 0 &lt; t &lt; inf of A(t) * B(t), such that A(t) has
	///  a time constant of tau1 and B(t) has one of tau2.
	/// </summary>
	public class TwinApproxLaplaceIntegrator {

		private ApproximateLaplaceIntegrator m_integrator1;
		private ApproximateLaplaceIntegrator m_integrator2;
		private double? m_fadeTimeConstant;
		private IntegratorHandler integHandler1;
		private IntegratorHandler integHandler2;
		private bool hasFullHistory;
		private double[,] integrals;
		private int[,] integralProgress;

		/// <summary>
		///  The ctor initializes the internal array. For
		///  two integrators of size N, this is an NxN array,
		///  so if you make some really big ones, watch out.
		/// </summary>
		public TwinApproxLaplaceIntegrator(ApproximateLaplaceIntegrator integrator1,
			ApproximateLaplaceIntegrator integrator2) {

			this.m_integrator1 = integrator1;
			this.m_integrator2 = integrator2;

			bool subscribe = true;

			integHandler1 = new IntegratorHandler(this, integrator1, subscribe);
			integHandler2 = new IntegratorHandler(this, integrator2, subscribe);

			// Full history requires both integrators to be recalling ones; a mixed pair falls back
			// to the incremental path driven by PollForInput.
			hasFullHistory = integHandler1.HasFullHistory && integHandler2.HasFullHistory;

			// Each integrator contributes NumTimeConstants + 2 slots: the full average, each exact
			// time constant, and the last input.
			integrals = new double[integHandler1.NumSlots, integHandler2.NumSlots];

			if (hasFullHistory) {
				// Progress records, per cell, the last history index already folded into that
				// integral; -1 means nothing has been folded in yet.
				integralProgress = new int[integHandler1.NumSlots, integHandler2.NumSlots];

				for (int i = 0; i < integralProgress.GetLength(0); i++) {
					for (int j = 0; j < integralProgress.GetLength(1); j++) {
						integralProgress[i, j] = -1;
					}
				}
			}
		}

		
		public ApproximateLaplaceIntegrator Integrator1 {
			get { return m_integrator1; }
		}
		public ApproximateLaplaceIntegrator Integrator2 {
			get { return m_integrator2; }
		}

		/// <summary>
		/// Time constant for calculating integrals. If set to NULL
		/// conventional integrals are calculated (i.e. no fading)
		/// </summary>
		public double? FadeTimeConstant {
			get { return m_fadeTimeConstant; }
			set { m_fadeTimeConstant = value; }
		}


		/// <summary>
		/// Zeroes out the internal storage of the product integral
		/// values
		/// </summary>
		public void Clear() {
			int lenI = integrals.GetLength(0);
			int lenJ = integrals.GetLength(1);

			for (int i = 0; i < lenI; i++) {
				for (int j = 0; j < lenJ; j++) {
					integrals[i, j] = 0.0;
				}
			}
			integHandler1.Clear();
			integHandler2.Clear();
			timeLastAdd = AbsTime.Undefined;
			deltaTimer.reset();
		}

		protected void FadeIntegrals(double dt) {
			if (m_fadeTimeConstant == null)
				return;

			// Example: dt = 1 and a fade constant of 10 scale every integral by exp(-0.1), about
			// 0.905.
			double factor = Math.Exp(-dt / m_fadeTimeConstant.Value);
			int lenI = integrals.GetLength(0);
			int lenJ = integrals.GetLength(1);
			for (int i = 0; i < lenI; i++) {
				for (int j = 0; j < lenJ; j++) {
					integrals[i, j] = integrals[i, j] * factor;
				}
			}
		}

		// Step one time interval based on the values in the integrators.

		private bool spline = true;
		private DoubleDelta deltaTimer = new DoubleDelta();
		private void Step(AbsTime time) {
			// The first call after a reset has no earlier time, so dt depends on what DoubleDelta
			// returns then.
			double dt = deltaTimer.delta(time.ToDouble());

			if (!hasFullHistory) {
				// Fading comes before the new product is added, so the current sample's
				// contribution is not faded by its own step.
				FadeIntegrals(dt);

				double[] expAvgs1 = integHandler1.GetExpAvgs();
				double[] expAvgs2 = integHandler2.GetExpAvgs();

				// The previous averages are stored after this step's averages are fetched, so
				// GetAverageExpAvgs later sees this step's values as "previous".
				integHandler1.StorePrevExpAvgs();
				integHandler2.StorePrevExpAvgs();

				int lenI = integrals.GetLength(0);
				int lenJ = integrals.GetLength(1);
				for (int i = 0; i < lenI; i++) {
					// dt is applied once per row so the inner loop does only one multiply and add
					// per cell.
					double f1Now = dt * expAvgs1[i];
					for (int j = 0; j < lenJ; j++) {
						double f2Now = expAvgs2[j];
						integrals[i, j] += f1Now * f2Now;
					}
				}
			}

			// Copying the delegate to a local keeps the null check and the call on the same list
			// even if handlers change concurrently.
			AbsTimedTwinDataHandler handler = onInputHandlers;
			if (handler != null) {
				double d1 = Integrator1.LastInput;
				double d2 = Integrator2.LastInput;

				handler(time, d1, d2);
			}
		}

		// Given a tau for a non-exact time constant, calculate an equivalent
		// number between 0 and Integrator.MaxTimeConstant that could be 
		// used to index into the internal sumProduct array.
		private double CalculateIndex(ApproximateLaplaceIntegrator integrator, double tau) {
			double maxTimeConst = integrator.MaxTimeConstant;
			double fogInterval = Math.Log(integrator.Interval);
			// Worked example: with Interval = 2 and MaxTimeConstant = 8, tau = 2 gives
			// log(4)/log(2) = 2, so the returned index is 3; tau = 8 gives 0, returned as 1.
			double index = Math.Log(maxTimeConst / tau) / fogInterval;

			// The index is going to range between -1 and integrator.NumTimeConstants.
			// Anything < 0 indicates a time constant higher than Integrator.MaxTimeConstant
			// and anything larger than Integrator.NumTimeConstants is a time constant lower
			// than the lowest time constant.
			// to make things easier, we return something between 0 and Integrator.MaxTimeConstant.
			if (index < 0) {
				// time constant higher than MaxTimeconstant.
				// We return something less than 1.0.
				double diff = maxTimeConst / tau;
				// 'diff' is between 0 (when tau == inf) and 1 (when tau == maxTimeConstant)
				// We want something that ranges between 1 and 0 (exclusive), so:
				return diff;
			}

			if (index > integrator.NumTimeConstants) {
				// time constant lower than the lowest time constant.
				double lowest = maxTimeConst * Math.Exp(-((integrator.NumTimeConstants - 1) * fogInterval));
				double diff = tau / lowest;
				// diff is between 0 (if tau == 0) and 1 (if tau == lowest exact time constant).
				// We want something that ranges between 1 and Integrator.NumTimeConstants.
				double intRemainder = 1.0 - diff;
				// The result lies between NumTimeConstants + 1 and NumTimeConstants + 2, so
				// callers flooring it land in or past the last-input slot (index NumTimeConstants
				// + 1).
				return 1 + integrator.NumTimeConstants + intRemainder;
			}

			// Slot 0 holds the full-average (integral) term and the last slot holds the last
			// input, so exact time constants occupy 1..NumTimeConstants.
			return index + 1; // +1 as 'real' indices are from 1...NumTimeConstants,
							  // since 0 is reserved for the integral
		}

		/// <summary>
		/// Calulates the new time constants that the integrators set with SetTimeConstants would
		/// have if the given argument was the third argument in the call to SetTimeConstants.
		/// This method makes it possible to calculate the time constants to be set in call
		/// to SetTimeConstants without actually changing it.
		/// </summary>
		/// <param name="pair"></param>
		public TimeConstantPair GetClosestExactTimeConstantSet(TimeConstantPair pair) {
			if (pair.TimeConstant1 < 0.0 || pair.TimeConstant2 < 0.0)
				throw new ArgumentException("Time constant must be greater than or equal to zero", "pair");

			double timeConst1 = Integrator1.GetClosestExactTimeConstant(pair.TimeConstant1);
			double timeConst2 = Integrator2.GetClosestExactTimeConstant(pair.TimeConstant2);

			return new TimeConstantPair(timeConst1, timeConst2);
		}

		public double CalculateDistance(TimeConstantPair pair1, TimeConstantPair pair2) {
			if (pair1.TimeConstant1 <= 0.0 || pair1.TimeConstant2 <= 0.0)
				throw new ArgumentException("Time constants must be greater than zero", "pair1");
			if (pair2.TimeConstant1 <= 0.0 || pair2.TimeConstant2 <= 0.0)
				throw new ArgumentException("Time constants must be greater than zero", "pair2");

			double index1a = CalculateIndex(Integrator1, pair1.TimeConstant1);
			double index2a = CalculateIndex(Integrator2, pair1.TimeConstant2);
			double index1b = CalculateIndex(Integrator1, pair2.TimeConstant1);
			double index2b = CalculateIndex(Integrator2, pair2.TimeConstant2);

			double diff1 = (index1a - index1b);
			double diff2 = (index2a - index2b);
			double length2 = diff1 * diff1 + diff2 * diff2;
			return Math.Sqrt(length2);
		}

		private int[] GetAndInitTimeFirstNeededVec(int[] oldVec, int length) {
			// The buffer is reused when it is large enough; only the first length entries are
			// reset, and int.MaxValue marks "no sample needed".
			int[] timeIndexFirstNeeded = (oldVec.Length >= length) ? oldVec : new int[length];

			for (int j = 0; j < length; j++) {
				timeIndexFirstNeeded[j] = int.MaxValue;
			}
			return timeIndexFirstNeeded;
		}

		private int[] timeIndexFirstNeeded1 = new int[0];
		private int[] timeIndexFirstNeeded2 = new int[0];

		private void EnsureIntegralsCalculated(int index1Low, int index2Low, int index1High, int index2High) {
			if (!hasFullHistory)
				return;

			// Both histories are indexed with this count, so they are expected to hold the same
			// number of points.
			int lastIndex = integHandler1.SourceHistory.Count;

			if (lastIndex == 0)
				return;

			timeIndexFirstNeeded1 = GetAndInitTimeFirstNeededVec(timeIndexFirstNeeded1, index1High - index1Low + 1);
			timeIndexFirstNeeded2 = GetAndInitTimeFirstNeededVec(timeIndexFirstNeeded2, index2High - index2Low + 1);

			int timeIndexLow = int.MaxValue;

			for (int i = index1Low; i <= index1High; i++) {
				for (int j = index2Low; j <= index2High; j++) {
					// The first unprocessed history index for this cell is one past its recorded
					// progress.
					int timeIndexFirst = integralProgress[i, j] + 1;

					if (timeIndexFirst < lastIndex) {
						if (timeIndexFirst < timeIndexFirstNeeded1[i - index1Low]) {
							timeIndexFirstNeeded1[i - index1Low] = timeIndexFirst;
						}

						if (timeIndexFirst < timeIndexFirstNeeded2[j - index2Low]) {
							timeIndexFirstNeeded2[j - index2Low] = timeIndexFirst;
						}

						if (timeIndexFirst < timeIndexLow) {
							timeIndexLow = timeIndexFirst;
						}
					}
				}
			}

			// Every requested cell is already current, so the recallers are not prepared.
			if (timeIndexLow >= lastIndex)
				return;

			ExpAvgRecaller expAvgRecaller1 = integHandler1.PrepareRecaller(index1Low, timeIndexFirstNeeded1, index1High - index1Low + 1);
			ExpAvgRecaller expAvgRecaller2 = integHandler2.PrepareRecaller(index2Low, timeIndexFirstNeeded2, index2High - index2Low + 1);

			int timeIndexCursor = lastIndex - 1;

			// History points are addressed newest-first, so chronological index k maps to
			// GetPoint(lastIndex - 1 - k); this fetches the time just before the first step.
			double prevTime = integHandler1.SourceHistory.GetPoint(timeIndexCursor - Math.Max(0, timeIndexLow - 1)).Time;

			for (int timeIndex = timeIndexLow; timeIndex < lastIndex; timeIndex++) {
				expAvgRecaller1.StepTo(timeIndex);
				expAvgRecaller2.StepTo(timeIndex);

				DataPoint dp1 = integHandler1.SourceHistory.GetPoint(timeIndexCursor - timeIndex);
				DataPoint dp2 = integHandler2.SourceHistory.GetPoint(timeIndexCursor - timeIndex);

				double dt = dp1.Time - prevTime;
				double fade = 1.0;

				if (m_fadeTimeConstant != null) {
					fade = Math.Exp(-dt / m_fadeTimeConstant.Value);
				}

				for (int itau1 = index1Low; itau1 <= index1High; itau1++) {
					double? exp1Nullable = expAvgRecaller1.GetExpAvg(itau1, timeIndex);

					if (exp1Nullable != null) {
						for (int itau2 = index2Low; itau2 <= index2High; itau2++) {
							// A cell already past this time index is skipped, so cells starting at
							// different progress values advance together without double counting.
							if (integralProgress[itau1, itau2] < timeIndex) {
								double? exp2Nullable = expAvgRecaller2.GetExpAvg(itau2, timeIndex);

								// The old integral is faded by this step's dt before the new
								// product term is added, matching FadeIntegrals in the incremental
								// path.
								integrals[itau1, itau2] = integrals[itau1, itau2] * fade + dt * exp1Nullable.Value * exp2Nullable.Value;
								integralProgress[itau1, itau2]++;
							}
						}
					}
				}
				prevTime = dp1.Time;
			}
		}

		public double CalculateExpAverage(double tau1, double tau2) {
			if (tau1 < 0.0)
				throw new ArgumentException("Time constant must be greater than or equal to zero", "tau1");
			if (tau2 < 0.0)
				throw new ArgumentException("Time constant must be greater than or equal to zero", "tau2");

			double index1 = CalculateIndex(Integrator1, tau1);
			double index2 = CalculateIndex(Integrator2, tau2);

			int lenI = integrals.GetLength(0);
			int lenJ = integrals.GetLength(1);

			// Index values are non-negative by construction, so Floor and a cast truncate the same
			// way here; i and j are the lower interpolation bins.
			int i = Math.Min((int)Math.Floor(index1), lenI - 1);
			int j = Math.Min((int)Math.Floor(index2), lenJ - 1);

			// the constants mainly involved in the linear interpolation.
			double fraci = index1 - i;
			// Clamping keeps i1 inside the array when the index falls at or beyond the last slot,
			// which makes fraci weight the same bin twice.
			int i1 = Math.Min(i + 1, lenI - 1); // the next bounds check
			double omfraci = 1.0 - fraci;

			// special handling of inf: index1 == 0 indicates time constant is inf, so the
			// value is simply the full sum-product / MaxTimeconst.
			if (i == 0) {
				// conversion from time constants to integrator index numbers = product of
				// two fractions - is this really how tau should be interpreted???
				double ifac = 1.0 / tau1;
				fraci = fraci * Integrator1.MaxTimeConstant * ifac;
				omfraci = omfraci * ifac;
			}

			double fracj = index2 - j;
			int j1 = Math.Min(j + 1, lenJ - 1);
			double omfracj = 1.0 - fracj;
			if (j == 0) {
				double ifac = 1.0 / tau2;
				fracj = fracj * Integrator2.MaxTimeConstant * ifac;
				omfracj = omfracj * ifac;
			}

			// 14 Jan 2009:
			// if (i > 1 && j > 1), bicubic interpolation should be used, and since bicubic interpolation requires
			// values from neighboring bins, (i - 1 >= 0) && (j - 1 >= 0) which means i >= 1 and j >= 1 must hold.
			// 
			if (spline && i > 1 && (i + 3 < lenI) && j > 1 && (j + 3 < lenJ)) {
				// In full-history mode the needed cells are brought up to the current sample
				// before being read; otherwise this returns at once.
				EnsureIntegralsCalculated(i - 1, j - 1, i + 2, j + 2);

				double intpli = SplineUtil.Spline(fracj, integrals[i - 1, j - 1], integrals[i - 1, j], integrals[i - 1, j + 1], integrals[i - 1, j + 2]);
				double intmi = SplineUtil.Spline(fracj, integrals[i - 0, j - 1], integrals[i - 0, j], integrals[i - 0, j + 1], integrals[i - 0, j + 2]);
				double intpmi = SplineUtil.Spline(fracj, integrals[i + 1, j - 1], integrals[i + 1, j], integrals[i + 1, j + 1], integrals[i + 1, j + 2]);
				double intmimi = SplineUtil.Spline(fracj, integrals[i + 2, j - 1], integrals[i + 2, j], integrals[i + 2, j + 1], integrals[i + 2, j + 2]);
				double ret = SplineUtil.Spline(fraci, intpli, intmi, intpmi, intmimi);

				return ret;
			}
			else {
				// not enough information for bicubic interpolation, do linear interpolation instead...

				EnsureIntegralsCalculated(i, j, i1, j1);

				// Bilinear interpolation: the four weights sum to one unless slot 0 was rescaled
				// above.
				double v = integrals[i, j] * omfraci * omfracj + integrals[i, j1] * omfraci * fracj +
					integrals[i1, j] * fraci * omfracj + integrals[i1, j1] * fraci * fracj;
				return v;
			}
		}

		public double CalculateApproxConvolution(double timeConst1, double timeConst2) {
			double exp = CalculateExpAverage(timeConst1, timeConst2);
			// Scaling the averaged product by both time constants turns the averages back into an
			// approximate convolution magnitude.
			return exp * timeConst1 * timeConst2;
		}


		public void Wipe(AbsTime time, double sumDeltaTime) {
			timeLastAdd = time;
			deltaTimer.delta(time.ToDouble());

			int lenI = integrals.GetLength(0);
			int lenJ = integrals.GetLength(1);
			// After a wipe all progress points at the newest existing sample, so only samples
			// arriving later are integrated.
			int timeIndexLastNow = hasFullHistory ? integHandler1.SourceHistory.Count : 0;
			int timeIndexLast = timeIndexLastNow - 1;

			for (int i = 0; i < lenI; i++) {
				for (int j = 0; j < lenJ; j++) {
					integrals[i, j] = 0.0;
					if (hasFullHistory)
						integralProgress[i, j] = timeIndexLast;
				}
			}

			integHandler1.Wipe(time, sumDeltaTime);
			integHandler2.Wipe(time, sumDeltaTime);
		}

		public static void CopyState(TwinApproxLaplaceIntegrator src, TwinApproxLaplaceIntegrator dst) {
			// dst must have been built from integrators with the same slot counts, because arrays
			// are copied element by element using src sizes.
			dst.deltaTimer.Set(src.deltaTimer);
			dst.timeLastAdd = src.timeLastAdd;

			int lenI = src.integrals.GetLength(0);
			int lenJ = src.integrals.GetLength(1);
			double[,] srcIntegrals = src.integrals;
			double[,] dstIntegrals = dst.integrals;
			// In incremental mode these arrays are null.
			int[,] srcProgress = src.integralProgress;
			int[,] dstProgress = dst.integralProgress;

			for (int i = 0; i < lenI; i++) {
				for (int j = 0; j < lenJ; j++) {
					dstIntegrals[i, j] = srcIntegrals[i, j];
					if (srcProgress != null && dstProgress != null)
						dstProgress[i, j] = srcProgress[i, j];
				}
			}

			IntegratorHandler.CopyState(src.integHandler1, dst.integHandler1);
			IntegratorHandler.CopyState(src.integHandler2, dst.integHandler2);
		}


		private class IntegratorHandler {
			private TwinApproxLaplaceIntegrator owner;

			private bool m_subscribe;
			internal readonly ApproximateLaplaceIntegrator Integrator;
			internal readonly RecallingApproxLaplaceIntegrator RecallingIntegrator;
			internal readonly IHistory SourceHistory;

			private int nSlots;
			private double[] prevExpAvgs;
			private double[] tmpExpAvgs;
			private double[] tmpAvgExpAvgs; // Used by GetAverageExpAvgs
			private ExpAvgRecaller tmpRecaller;


			internal IntegratorHandler(TwinApproxLaplaceIntegrator owner, ApproximateLaplaceIntegrator integrator, bool subscribe) {
				this.owner = owner;
				this.Integrator = integrator;
				this.RecallingIntegrator = integrator as RecallingApproxLaplaceIntegrator;
				this.m_subscribe = subscribe;

				if (RecallingIntegrator != null) {
					SourceHistory = RecallingIntegrator.SourceHistory;
					tmpRecaller = new ExpAvgRecaller(RecallingIntegrator);
				}

				// Two extra slots hold the full average (index 0) and the last input (index
				// NumTimeConstants + 1).
				nSlots = integrator.NumTimeConstants + 2;
				prevExpAvgs = new double[nSlots];
				tmpExpAvgs = new double[nSlots];
				tmpAvgExpAvgs = new double[nSlots];

				// Each integrator's input triggers a poll, so a sample on either one can step the
				// shared integrals.
				if (m_subscribe)
					Integrator.OnInput += new AbsTimedSingleDataHandler(Integrator_OnInput);
			}

			internal bool HasFullHistory {
				get { return RecallingIntegrator != null; }
			}

			private void Integrator_OnInput(AbsTime time, double data) {
				owner.PollForInput();
			}



			internal int NumSlots { get { return nSlots; } }

			internal void Clear() {
				for (int i = 0; i < prevExpAvgs.Length; i++) {
					prevExpAvgs[i] = 0.0;
				}
			}

			internal double[] GetExpAvgs() {
				int numTc = Integrator.NumTimeConstants;
				// nSlots is refreshed from the integrator, so it follows any change in
				// NumTimeConstants after construction.
				nSlots = numTc + 2;

				if (tmpExpAvgs.Length != nSlots)
					tmpExpAvgs = new double[nSlots];

				tmpExpAvgs[0] = Integrator.GetFullAverage(); // "average" for the zero time constant
				for (int i = 0; i < numTc; i++) {
					tmpExpAvgs[i + 1] = Integrator.GetExpAverage(i);
				}

				tmpExpAvgs[numTc + 1] = Integrator.LastInput;
				return tmpExpAvgs;
			}


			internal double[] GetAverageExpAvgs() {
				double[] now = GetExpAvgs();
				int n = now.Length;

				// The previous and current vectors must match in length, or the half-sum below
				// would mix slots.
				if (prevExpAvgs.Length != n)
					throw new InternalErrorException("Hoppla");

				if (tmpAvgExpAvgs.Length != n) {
					tmpAvgExpAvgs = new double[n];
				}

				for (int i = 0; i < n; i++) {
					tmpAvgExpAvgs[i] = 0.5 * (prevExpAvgs[i] + now[i]);
				}

				return tmpAvgExpAvgs;
			}

			internal void StorePrevExpAvgs() {
				Array.Copy(tmpExpAvgs, prevExpAvgs, tmpExpAvgs.Length);
			}

			internal ExpAvgRecaller PrepareRecaller(int indexExpAvgFirst, int[] timeIndexFirstNeeded, int numExpAvgs) {
				tmpRecaller.Init(indexExpAvgFirst, timeIndexFirstNeeded, numExpAvgs);
				return tmpRecaller;
			}

			internal static void CopyState(IntegratorHandler src, IntegratorHandler dst) {
				Array.Copy(src.prevExpAvgs, dst.prevExpAvgs, src.prevExpAvgs.Length);
				Array.Copy(src.tmpExpAvgs, dst.tmpExpAvgs, src.tmpExpAvgs.Length);
				Array.Copy(src.tmpAvgExpAvgs, dst.tmpAvgExpAvgs, src.tmpAvgExpAvgs.Length);
				if (src.tmpRecaller != null && dst.tmpRecaller != null)
					ExpAvgRecaller.CopyState(src.tmpRecaller, dst.tmpRecaller);
			}


			internal void Wipe(AbsTime time, double sumDeltaTime) {
				for (int i = 0; i < prevExpAvgs.Length; i++) {
					prevExpAvgs[i] = 0.0;
				}
				for (int i = 0; i < tmpExpAvgs.Length; i++) {
					tmpExpAvgs[i] = 0.0;
				}
				for (int i = 0; i < tmpAvgExpAvgs.Length; i++) {
					tmpAvgExpAvgs[i] = 0.0;
				}

				if (tmpRecaller != null)
					tmpRecaller.Wipe(time, sumDeltaTime);
			}
		}

		private class ExpAvgRecaller {
			private readonly RecallingApproxLaplaceIntegrator Integrator;
			private int indexExpAvgFirst;
			private int numExpAvgs;
			private int[] expAvgProgress = new int[4];
			private double[] tmpExpAvgs = new double[4];

			internal ExpAvgRecaller(RecallingApproxLaplaceIntegrator integrator) {
				Integrator = integrator;
			}

			internal void Init(int indexExpAvgFirst, int[] timeIndexFirstNeeded, int numExpAvgs) {
				this.indexExpAvgFirst = indexExpAvgFirst;
				this.numExpAvgs = numExpAvgs;

				if (numExpAvgs > tmpExpAvgs.Length) {
					tmpExpAvgs = new double[numExpAvgs];
					expAvgProgress = new int[numExpAvgs];
				}

				int now = Integrator.SourceHistory.Count;

				for (int i = 0; i < numExpAvgs; i++) {
					int timeIndexFirst = timeIndexFirstNeeded[i];
					// Recall indices count back from the newest sample; a negative value means the
					// needed sample does not yet exist, marked by NaN.
					int recallIndex = now - timeIndexFirst - 1;

					if (recallIndex >= 0) {
						tmpExpAvgs[i] = Integrator.RecallExpAverage(indexExpAvgFirst + i, recallIndex);
					}
					else {
						tmpExpAvgs[i] = Double.NaN;
					}

					// Each average is considered current at its own first needed time index;
					// StepTo advances it from there.
					expAvgProgress[i] = timeIndexFirst;
				}
			}

			internal double? GetExpAvg(int indexExpAvg, int timeIndex) {
				int arrayIndex = indexExpAvg - indexExpAvgFirst;
				if (arrayIndex < 0 || arrayIndex >= numExpAvgs)
					throw new ArgumentException("indexExpAvg");

				int progressedTimeIndex = expAvgProgress[arrayIndex];

				if (timeIndex > progressedTimeIndex)
					throw new ArgumentException("timeIndex greater current progress");
				// A time index below the average's progress means this average has no value for
				// that step, so the caller skips the whole row.
				if (timeIndex < progressedTimeIndex) {
					return null;
				}
				else {
					return tmpExpAvgs[arrayIndex];
				}
			}

			internal void StepTo(int timeIndex) {
				IHistory sourceHistory = Integrator.SourceHistory;
				int now = sourceHistory.Count;
				int timeIndexLast = now - 1;

				for (int i = 0; i < numExpAvgs; i++) {
					int timeIndexMax = expAvgProgress[i];

					if (timeIndexMax < timeIndex) {
						// There are samples left for recalculation
						int integIndex = i + indexExpAvgFirst; // Integrator index number
						// Slot 0 integrates values directly instead of averaging, so no time
						// constant is used for it.
						double timeConstInv = (integIndex == 0) ? Double.PositiveInfinity : 1.0 / Integrator.GetTimeConstant(integIndex - 1);
						double prevTime = sourceHistory.GetPoint(timeIndexLast - Math.Max(timeIndexMax, 0)).Time;
						double expAvg = tmpExpAvgs[i];

						do {
							DataPoint dp = sourceHistory.GetPoint(timeIndexLast - timeIndexMax - 1);
							double dt = dp.Time - prevTime;

							if (integIndex == 0) {
								expAvg += dt * dp.Y;
							}
							else {
								double x = dt * timeConstInv;
								// For small x, 1 - x approximates exp(-x) with an error below
								// x*x/2, at most 0.005 at x = 0.1.
								double expWeightPrev = (x >= 0.1) ? Math.Exp(-x) : (1.0 - x);
								expAvg = expAvg * expWeightPrev + dp.Y * (1.0 - expWeightPrev);
							}

							prevTime = dp.Time;
							timeIndexMax++;
						} while (timeIndexMax < timeIndex);

						expAvgProgress[i] = timeIndexMax;
						tmpExpAvgs[i] = expAvg;
					}
				}
			}


			internal static void CopyState(ExpAvgRecaller src, ExpAvgRecaller dst) {
				dst.indexExpAvgFirst = src.indexExpAvgFirst;
				dst.numExpAvgs = src.numExpAvgs;
				
				// Cloning on a size mismatch resizes dst; the copy that follows then rewrites the
				// same values.
				if (dst.expAvgProgress.Length != src.expAvgProgress.Length)
					dst.expAvgProgress = (int[])src.expAvgProgress.Clone();
				Array.Copy(src.expAvgProgress, dst.expAvgProgress, src.expAvgProgress.Length);

				if (dst.tmpExpAvgs.Length != src.tmpExpAvgs.Length)
					dst.tmpExpAvgs = (double[])src.tmpExpAvgs.Clone();
				Array.Copy(src.tmpExpAvgs, dst.tmpExpAvgs, src.tmpExpAvgs.Length);
			}

			internal void Wipe(AbsTime time, double sumDeltaTime) {
			}
		}

		private struct IntegUpdate {
			public readonly double[] Remainders;
			public readonly double[] Contribs;

			internal IntegUpdate(double[] remainders, double[] contribs) {
				this.Remainders = remainders;
				this.Contribs = contribs;
			}
		}

		private AbsTimedTwinDataHandler onInputHandlers;
		private AbsTime timeLastAdd;

		/// <summary>
		/// Event that is fired from Step* method after both wrapped integrators' input has
		/// been stepped. As parameters, the time and input of both is provided.
		/// </summary>
		public event AbsTimedTwinDataHandler OnInput {
			add {
				AbsTimedTwinDataHandler handler;
				AbsTimedTwinDataHandler newHandler;

				// A compare-exchange loop adds the handler without a lock; it retries when another
				// thread changed the list in between.
				do {
					handler = onInputHandlers;
					newHandler = (AbsTimedTwinDataHandler)Delegate.Combine(handler, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref onInputHandlers, newHandler, handler) != handler);
			}
			remove {
				AbsTimedTwinDataHandler handler;
				AbsTimedTwinDataHandler newHandler;

				do {
					handler = onInputHandlers;
					newHandler = (AbsTimedTwinDataHandler)Delegate.Remove(handler, value);
				}
				while (System.Threading.Interlocked.CompareExchange(ref onInputHandlers, newHandler, handler) != handler);
			}
		}

		// Called from both integrators whenever they do actual integration of a sample.
		// When this happens we want to incorporate the full set of exponential average
		// for all integrators into an implicit integration of Q(t) (see the project
		// report for an explanation).
		//
		// Problem: If only one of the fog integrators actually reads a sample, we still
		// should somehow integrate the state of the other integrator. This is done by
		// listening to the other integrator.
		private void PollForInput() {
			if (hasFullHistory)
				return; // Nothing to do - we can and will use the "up to date" exponential averages in the recaller

			AbsTime input1Time = Integrator1.TimeLastInput;
			AbsTime input2Time = Integrator2.TimeLastInput;

			if (!input1Time.Valid || !input2Time.Valid)
				return; // One of the inputs not yet received - nothing to do

			// Avoid rounding errors by calculating deltaTime from 'absolute' timing of
			// inputs, not its integration.
			if ((timeLastAdd.Valid == false) || (input1Time > timeLastAdd && input2Time > timeLastAdd)) {
				AbsTime first = (input1Time < input2Time) ? input1Time : input2Time;
				timeLastAdd = first;
				Step(timeLastAdd);
			}
		}
	}
}
