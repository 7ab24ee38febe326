/*
 * Sets up block matrices over an algebra of (N+1) by (N+1) sparse matrices, N being the total
 * number of history representation entries. The constructor checks that the output counts agree
 * and that all correlation solutions share one HistorySetRepSpecs, then builds the blocks A, R and
 * C and a zero state P. Each Input call turns the source values into their history representation
 * S and adds (A + C·R)·P + C·R·S to P.
 */
using System;

using NUnit.Framework;

namespace GaltaVan.LabAssistant.Util.Regulation {
	class RegulationPredictor {
		// Signals * samples representing combinations of the inputs 
		private readonly HistoryCorrelationSolution[] m_correlationSolutions;
		// Signals * samples representing combinatoins of the feedback signals
		private readonly double[,] m_regulationParameters;

		private readonly HistorySetRepSpecs m_historySetRepSpecs;

		private readonly int m_numSources;
		private readonly int m_numOutputs;

		// Should not be per output, else the noise cannot be correlated correctly
		// Furthermore, feedback time must be equal for all outputs

		private MultiHistoryRepresenter m_sourceHistoryRepresenter;
		private int m_numRepEntriesTotal;

		private readonly SparseAlgebra<SimpleSparseMatrix> m_sparseAlgebra;
		private readonly GenericSparseMatrixContext<SimpleSparseMatrix> m_matrixContext;
		private readonly int m_algebraMatrixSize;
		private readonly SimpleSparseMatrix m_algebraIdentity;

		private GenericMatrix<SimpleSparseMatrix> m_A;
		private GenericMatrix<SimpleSparseMatrix> m_R;
		private GenericMatrix<SimpleSparseMatrix> m_C;
		private GenericMatrix<SimpleSparseMatrix> m_P;

		internal RegulationPredictor(HistoryCorrelationSolution[] correlationSolutions, double[,] regulationParameters) {
			m_correlationSolutions = correlationSolutions;
			m_regulationParameters = (double[,])regulationParameters.Clone();

			m_numOutputs = regulationParameters.GetLength(0);
			if (m_correlationSolutions.Length != m_numOutputs) {
				throw new ArgumentException("Number of outputs must match");
			}

			m_historySetRepSpecs = correlationSolutions[0].HistorySetRepSpecs;
			for (int i = 1; i < correlationSolutions.Length; i++) {
				if (correlationSolutions[i].HistorySetRepSpecs != m_historySetRepSpecs) {
					throw new ArgumentException("All correlationSolutions must have the same HistorySetRepSpecs");
				}
			}
			m_numSources = m_historySetRepSpecs.IdHistories.Length;

			if (m_numOutputs == 0) {
				throw new ArgumentException("The number of output signals must currently be greater than zero");
			}

			// This is actually more or less unnecessary, as long as we are using AgingSets
			// maybe some day we will be able to do history analysis of some other
			// processes, at that day we will need this...
			m_sourceHistoryRepresenter = new MultiHistoryRepresenter(m_historySetRepSpecs.IdHistories, m_historySetRepSpecs.HistoryRepFactory);
			m_numRepEntriesTotal = m_historySetRepSpecs.NumRepEntriesTotal;

			// The parameter matrix must hold exactly one column per representation entry in total.
			Assert.IsTrue(m_numRepEntriesTotal == m_regulationParameters.GetLength(1));

			HistorySetRepMatrixRep repMatrixRep = GetRepMatrixRep();

			// Each block has one leading row and column beyond the N representation entries, where
			// CreatePredictor puts a 1 and the correlation vector; 3 entries give 4 by 4 blocks.
			m_algebraMatrixSize = m_numRepEntriesTotal + 1;
			m_algebraIdentity = SimpleSparseMatrix.CreateIdentity(m_algebraMatrixSize);

			m_sparseAlgebra = null;
			m_matrixContext = new GenericSparseMatrixContext<SimpleSparseMatrix>(m_sparseAlgebra);

			// Every scalar of the representation's A and of the regulation parameters becomes that
			// scalar times the block identity.
			m_A = MultiplyDirect(repMatrixRep.A, m_algebraIdentity);
			m_R = MultiplyDirect(regulationParameters, m_algebraIdentity);

			// One predictor block per output, placed on a block diagonal below.
			SimpleSparseMatrix[] cDiags = new SimpleSparseMatrix[m_numOutputs];
			for (int i = 0; i < cDiags.Length; i++) {
				cDiags[i] = CreatePredictor(m_correlationSolutions[i]);
			}

			GenericMatrix<SimpleSparseMatrix> repD = MultiplyDirect(repMatrixRep.D, m_algebraIdentity);
			m_C = repD * m_matrixContext.CreateDiagonal(cDiags);
			// The state starts as an N by 1 column of zero blocks.
			m_P = m_matrixContext.CreateZero(m_numRepEntriesTotal, 1);
		}

