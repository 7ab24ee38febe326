using System;
namespace GaltaVan.LabAssistant.Util.Dynamics {
	public partial class RecallingApproxLaplaceIntegrator2 {
		/// <summary>
		/// Recalls the normalised exponential average of a slot as it stood a number of inputs
		/// back.
		/// </summary>
		/// <param name="indexSlot">Slot of the averages table.</param>
		/// <param name="age">Inputs back from the newest, 0 being the newest.</param>
		/// <remarks>
		/// The nearest stored snapshot at or before the wanted point is taken, and the source
		/// points after it are replayed with the same append weights that Input uses.
		/// </remarks>
		public double RecallExpAverage(int indexSlot, int age) {
			int wantedPointIndex = SourceHistory.Count - 1 - age;
			IndexedValue<double[]> previous = expAvgHistory.GetPrevious(wantedPointIndex);
			return AdvanceExpAverage(indexSlot, previous.Value[indexSlot], previous.Index, wantedPointIndex);
		}

		/// <summary>
		/// Carries a slot's normalised average from one source point to a later one (points
		/// counted from the oldest), by the append weights of the time accumulated since the last
		/// reset.
		/// </summary>
		internal double AdvanceExpAverage(int indexSlot, double expAverage, int pointIndexFrom, int pointIndexTo) {
			if (pointIndexTo <= pointIndexFrom) {
				return expAverage;
			}
			int sourceCount = SourceHistory.Count;
			double previousTime = SourceHistory.GetPoint(sourceCount - 1 - Math.Max(0, pointIndexFrom)).Time;
			// The exponent of the zero reciprocal is the log of the time accumulated up to the
			// newest input; the time since the starting point is taken off it. Before the first
			// point nothing has accumulated.
			double sumDeltaTime = 0.0;
			if (pointIndexFrom >= 0) {
				sumDeltaTime = Math.Max(0.0, Math.Exp(CalculateExpAvgExponent(0.0)) - (SourceHistory.GetPoint(0).Time - previousTime));
			}
			for (int i = pointIndexFrom + 1; i <= pointIndexTo; i++) {
				DataPoint point = SourceHistory.GetPoint(sourceCount - 1 - i);
				double dt = point.Time - previousTime;
				AppendWeights weights = ExpUtil.CalculateSlotAppendWeights(indexSlot, sumDeltaTime, dt);
				expAverage = expAverage * weights.WeightIntegral + point.Y * weights.WeightInput;
				sumDeltaTime += dt;
				previousTime = point.Time;
			}
			return expAverage;
		}
	}
}
