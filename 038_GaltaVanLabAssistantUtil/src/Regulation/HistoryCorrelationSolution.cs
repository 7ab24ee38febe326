/*
 * Holds a fitted correlation vector and equation matrix, cloned on construction so that later
 * changes to the caller's arrays do not reach it, and maps history ids to indexes through the
 * specs.
 */
namespace GaltaVan.LabAssistant.Util.Regulation {
	/// <summary>
	/// Summary description for HistoryCorrelationSolution.
	/// </summary>
	public class HistoryCorrelationSolution {
		public readonly HistorySetRepSpecs HistorySetRepSpecs;
		public readonly double[] Correlation;
		public readonly double[,] EquationMatrix;
		public HistoryCorrelationSolution(HistorySetRepSpecs historySetRepSpecs, double[] correlation, double[,] equationMatrix) {
			this.HistorySetRepSpecs =historySetRepSpecs;
			this.Correlation =(double[]) correlation.Clone();
			this.EquationMatrix =(double[,]) equationMatrix.Clone();
		}

		public int GetIndex(IHistoryId idHistory) {
			return this.HistorySetRepSpecs.GetIndex(idHistory);
		}
	}
}