		private HistorySetRepMatrixRep GetRepMatrixRep() {
			AgingSetMatrixCalculator matrixCalculator = new AgingSetMatrixCalculator(m_historySetRepSpecs);
			return matrixCalculator.Calculate();
		}

		/// <summary>
		/// Block layout: 1 in the corner, the correlation vector along the first row and first
		/// column, and the square root of the solution's equation matrix in the lower right.
		/// Example with N = 2 and correlation (c0, c1): row 0 is (1, c0, c1), and rows 1 and 2
		/// start with c0 and c1.
		/// </summary>
		private SimpleSparseMatrix CreatePredictor(HistoryCorrelationSolution corrSolution) {
			Assert.IsTrue(m_algebraMatrixSize == m_numRepEntriesTotal + 1);
			double[,] vals = new double[m_algebraMatrixSize, m_algebraMatrixSize];
			vals[0, 0] = 1;

			double[,] corrSqrt = MatrixSquareRootCalculator.CalculateSquareRootSPDM(corrSolution.EquationMatrix);

			for (int i = 0; i < m_numRepEntriesTotal; i++) {
				vals[0, i + 1] = corrSolution.Correlation[i];
				vals[i + 1, 0] = corrSolution.Correlation[i];
				for (int j = 0; j < m_numRepEntriesTotal; j++) {
					vals[i + 1, j + 1] = corrSqrt[i, j];
				}
			}
			return new SimpleSparseMatrix(vals);
		}

		/// <summary>
		/// Replaces every scalar of op1 by that scalar times op2, giving a grid of blocks shaped
		/// like op1, as in a Kronecker product; a 2 by 3 op1 gives 2 by 3 blocks.
		/// </summary>
		private GenericSparseMatrix<SimpleSparseMatrix> MultiplyDirect(double[,] op1, SimpleSparseMatrix op2) {
			int op1Height = op1.GetLength(0);
			int op1Width = op1.GetLength(1);

			SimpleSparseMatrix[,] products = new SimpleSparseMatrix[op1Height, op1Width];
			for (int i = 0; i < op1Height; i++) {
				for (int j = 0; j < op1Width; j++) {
					products[i, j] = op1[i, j] * op2;
				}
			}

			return m_matrixContext.Create(products);
		}

		/// <summary>
		/// Turns a vector into a one-column array so MultiplyDirect can lift it into a column of
		/// blocks.
		/// </summary>
		private static double[,] CreateColumnMatrix(double[] column) {
			int height = column.Length;
			double[,] matrix = new double[height, 1];
			for (int i = 0; i < height; i++) {
				matrix[i, 0] = column[i];
			}
			return matrix;
		}

		/// <summary>
		/// Throws ArgumentException unless there is exactly one source value per history.
		/// </summary>
		internal ScalarPrediction[] Input(double[] sources) {
			if (sources.Length != m_numSources) {
				throw new ArgumentException("The number of sources did not match the number of histories", "sources");
			}

			double[] sourceRepresentation = m_sourceHistoryRepresenter.Input(sources);

			// The source column enters through the same C·R product that also acts on P.
			GenericMatrix<SimpleSparseMatrix> deltaP = (m_A + m_C * m_R) * m_P + m_C * m_R * MultiplyDirect(CreateColumnMatrix(sourceRepresentation), m_algebraIdentity);
			// Adds the step to the stored state, so each call builds on all earlier calls.
			m_P = m_P + deltaP;

			return null;
		}
	}

	/// <summary>
	/// Pairs a predicted value with its variance.
	/// </summary>
	public struct ScalarPrediction {
		public readonly double Value;
		/// <summary>
		/// The estimated squared standard deviation of the prediction
		/// </summary>
		public readonly double SquareStdDev;

		public ScalarPrediction(double value, double squareStdDev) {
			Value = value;
			SquareStdDev = squareStdDev;
		}
	}
}
