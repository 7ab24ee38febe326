using System;

using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Analysis.Balance.History;
using CalorimeterCommon;

namespace GaltaVan.LabAssistant.Analysis.Balance {

    /// <summary>
    /// Implements a linear least squares solution to the balance
    /// calculation.
    /// </summary>
    public class MultiBalanceCalculator : BalanceCalculatorBase {

        /// <summary>
        /// Sources are cloned on construction, so later changes to the caller's array do not alter
        /// which sources are fitted.
        /// </summary>
        private readonly QuantifiedCalorimeterBalanceSourceData[] m_sources;

        private readonly double? m_upperTimeConstant;
        private readonly SourceMatrix[] m_sourceMatrices;
        private readonly double m_signalScale;

        #region Construction 
        public MultiBalanceCalculator(
            QuantifiedCalorimeterBalanceSourceData[] sources,
            double? upperTimeConstant) {
            m_sources = (QuantifiedCalorimeterBalanceSourceData[]) sources.Clone();
            m_upperTimeConstant = upperTimeConstant;

            // Matrices are built once here and reused by every fit, so all calculations see the
            // same rows and the same scale.
            m_sourceMatrices = new SourceMatrix[m_sources.Length];

            double maxNorm = 0;

            for (var i = 0; i < m_sourceMatrices.Length; i++) {
                SourceMatrix matrix = BuildSourceMatrix(m_sources[i].Source, m_upperTimeConstant);
                double norm = CalculateSideBNorm(matrix);
                maxNorm = Math.Max(norm, maxNorm);
                m_sourceMatrices[i] = matrix;
            }

            // Scales every signal and temperature so the largest side-B norm becomes 1. If every
            // norm is 0, maxNorm stays 0 and the scale is infinite.
            m_signalScale = 1.0/maxNorm;
        }

        // Internal constructor, used for testing.
        internal MultiBalanceCalculator(
            QuantifiedCalorimeterBalanceSourceData[] sources) : this(sources, null) {}
        #endregion
        #region Optimal Convolution
        /// <summary>
        /// Calculates the convolution that minimizes the variance when no
        /// sample is present. The convolution is kept in the lower part of
        /// the returned result vector. 
        /// <para>Note: numSkippedEntries must be equal to for both calculations 
        /// of the optimal convolution and the cancellation.</para>
        /// <para>Note: interval must be equal for both calculations 
        /// of the optimal convolution and the cancellation.</para>
        /// </summary>
        /// <param name="numEntries"></param>
        /// <param name="interval"></param>
        /// <param name="numSkippedEntries">
        ///   The number of first intervals ignored when calculating 
        ///   least squares fit. Used to avoid heating at startup to
        ///   influence the calculation of the convolution that minimizes
        ///   the temperature and temperature source terms.
        /// </param>
        /// <param name="abortQuerier"></param>
        /// <returns></returns>
        private double[] CalculateOptimalConvolution(
			int numEntries, 
			double interval, 
			int numSkippedEntries, 
			IAbortQuerier abortQuerier) {

            // With numEntries 3 and two sources there are 3*2 + 2*2 = 10 unknowns: two convolution
            // blocks of 3, then a constant and a linear term for each source.
            int numSources = m_sources.Length;

            // The solution will cosist of two blocks:
            // * one for the convolution (temperature signals),
            //   which has numEntries elements.
            // * one for the temperature source terms, which
            //   2 elements each. The first one for the temperature
            //   source terms that is the same for all sources, and
            //   the second is specific for this source.
            int numVariables = numEntries * 2 + 2*numSources;

            var fitter = new LeastSquareFitter(numVariables);
            var line = new double[numVariables];

            for (int sourceIndex = 0; sourceIndex < m_sources.Length; sourceIndex++) {
                QuantifiedCalorimeterBalanceSourceData sourceData =
                    m_sources[sourceIndex];
                SourceMatrix matrix = m_sourceMatrices[sourceIndex];
                int numRows = matrix.NumRows;
                double[,] data = matrix.Data;

                double amount = sourceData.Amount;

                // Row 0 is the baseline. Signal and temperature are taken relative to it, so
                // constant offsets do not enter the convolution.
                double zeroSignal = data[0, 0];
                double zeroTemp = data[0, 1];

                // A new convolver per source keeps one source's temperature history from leaking
                // into the next source's rows.
                var convolver =
                    new SlidingBumpHistoryRep(numEntries, interval, false);

                // Clear the input and output values to avoid
                // any data for a previous source to be incorrectly used.
                for (int i = 0; i < line.Length; i++) {
                    line[i] = 0;
                }

                // index of the variable for the source temperature term
                // that is specific for this material
                int sourceIndexLine = numEntries*2+sourceIndex*2;

                for (int i = 0; i < numRows; i++) {
                    double signal = (data[i, 0] - zeroSignal)*m_signalScale;

                    double temp = (data[i, 1] - zeroTemp)*m_signalScale;

                    // The convolver must see every row, skipped ones included, so its history is
                    // filled before the first fitted row.
                    double[] convSignals = convolver.Input(temp);

                    if (i >=numSkippedEntries) {
                        // Input the convolved signal into the fitter
                        for (int convIndex = 0;
                             convIndex < convSignals.Length;
                             convIndex++) {

                            double convSignal = convSignals[convIndex];

                            line[convIndex] = convSignal;
                            // The upper block multiplies by the amount. Its coefficients are the
                            // per-amount convolution that OptimizeCancellation later reads at
                            // offset numEntries.
                            line[convIndex + numEntries] = convSignal*amount;

                        }
                        // Only this source's constant and linear columns are set. Other sources'
                        // columns stay 0 from the clear above, giving each source its own offset
                        // terms.
                        line[sourceIndexLine] = 1;
                        line[sourceIndexLine+1] = data[i, 2];

                        fitter.addLine(line, signal);
                    }
                }

				if (abortQuerier != null && abortQuerier.ShouldAbort) {
					throw new CalculationInterruptedException();
				}
            }

            // The result can be null, for example when the fitter cannot solve.
            // CalculateIdealAmount checks for that and returns NaN.
            double[] result = fitter.solve();

            return result;

        }
        #endregion
        #region Optimize Cancellation
        /// <summary>
        /// Returns NaN when there are no sources, since 0/0 is NaN.
        /// </summary>
        private double CalculateAverageAmount() {
            double result = 0;

            for (int i = 0; i < m_sources.Length; i++) {
                result += m_sources[i].Amount;
            }

            return result/m_sources.Length;
        }

