/*
 * Fits a linear step model to a history representer built by the factory. It first estimates a
 * time constant from the impulse response, which sets the fractal noise time scale and caps the
 * number of samples. It then drives a fresh representer with that noise. For each output variable
 * it least-squares fits the output change, less the input term, against the previous output
 * vector, which gives rows of A, with D taken from a unit input step.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Regulation
{
	using GaltaVan.Util.StdMath;

	internal class AgingMatrixCalculator
	{
		internal AgingMatrixCalculator(IHistoryId idHistory, IHistoryRepFactory historyRepFactory)
		{
			m_idHistory = idHistory;
			m_historyRepFactory = historyRepFactory;
		}

		/// <summary>
		/// Feeds an impulse and tracks each variable's peak magnitude. It stops at the first step
		/// where all but at most one variable have fallen below half their peak, and returns twice
		/// that step count. Stopping at step 3 gives 6. With one variable the test holds at step 0,
		/// giving 0.
		/// </summary>
		double EstimateMaxTimeConstant()
		{
			IHistoryRepresenter historyRepresenter = m_historyRepFactory.Create(m_idHistory);
			int            numVariables       = historyRepresenter.CalculateUnitResponse().Length;
			double[]       mags           = new double[numVariables];

			int terminatingTimeConstant;
			for (terminatingTimeConstant = 0;; terminatingTimeConstant++) {
				// Impulse input: one on the first step, zero afterwards.
				double input = terminatingTimeConstant == 0 ? 1 : 0;
				double[] val = historyRepresenter.Input(input);

				int numTerminated = 0;
				for (int varIx = 0; varIx < val.Length; varIx++) {
					double magnitude = Math.Abs(val[varIx]);
					if (magnitude > mags[varIx]) mags[varIx] = magnitude;

					// First check if the system response is down to half, thus settling on the terminating time constant.
					if (magnitude < 0.5 * mags[varIx])
						numTerminated++;
				}
				if (numTerminated >= val.Length - 1)
					break;
			}

			return terminatingTimeConstant * 2;
		}

		INoiseGenerator CreateNoiseGenerator(int seed)
		{
			// Create noise generator
			double maxTimeConstant = EstimateMaxTimeConstant();
			return new FractalNoiseGenerator(1, maxTimeConstant, 1);
		}

		internal HistoryRepMatrixRep Calculate(int numSamplesPerVariable, int seed)
		{
			IHistoryRepresenter historyRepresenter = m_historyRepFactory.Create(m_idHistory);
			int            numVariables           = historyRepresenter.CalculateUnitResponse().Length;
			double         maxTimeConstant        = EstimateMaxTimeConstant();
			int            totalSamples           = numVariables * numVariables;
			// Uses the smaller of numVariables² × samples per variable and ten time constants.
			// With 2 variables, 100 per variable and a time constant of 6, the choice is min(400,
			// 60), so 60 samples.
			double         dampList               = Math.Min(totalSamples * numSamplesPerVariable, maxTimeConstant * MaxTimeConstantIterations);
			int            totalNumSamples        = (int)Math.Ceiling(dampList);
			INoiseGenerator noiseGenerator        = CreateNoiseGenerator(seed);

			// These two Input calls also advance the representer. Their difference, the response
			// change caused by one unit input step, becomes D.
			double[] variable1 = (double[])historyRepresenter.Input(0.0).Clone();
			double[] variable2 = (double[])historyRepresenter.Input(1.0).Clone();
			double[] b0Vector = new double[numVariables];
			for (int varIx = 0; varIx < numVariables; varIx++) {
				b0Vector[varIx] = variable2[varIx] - variable1[varIx];
			}

			LeastSquareFitter[] fitters = new LeastSquareFitter[numVariables];
			for (int fitIx = 0; fitIx < fitters.Length; fitIx++) {
				fitters[fitIx] = new LeastSquareFitter(numVariables);
			}

			double[] deltaOut = new double[numVariables];
			// We start in a loop
			for (int n = 0; n < totalNumSamples; ++n) {
				double variance = noiseGenerator.Evaluate(n);
				double[] response = historyRepresenter.Input(variance);

				for (int varIx = 0; varIx < numVariables; varIx++) {
					// Removes the previous output and the direct input term. The remainder is
					// regressed on the previous output vector.
					deltaOut[varIx] = response[varIx] - variable2[varIx] - b0Vector[varIx] * variance;
				}
				for (int varIx = 0; varIx < numVariables; varIx++) {
					fitters[varIx].addLine(variable2, deltaOut[varIx]);
				}

				// variable2 now holds this response as the previous output for the next sample.
				Array.Copy(response, variable2, numVariables);
			}

			double[,] result = new double[numVariables, numVariables];
			for (int row = 0; row < numVariables; row++) {
				double[] coefficients = fitters[row].solve();
				// A fitter that cannot solve its row fails the whole calculation.
				if (coefficients == null)
					throw new CalculationFailedException();
				for (int col = 0; col < numVariables; col++) {
					result[row, col] = coefficients[col];
				}
			}

			return new HistoryRepMatrixRep(b0Vector, result);
		}

		internal HistoryRepMatrixRep Calculate()
		{
			// Default sample count and a fixed seed.
			return Calculate(  DEFAULT_SAMPLES_PER_VARIABLE, 1234);
		}

		const int DEFAULT_SAMPLES_PER_VARIABLE = 100;
		const double MaxTimeConstantIterations = 10.0;

		readonly IHistoryId   m_idHistory;
		readonly IHistoryRepFactory m_historyRepFactory;
	}

	public class HistoryRepMatrixRep
	{
		public readonly double[] D;
		public readonly double[,] A;

		public HistoryRepMatrixRep(double[] d, double[,] a)
		{
			D = d;
			A = a;
		}

	}
}
