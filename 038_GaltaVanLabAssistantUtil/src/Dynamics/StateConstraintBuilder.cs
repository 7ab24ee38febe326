/*
 * Builds paired initial-state and final-state constraint matrices by feeding every constraint to
 * two parallel builders, so row k of both matrices belongs to the same constraint. A one-sided
 * constraint gets a zero row on the other side, which keeps the row counts equal.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	class StateConstraintBuilder {
		public readonly int Width;

		SparseEquationSetBuilder m_initialBuilder;
		SparseEquationSetBuilder m_finalBuilder;

		/// <summary>
		/// Created on first use; the builders copy its entries, so one zero array serves every
		/// one-sided row.
		/// </summary>
		double[] nullArray;

		internal StateConstraintBuilder(int width) {
			Width = width;
			m_initialBuilder = new SparseEquationSetBuilder(width);
			m_finalBuilder = new SparseEquationSetBuilder(width);
		}

		internal void Begin() {
			m_initialBuilder.Begin();
			m_finalBuilder.Begin();
		}

		internal void AppendEquation(double[] initialCoeffs, double[] finalCoeffs) {
			m_initialBuilder.AppendEquation(initialCoeffs);
			m_finalBuilder.AppendEquation(finalCoeffs);
		}

		internal void AppendInitialConstraint(double[] initialCoeffs) {
			if(nullArray == null) {
				nullArray = new double[Width];
			}
			AppendEquation(initialCoeffs, nullArray);
		}

		internal void AppendFinalConstraint(double[] finalCoeffs) {
			if (nullArray == null) {
				nullArray = new double[Width];
			}
			AppendEquation(nullArray, finalCoeffs);
		}

		internal StateConstraints End() {
			SimpleSparseMatrix initialEqs = m_initialBuilder.End();
			SimpleSparseMatrix finalEqs = m_finalBuilder.End();

			return new StateConstraints(initialEqs, finalEqs);
		}
	}
}