        /// <summary>
        /// Calculates the cancellation constant that cancels temperature
        /// signals with the specified convolution while minimizing 
        /// the squared sum of the remaining balance signal.
        /// </summary>
        /// <param name="numEntries"></param>
        /// <param name="interval"></param>
        /// <param name="numSkippedEntries"></param>
        /// <param name="optimalConvolution"></param>
        /// <param name="weightCalculator"></param>
        /// <param name="abortQuerier"></param>
        /// <returns></returns>
        private double OptimizeCancellation(
            int numEntries,
            double interval,
            int numSkippedEntries,
            double[] optimalConvolution,
            WeightCalculator weightCalculator,
			IAbortQuerier abortQuerier) {

            int numSources = m_sources.Length;

            // The result will cosist of two blocks:
            // * one for the amount, just one element.
            // * one for the temperature source terms, 2 elements each.
            //   The first one for the temperature
            //   source terms that is the same for all sources, and
            //   the second is specific for this source.
            int numVariables = 1 + 2 * numSources;

            // The one unknown at index 0 is the amount. The rest are a constant and a linear term
            // per source, so with two sources there are 1 + 2*2 = 5.
            var fitter = new LeastSquareFitter(numVariables);
            var line = new double[numVariables];

            for (int sourceIndex = 0; sourceIndex < m_sources.Length; sourceIndex++) {
				QuantifiedCalorimeterBalanceSourceData sourceData =
					m_sources[sourceIndex];
				SourceMatrix matrix = m_sourceMatrices[sourceIndex];
				int numRows = matrix.NumRows;
				double[,] data = matrix.Data;

				double amount = sourceData.Amount;
				double zeroSignal = data[0, 0];
				double zeroTemp = data[0, 1];


				var convolver =
	                new SlidingBumpHistoryRep(numEntries, interval, false);

                // index of the variable for the source temperature term
                // that is specific for this material
                int sourceIndexLine = 1 + sourceIndex * 2;

                // With no calculator every source weighs 1, which gives the plain unweighted fit.
                double weight = (weightCalculator != null) ? 
                    weightCalculator(sourceData.Amount) : 1;

                // Clear the input and output values to avoid
                // any data for a previous source to be incorrectly used.
                for (int i = 0; i < line.Length; i++) {
                    line[i] = 0;
                }

                for (int i = 0; i < numRows; i++) {
                    double signal = (data[i, 0] - zeroSignal)*m_signalScale;
                    double temp = (data[i, 1] - zeroTemp) * m_signalScale;

                    double[] convSignals = convolver.Input(temp);

                    if (i >= numSkippedEntries) {
                        // Calculate the inner product of the convoluted 
                        // temp signal with the optimal convolution.
                        double convSignal = 0;
                        for (int convIndex = 0;
                             convIndex < convSignals.Length;
                             convIndex++) {
                            double convSignalValue = convSignals[convIndex];
                            // Only the upper, amount-scaled half of the convolution is used,
                            // matching the layout in CalculateOptimalConvolution.
                            convSignal +=
                                convSignalValue*optimalConvolution[convIndex + numEntries];
                        }

                        // Calculate the value (fitter) line.
                        double fitterValue = (signal - convSignal*amount);

                        // The row and its target are both multiplied by the weight, so a weight of
                        // 0 removes the row's influence on the amount.
                        line[0] = convSignal*weight;
                        line[sourceIndexLine] = 1;
                        line[sourceIndexLine+1] = data[i, 2];

                        // The target is the negated residual, so the fitted amount is the one
                        // whose convolved temperature term best cancels what remains of the
                        // signal.
                        fitter.addLine(line, -fitterValue*weight);
                    }
                }

				if (abortQuerier != null && abortQuerier.ShouldAbort) {
					throw new CalculationInterruptedException();
				}
            }

            double[] result = fitter.solve();

            // A failed solve gives NaN rather than an exception, and callers pass that on.
            if (result == null) {
                return Double.NaN;
            }

            return result[0];
        }
        #endregion
        #region Standard Deviation
        /// <summary>
        /// Calculates the standard deviation in a single column
        /// 0 signal, 1 temperature.
        /// </summary>
        /// <param name="numSkippedEntries"></param>
        /// <param name="indexSource"></param>
        /// <param name="matrix"></param>
        /// <param name="indexColumn"></param>
        /// <returns></returns>
        private double CalculateStdDev(
            int numSkippedEntries,
            int indexSource,
			SourceMatrix matrix,
            int indexColumn,
			IAbortQuerier abortQuerier) {

            var fitter = new LeastSquareFitter(2);
            var line = new double[2];
            // The linear regressor always comes from the source's own matrix, column 2, even when
            // matrix is a derived one. The two must have at least as many rows.
            SourceMatrix sourceMatrix = m_sourceMatrices[indexSource];

            int numRows = matrix.NumRows;
			double[,] sourceData = sourceMatrix.Data;
            double[,] data = matrix.Data;


            // Row 0 is the baseline. In derived matrices row 0 may lie in the skipped range and
            // hold 0.
            double zeroValue = data[0, indexColumn];

            for (int i = 0; i < numRows; i++) {
                double value = data[i, indexColumn] - zeroValue;

                if (i >= numSkippedEntries) {
                    line[0] = 1;
                    line[1] = sourceData[i, 2];

                    fitter.addLine(line, value);
                }
            }

            double[] solution = fitter.solve();

            if (solution == null) {
                return Double.NaN;
            }

            // now use the solution to calculate the std dev
            double constant = solution[0];
            double lincoef = solution[1];
            double dev = 0;
            int n = 0;

			for (int i = 0; i < numRows; i++) {
				if (i >= numSkippedEntries) {
					double value = data[i, indexColumn] - zeroValue;

					double fitValue = value - constant -
										 lincoef*sourceData[i, 2];

					dev += fitValue*fitValue;
                    n += 1;
				}
			}

            // The RMS of the residuals after removing a constant and a linear term. If every row
            // is skipped, n is 0 and the result is NaN.
            double devFinal = Math.Sqrt(dev / n);

            return devFinal;
        }

