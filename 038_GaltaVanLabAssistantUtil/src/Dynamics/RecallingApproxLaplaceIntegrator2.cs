using System;
namespace GaltaVan.LabAssistant.Util.Dynamics {
	/**
	 * Calculates approximate convolution with exponential kernel
	 *
	 * This class creates a table of exponential averages for different kernel time constants.
	 * Input data feeds into the table of averages. The table is created so that,
	 * given an arbitrary time constant, it's easy to find the exponential average nearby.
	 *
	 * The record in the data structure is called a slot. The integrator keeps one
	 * slot for every time constant.
	 * The slots are updated for each added data point, and the most recent
	 * exponential averages are recorded in a fading history.
	 *
	 * See also ApproximateLaplaceIntegrator2.
	 */
	public partial class RecallingApproxLaplaceIntegrator2 : ApproximateLaplaceIntegrator2 {
		/// <summary>
		/// Its Count is recorded whenever this integrator is wiped or copied.
		/// </summary>
		public readonly IHistory SourceHistory;

		public RecallingApproxLaplaceIntegrator2(ApproxExpData2 approxExpData, IHistory sourceHistory)
			: base(approxExpData) {
			// Null is rejected at construction because Wipe and CopyState read
			// SourceHistory.Count.
			if (sourceHistory == null) {
				throw new ArgumentException("sourceHistory must not be null");
			}
			SourceHistory = sourceHistory;
		}

		/// <summary>
		/// Keeps the last ten snapshots of the averages table.
		/// </summary>
		FiniteFadingHistory<double[]> expAvgHistory = new FiniteFadingHistory<double[]>(10);

		public override void Input(double time, double signal) {
			base.Input(time, signal);
			// the most recent exponential averages are recorded
			int slots = ExpUtil.NumSlots;
			// A fresh array is made for every sample, since the history holds each array it is
			// given and the base table keeps changing.
			double[] expAverages = new double[slots];
			for (int i = 0; i < slots; i++) {
				expAverages[i] = GetExpAverage(i);
			}
			expAvgHistory.Input(expAverages);
		}

		int? blehWiped = null;
		int? blehCopied = null;

		public override void Wipe(double time, double sumDeltaTime) {
			base.Wipe(time, sumDeltaTime);
			blehWiped = this.SourceHistory.Count;
			int slots = ExpUtil.NumSlots;
            // The wiped history is filled with a zero table, matching the averages the base class
            // just zeroed.
            double[] expAverages = new double[slots];
			expAvgHistory.Wipe(expAverages, this.SourceHistory.Count);
		}

		public override void CopyState(ApproximateLaplaceIntegrator2 src) {
			// Only the same type can be copied, because the averages history of the source is
			// needed as well.
			if (!(src is RecallingApproxLaplaceIntegrator2)) {
				throw new ArgumentException("Source is not the same type");
			}
            base.CopyState(src);
			blehCopied = this.SourceHistory.Count;
			RecallingApproxLaplaceIntegrator2 recSrc = (RecallingApproxLaplaceIntegrator2)src;
			expAvgHistory.CopyState(recSrc.expAvgHistory);
		}
	}
}
