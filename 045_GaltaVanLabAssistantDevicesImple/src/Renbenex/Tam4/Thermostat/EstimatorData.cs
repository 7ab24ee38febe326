/*
 * Holds one estimator's state: three history counters, an offset and three convolution arrays
 * (pre-detector, split-flow detector, heater). The copy constructor makes a deep copy by cloning
 * each array. Set overwrites an existing instance from another one and reuses its arrays when the
 * lengths match.
 */
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
	class EstimatorData
	{
		internal int historyLength;
		internal int nonReducedHistory;
		internal int reductionHalfCount;
		internal double offset;
		internal double[] preDetectorConvolution;
		internal double[] splitflowDetectorConvolution;
		internal double[] heaterConvolution;
		/// <summary>
		/// Leaves the arrays null and the counters at zero. Set still works on such an instance,
		/// because copy clones when its target is null.
		/// </summary>
		internal EstimatorData()
		{
		}
		/// <summary>
		/// The arrays are sized by reducedHistoryLength, not historyLength, and offset starts at 0.
		/// </summary>
		internal EstimatorData(int historyLength, int nonReducedHistory, int reductionHalfCount, int reducedHistoryLength)
		{
			this.historyLength = historyLength;
			this.nonReducedHistory = nonReducedHistory;
			this.reductionHalfCount = reductionHalfCount;
			this.preDetectorConvolution = new double[reducedHistoryLength];
			this.splitflowDetectorConvolution = new double[reducedHistoryLength];
			this.heaterConvolution = new double[reducedHistoryLength];
		}
		internal EstimatorData(EstimatorData src)
		{
			this.historyLength = src.historyLength;
			this.nonReducedHistory = src.nonReducedHistory;
			this.reductionHalfCount = src.reductionHalfCount;
			this.offset = src.offset;
			this.preDetectorConvolution = (double[])src.preDetectorConvolution.Clone();
			this.splitflowDetectorConvolution = (double[])src.splitflowDetectorConvolution.Clone();
			this.heaterConvolution = (double[])src.heaterConvolution.Clone();
		}
		/// <summary>
		/// Copies into trg in place when it exists and has the same length. Otherwise it returns a
		/// fresh clone and leaves trg untouched. For example, a 5-element src with a 3-element trg
		/// yields a new 5-element array.
		/// </summary>
		private static double[] copy(double[] src, double[] trg)
		{
			if (trg == null || src.Length != trg.Length)
			{
				return (double[])src.Clone();
			}
			int index = trg.Length;
			while (--index >= 0)
			{
				trg[index] = src[index];
			}
			return trg;
		}
		internal void Set(EstimatorData src)
		{
			this.historyLength = src.historyLength;
			this.nonReducedHistory = src.nonReducedHistory;
			this.reductionHalfCount = src.reductionHalfCount;
			this.offset = src.offset;
			// The result must be assigned back, because copy may return a different array from the
			// existing one.
			this.preDetectorConvolution = EstimatorData.copy(src.preDetectorConvolution, this.preDetectorConvolution);
			this.splitflowDetectorConvolution = EstimatorData.copy(src.splitflowDetectorConvolution, this.splitflowDetectorConvolution);
			this.heaterConvolution = EstimatorData.copy(src.heaterConvolution, this.heaterConvolution);
		}
	}
}