        private double CalculateSourceStdDev(
            int numSkippedEntries,
            int indexSource,
			IAbortQuerier abortQuerier) {

            return CalculateStdDev(numSkippedEntries, indexSource, 
                m_sourceMatrices[indexSource], 0, abortQuerier);
        }

        private double CalculateLinStdDev(
            int numEntries,
            double interval,
            int numSkippedEntries,
            int indexSource,
            double[] optimalConvolution,
			IAbortQuerier abortQuerier) {

            SourceMatrix matrix = m_sourceMatrices[indexSource];

            int numRows = matrix.NumRows;
            double[,] data = matrix.Data;

            double zeroTemp = data[0, 1];

            var convolver =
                new SlidingBumpHistoryRep(numEntries, interval, false);

            // Rows before numSkippedEntries stay 0 and are ignored again by CalculateStdDev, since
            // the same skip count is passed.
            double[,] newData = new double[numRows,1];

            for (int i = 0; i < numRows; i++) {
                // Temperature here is unscaled, unlike in the fits, so the deviation is in raw
                // units.
                double temp = data[i, 1] - zeroTemp;

                double[] convSignals = convolver.Input(temp);

                if (i >= numSkippedEntries) {
                    // Calculate the inner product of the convolution 
                    // with the temperature signal.
                    double convSignal = 0;
                    for (int convIndex = 0;
                         convIndex < numEntries;
                         convIndex++) {
                        convSignal +=
                            convSignals[convIndex]*
                            optimalConvolution[convIndex + numEntries];
                    }

                    // set the calculated value in the new data.
                    newData[i, 0] =convSignal;
                }
            }

            var newMatrix = new SourceMatrix(
                matrix.TimeStart,
                matrix.DeltaTime,
                newData);

            var result = CalculateStdDev(
                numSkippedEntries,
                indexSource,
                newMatrix,
                0,
                abortQuerier);

            return result;

        }

