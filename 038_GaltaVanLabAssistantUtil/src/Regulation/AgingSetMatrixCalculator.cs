/*
 * Combines per-history aging matrices into one system for a set of histories. Each history's A
 * goes on the diagonal of a block-diagonal matrix, and its D vector fills that history's column of
 * D.
 */
using GaltaVan.LabAssistant.Util.Dynamics;

namespace GaltaVan.LabAssistant.Util.Regulation {
	class AgingSetMatrixCalculator {
		private readonly HistorySetRepSpecs m_historySetRepSpecs;

		internal AgingSetMatrixCalculator(HistorySetRepSpecs historySetRepSpecs) {
			this.m_historySetRepSpecs = historySetRepSpecs;
		}

		internal HistorySetRepMatrixRep Calculate() {
			int nh = m_historySetRepSpecs.IdHistories.Length;
			int nRepEntries = m_historySetRepSpecs.NumRepEntriesTotal;

			SimpleSparseMatrix[] subMats = new SimpleSparseMatrix[nh];
			// Each history's D entries are placed at that history's block offset.
			double[,] D = new double[nRepEntries, nh];
			int offset = 0;

			for(int i = 0; i < nh; i++) {
				AgingMatrixCalculator calculator = new AgingMatrixCalculator(
					m_historySetRepSpecs.IdHistories[i], 
					m_historySetRepSpecs.HistoryRepFactory);
				HistoryRepMatrixRep histRep = calculator.Calculate();
				subMats[i] = new SimpleSparseMatrix(histRep.A);

				// For example, two histories with D lengths 2 and 3 fill rows 0-1 of column 0 and
				// rows 2-4 of column 1. NumRepEntriesTotal must cover the sum of the lengths, or
				// the write goes out of range.
				for(int j = 0; j < histRep.D.Length; j++) {
					D[offset + j, i] = histRep.D[j];
				}
				offset += histRep.D.Length;
			}

			SimpleSparseMatrix bigMat = SimpleSparseMatrix.CreateDiagonal(subMats);
			double[,] A = bigMat.Entries;
			return new HistorySetRepMatrixRep(D, A);
		}
	}

	public class HistorySetRepMatrixRep {
		public readonly double[,] D;
		public readonly double[,] A;
		public HistorySetRepMatrixRep(double[,] d, double[,] a) {
			this.D = d;
			this.A = a;
		}
	}
}
