/*
 * Keeps a table of exponential averages, one per slot defined by ApproxExpUtil2. Input folds each
 * sample into all slots, using weights from ExpUtil that depend on the running sum of time steps.
 * A query for any reciprocal time constant interpolates between the two nearest slots and scales
 * the result by the exponential of an exponent derived from the same sum. Reset, Wipe and
 * CopyState clear, reseed or copy this shared state.
 */
using System;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	public class ApproximateLaplaceIntegrator2 {
		public readonly ApproxExpData2 ApproxExpData;

		internal readonly ApproxExpUtil2 ExpUtil;

		private double m_interval;
		private double m_ooInterval;
		private double m_logInterval;
		private double[] m_expAvgTable;

		/// <summary>
		/// This is the sum of all time steps since Reset, or the value passed to Wipe. ExpUtil uses
		/// it in both the append weights and the exponent, so it must change together with the
		/// table.
		/// </summary>
		private double m_sumDeltaTimes;

		public ApproximateLaplaceIntegrator2(ApproxExpData2 approxExpData) {
			this.ApproxExpData = approxExpData;
			ExpUtil = new ApproxExpUtil2(approxExpData);
			m_interval = approxExpData.Interval;
			m_ooInterval = 1 / m_interval;
			m_logInterval = Math.Log(m_interval);
			m_history = new FixSizeHistory(HistoryLength);
			m_expAvgTable = new double[ExpUtil.NumSlots];
		}

		public const double DefaultInterval = 2;
		private const int HistoryLength = 20;

		bool m_spline = true;

		public bool Spline {
			get { return m_spline; }
			set { m_spline = value; }
		}

		DoubleDelta deltaTimer = new DoubleDelta();

		double lastInput = double.NaN;

		private double? timeLastInput = null;
		internal double? TimeLastInput {
			get { return timeLastInput; }
		}
		internal double LastInput {
			get { return lastInput; }
		}

		/**
		 * Initializes the calculation to start measuring anew
		 *
		 * The values of the exponential average table is set to 0.
		 */
		public void Reset() {
			m_sumDeltaTimes = 0;
			for (int i = 0; i < m_expAvgTable.Length; i++) {
				m_expAvgTable[i] = 0;
			}
			deltaTimer.reset();
		}

		public virtual void Input(double time, double signal) {
			double deltaTime = deltaTimer.delta(time);

			for (int i = 0; i < m_expAvgTable.Length; i++) {
				// The weights see the sum from before this step; it is increased only after the
				// loop, so every slot uses the same value.
				AppendWeights weights = ExpUtil.CalculateSlotAppendWeights(i, m_sumDeltaTimes, deltaTime);
				m_expAvgTable[i] = m_expAvgTable[i] * weights.WeightIntegral + signal * weights.WeightInput;
			}
			m_sumDeltaTimes += deltaTime;
			m_history.AddPoint(time, signal);
			timeLastInput = time;
			lastInput = signal;
			// The event fires only after all state is updated, so handlers that read LastInput or
			// TimeLastInput see this sample.
			TimedSingleDataHandler handler = OnInput;
			if (handler != null) {
				handler(time, signal);
			}
		}

		public event TimedSingleDataHandler OnInput;

		internal double GetExpAverage(int index) {
			return m_expAvgTable[index];
		}

		public double CalculateExpAverage(double ooTimeConst) {
			double indexReal = ExpUtil.CalculateSlotIndex(ooTimeConst);
			int minIndex = ((int)Math.Floor(indexReal));
			int maxIndex = ((int)Math.Ceiling(indexReal));
			double f = indexReal - minIndex;
			// This is linear interpolation: an index of 3.25 gives 0.75 times slot 3 plus 0.25
			// times slot 4. An integer index makes minIndex equal maxIndex with f at 0, and an
			// index outside 0 to NumSlots-1 throws.
			return m_expAvgTable[minIndex] * (1-f) + m_expAvgTable[maxIndex] * f;
		}

		public double CalculateExpAvgExponent(double ooTimeConstant) {
			return ExpUtil.CalculateExponent(ooTimeConstant, m_sumDeltaTimes);
		}

		/**
		 * Calculates approximative convolution of the input I*H where H(t) = exp(-t/timeConst)
		 *
		 * @param ooTimeConstant the reciprocal of the given time constant
		 * @return the approximative convolution
		 */
		public double CalculateApproxConvolution(double ooTimeConstant) {
			double expAverage = CalculateExpAverage(ooTimeConstant);
			double expAvgExponent = CalculateExpAvgExponent(ooTimeConstant);
			return Math.Exp(expAvgExponent) * expAverage;
		}

		private FixSizeHistory m_history;

		public virtual void Wipe(double time, double sumDeltaTime) {
			// delta is called only to move the timer's reference time to time; its result is
			// discarded.
			deltaTimer.delta(time);

			for (int i = 0; i < m_expAvgTable.Length; i++) {
				m_expAvgTable[i] = 0;
			}
			m_sumDeltaTimes = sumDeltaTime;
			m_history.Clear();
			timeLastInput = time;
			lastInput = 0;
		}

		public virtual void CopyState(ApproximateLaplaceIntegrator2 src) {
			deltaTimer.Set(src.deltaTimer);
			// The copy uses the source table's length, so this table must be at least as long.
			Array.Copy(src.m_expAvgTable, this.m_expAvgTable, src.m_expAvgTable.Length);
			m_sumDeltaTimes = src.m_sumDeltaTimes;
			FixSizeHistory.CopyState(src.m_history, this.m_history);
			this.timeLastInput = src.timeLastInput;
			this.lastInput = src.lastInput;
		}
	}
}