        private double CalculateLinTermNorm(
            int numEntries,
            double interval,
            int numSkippedEntries,
            double[] optimalConvolution,
			IAbortQuerier abortQuerier) {

            double minDevFactor = Double.PositiveInfinity;
            double maxLinDev = 0;

            for (int i = 0; i < m_sourceMatrices.Length; i++) {
                double devFactor = CalculateSourceStdDev(
                    numSkippedEntries,
                    i,
					abortQuerier);

                double linDev = CalculateLinStdDev(
                    numEntries,
                    interval,
                    numSkippedEntries,
                    i,
                    optimalConvolution,
                    abortQuerier);

                minDevFactor = Math.Min(minDevFactor, devFactor);
                maxLinDev = Math.Max(maxLinDev, linDev);

				if (abortQuerier != null && abortQuerier.ShouldAbort) {
					throw new CalculationInterruptedException();
				}
            }

            // The smallest signal spread divided by the largest convolved temperature spread. It
            // sets the width of the Gaussian weight on amounts.
            double result = minDevFactor / maxLinDev;

            return result;
        }
        #endregion
        #region Weighted cancellation
        private delegate double WeightCalculator(double amount);

        private double OptimizeWeightedCancellation(
            int numEntries,
            double interval,
            int numSkippedEntries,
            double[] optimalConvolution,
			IAbortQuerier abortQuerier) {

            double solution =  OptimizeCancellation(
                    numEntries,
                    interval,
                    numSkippedEntries, 
                    optimalConvolution,
                    null,
					abortQuerier);

            if (Double.IsNaN(solution)) {
                return solution;
            }

            // The spread is taken once, from the unweighted solution, and kept fixed through the
            // iterations.
            double weightNorm = 
                CalculateLinTermNorm(numEntries, interval, numSkippedEntries,
                optimalConvolution, abortQuerier);

            double iterSolution = solution;

            WeightCalculator weightCalculator = null;
            // Runs a fixed 10 reweighting passes with no convergence test.
            for (int iter = 0; iter < 10; iter++) {
                int myNumEntries = numEntries;
                int myNumSkippedEntries = numSkippedEntries;
                double myInterval = interval;
                double[] myOptimalConvolution = optimalConvolution;
                if (weightCalculator == null) {
                    // The lambda captures iterSolution itself, so every pass weights around the
                    // latest solution. Sources with an amount one weightNorm away get a weight of
                    // exp(-1), about 0.37.
                    weightCalculator = (amount) => {
                        double z = (amount - iterSolution) / weightNorm;
                        var temp = Math.Exp(-z * z);
                        return temp;
                    };
                }
                solution = OptimizeCancellation(
                    myNumEntries,
                    myInterval,
                    myNumSkippedEntries,
                    myOptimalConvolution,
                    weightCalculator,
					abortQuerier);
                // A NaN from a failed solve is carried into the next pass's weights and is
                // returned.
                iterSolution = solution;

				if (abortQuerier != null && abortQuerier.ShouldAbort) {
					throw new CalculationInterruptedException();
				}
            }

            return iterSolution;
        }
        #endregion
        #region Special calculations, for calculating a correction factor.
        public double CalculateIdealAmount(
            int numEntries,
            double interval,
            bool weighted,
			IAbortQuerier abortQuerier) {

            // With interval 0.5 and numEntries 3 this skips ceil(0.25*2) = 1 row.
            int numSkippedEntries = 
                (int) Math.Ceiling(
                    Math.Pow(interval, numEntries-1)*2);
			
            try {
                double[] optimalConvolution =
                    CalculateOptimalConvolution(
                        numEntries, 
                        interval, 
                        numSkippedEntries,
						abortQuerier);

                if (optimalConvolution == null) {
                    return Double.NaN;
                }

                double solution;

                if (weighted) {
                    solution = OptimizeWeightedCancellation(
						numEntries,
						interval,
						numSkippedEntries,
						optimalConvolution,
						abortQuerier);
                } else {
                    solution = OptimizeCancellation(
						numEntries,
						interval,
						numSkippedEntries,
						optimalConvolution,
						null,
						abortQuerier);
                }

                return solution;
            } catch (CalculationInterruptedException) {
                return Double.NaN;
            }
		}
        #endregion
    }



}
