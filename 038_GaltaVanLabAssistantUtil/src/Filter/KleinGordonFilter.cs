using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.Util.NetMath;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Util.Filter
{
	/// <summary>
	/// Class implementing a lowpass filter based on an identity in the theory of the Klein-Gordon equation.
	/// </summary>
	public class KleinGordonFilter
	{

		private KGMethod m_method = KGMethod.ExpSolve;
		public KleinGordonFilter()
		{
		}

		public KGMethod Method
		{
			get { return m_method; }
			set { m_method = value; }
		}

		/// <summary>
		/// Filter data
		/// </summary>
		/// <param name="source">The input data</param>
		/// <param name="filterWidth">Width of the triangular smoothing function. Must be positive</param>
		private TableRawData FilterByExpSolve(TableRawData source, double filterWidth)
		{
			// Only the sign is checked; a zero width would divide by zero below, and a negative
			// one would turn the exponentials into growth.
			if (filterWidth <= 0)
				throw new ArgumentException("Filter width must be positive", "filterWidth");

			// In the derivation writeup, D is given in terms of a width defined
			// as the distance between the two turning points. Define also
			// a "half-width" equal to half of the width.
			// We should really use the full width w in the formulas below,
			// but we use the half-width h=w/2. This has the same effect as
			// using 1/D = w/2 = h under the true definition D = 2/w.
			double D_invert = 1.0 / (filterWidth / 2);

			double[,] matrix = new double[2, 2];
			matrix[0, 1] = 1.0 * D_invert;
			matrix[1, 0] = 1.0 * D_invert;
			NetMatrixUtilities m_utils = new NetMatrixUtilities();
			double[,] matrixOrigBase = new double[2, 2];
			double[] eigenValues = new double[2];
			double[,] matrixUsed = new double[2, 2];
			bool success = m_utils.Diagonalize(matrix, matrixOrigBase, eigenValues, matrixUsed);

			// ensure that the matrix diagonalizes
			if (success == false) {
				throw new CalculationFailedException("Failed to diagonalize matrix. Invalid filterWidth?");
			}


			// The first eigenvalue is taken as the decay length; a zero eigenvalue would make sxx
			// infinite.
			double sxx = -1.0 / eigenValues[0];

			// these are the D's in the associated first-order equation, sxx = a/(d(da+1)) and syy = a/(1-da)
			// but since we are solving a second-order ODE (K-G) we only need sxx

			double D = Math.Abs(sxx);
			

			double[] time = source.TimeData;
			double[] data = source.YDatas[0];
			// alog is the decay rate per time unit used by both exponential sweeps below.
			double alog = 1.0 / D;
			double[] integralXPlus = new double[source.Count];
			double integralAccumulatedPlus = 0;

			// We now form the convolution transform with X+.
			for (int i = 1; i < source.Count; ++i) {
				double dt = time[i] - time[i-1];
				double avg = 0.5 * (data[i] + data[i-1]);
				double e2 = Math.Exp(-dt*alog);
				integralAccumulatedPlus *= e2;
				integralAccumulatedPlus += avg * (1.0 - e2);
				integralXPlus[i] = integralAccumulatedPlus;
			}

			double[] integralXMinus = new double[source.Count];
			double integralAccumulatedMinus = 0;

			// Then with X-
			for (int i = source.Count - 2; i >= 0; --i) {
				double dt = time[i+1] - time[i];
				double avg = 0.5 * (data[i+1] + data[i]);
				double e2 = Math.Exp(-dt*alog);
				integralAccumulatedMinus *= e2;
				integralAccumulatedMinus += avg * (1.0 - e2);
				integralXMinus[i] = -integralAccumulatedMinus;
			}

			double[] dataHatHat = new double[source.Count];
			for (int i = 0; i < source.Count; ++i) {
				dataHatHat[i] = -matrixUsed[0, 0] * integralXPlus[i] * matrixOrigBase[0, 1] - matrixUsed[0, 1] * integralXMinus[i] * matrixOrigBase[1, 1];
			}

			// The end slopes read indices 0, 1 and the last two, so at least two samples with
			// distinct times are required, or the division gives NaN or infinity.
			double slopePlus = (dataHatHat[1] - dataHatHat[0]) / (time[1] - time[0]);
			int nStore = dataHatHat.Length - 1;
			double slopeMinus = (dataHatHat[nStore] - dataHatHat[nStore - 1]) / (time[nStore] - time[nStore - 1]);

			double T = time[nStore] - time[0];

			// The boundary system couples the two decaying exponentials; over a long span T their
			// cross terms vanish and the rows decouple.
			double B11 = -alog;
			double B12 = -alog*Math.Exp(-T*alog);
			double B21 = alog * Math.Exp(-T*alog);
			double B22 = alog;

			double[,] Matrix = new double[2, 2];
			Matrix[0, 0] = B11;
			Matrix[0, 1] = B21;
			Matrix[1, 0] = B12;
			Matrix[1, 1] = B22;

			double[] vecB = new double[2];
			vecB[0] = -slopePlus;
			vecB[1] = -slopeMinus;

			double[] multipliers = new double[2];
			// The multipliers add exponentials anchored at each end so that the end slopes of the
			// output are corrected.
			m_utils.Solve(Matrix, vecB, multipliers);

			double XPlus0Mult = multipliers[0];
			double XMinusEndMult = multipliers[1];

			double[] modifiedData = new double[dataHatHat.Length];

			double t0 = time[0];
			double tEnd = time[nStore];
			for (int i = 0; i < modifiedData.Length; ++i) {

				double tm = time[i];

				double xPlus = Math.Exp(-(tm-t0)*alog);
				double xMinusEnd = Math.Exp(-(tEnd-tm)*alog);

				modifiedData[i] = dataHatHat[i] + XPlus0Mult * xPlus + XMinusEndMult * xMinusEnd;
			}

			double[][] dataNow = new double[1][];
			dataNow[0] = modifiedData;

			// Only the first data column is filtered and returned; any other columns of the source
			// are dropped.
			return new TableRawData(time, dataNow, source.ConnectData);
		}

		/// <summary>
		/// Filter by least square method
		/// </summary>
		/// <param name="source">The input data</param>
		/// <param name="filterWidth">Width of the triangular smoothing function. Must be positive</param>
		private TableRawData FilterByLeastSquareFit(TableRawData source, double filterWidth)
		{
			int length = source.TimeData.Length;
			LeastSquareFitter fitter = new LeastSquareFitter(length, true);

			double[] vector = new double[length];

			double[] T = source.TimeData;
			double[] Y = source.YDatas[0];

			double halfWidth = filterWidth / 2.0;

			// Each sample adds a data row weighted by half the spacing to its neighbours, and a
			// smoothness row tying it to the next sample.
			for (int t = 0; t < length; ++t) {
				
				double level = Y[t];
				double time = T[t];

				double Dm = 0;

				if (t+1 < length) {

					double dp = T[t+1] - time;

					Dm += dp;

					// The difference row scaled by halfWidth/dp penalises slope; wider filters
					// penalise it more.
					double y1 = halfWidth/dp;
					vector[t+1] -= y1;
					vector[t] += y1;
					fitter.addLine(vector, 0, dp, false);
					// The shared vector is cleared after each row so later rows start from zeros.
					vector[t] = 0;
					vector[t+1] = 0;
					
				}
				if (t > 0) {
					double dp = time - T[t-1];
					Dm += dp;
				}

				double Dtot = Dm * 0.5;

				vector[t] = 1;
				fitter.addLine(vector, level, Dtot, false);
				vector[t] = 0;
			}

			double[] solutions = fitter.solve();

			// The result keeps the raw input as a second column next to the fitted values.
			return new TableRawData(
				source.TimeData, 
				new double[][]{ solutions, source.YDatas[0] }, 
				source.ConnectData);
		}

		public TableRawData Filter(TableRawData source, double filterWidth)
		{
			// Any method other than ExpSolve falls through to the least-squares fit.
			if (m_method == KGMethod.ExpSolve)
				return FilterByExpSolve(source, filterWidth);
			else
				return FilterByLeastSquareFit(source, filterWidth);
		}

		public enum KGMethod  { LeastSquareFit, ExpSolve }
	}
}
