using System;
using System.Collections.Generic;

using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis
{
	// Fits
	//
	//   C + k*x
	//   C + A*exp(-(x-x0)/tau) + B*exp(-(x-x0)/tau2)                    Eternal
	//   C + A*(exp(-(x-x0)/tau) - exp(-(x-x0)/tau2))                    Pulse
	//   C + k*x + A*(exp(-(x-x0)/tau) - exp(-(x-x0)/tau2))              Pulse, sloped
	//
	// by setting k1 = -1/tau and k2 = -1/tau2.
	//
	// The amplitudes, C and k are fitted linearly by matrix solution, while k1, k2
	// (and x0 for pulses) are solved non-linearly. If k1 < k2 after the fit, k1 and
	// k2 are exchanged to keep k1 above k2.

	public class TwinExponentialFitter: FitterBase
	{
		private const double GuessingTauInterval = 2.0;
		private const double LogRndMagnitudeRange = 4.0;

		private readonly MultiNewtonRaphsonSolver m_nonLinGuessSolver = new MultiNewtonRaphsonSolver(5);
		private readonly MultiNewtonRaphsonSolver m_nonLinSolver = new MultiNewtonRaphsonSolver(15);


		private int m_returnVecSize;
		private double[] m_returnVec;
		private double[] m_tmpExpDataArray;

		// Having a linear fitter created is quite expensive. It pays to create
		// the three below beforehand.

		private readonly double[] m_tmpLine1 = new double[1];
		private readonly LeastSquareFitter m_linFitter1 = new LeastSquareFitter(1);
		private readonly double[] m_tmpLine2 = new double[2];
		private readonly LeastSquareFitter m_linFitter2 = new LeastSquareFitter(2);
		private readonly double[] m_tmpLine3 = new double[3];
		private readonly LeastSquareFitter m_linFitter3 = new LeastSquareFitter(3);

		/// <summary>
		/// The last C calculated using any of the internal Evaluate -functions.
		/// </summary>
		private double? m_lastC;

		/// <summary>
		/// The last k calculated using any of the internal Evaluate -functions.
		/// </summary>
		private double? m_lastk;

		/// <summary>
		/// The last A1 calculated using any of the internal Evaluate -functions.
		/// </summary>
		private double? m_lastA1;

		/// <summary>
		/// The last A2 calculated using any of the internal Evaluate -functions.
		/// </summary>
		private double? m_lastA2;

		/// <summary>
		/// Creates a fitter that uses the data given as argument. A reference
		/// is kept to the original buffers, which must remain unaltered until
		/// the end of use for this object.
		/// </summary>
		/// <param name="xSourceData">
		/// The x-values of the original curve
		/// </param>
		/// <param name="ySourceData">
		/// The y values of the original curve
		/// </param>
		/// <param name="nSourceData">
		/// The number of original data points
		/// </param>
		public TwinExponentialFitter( double[] xSourceData, double[] ySourceData, int nSourceData )
			: base( xSourceData, ySourceData, nSourceData )
		{
		}


		/// <summary>
		/// Called from InitiateFit to prepare the fit.
		/// </summary>
		/// <remarks>
		/// Lets the base class prepare the data delimitation, then expands
		/// some extra arrays that are local to this class.
		/// <para>
		/// Memory location are never de-allocated, just re-allocated if they
		/// are not large enough. This is to ensure that no heap fragmentation
		/// occurs during operation.
		/// </para>
		/// </remarks>
		/// <param name="xStart"></param>
		/// <param name="xEnd"></param>
		protected override void InitiateFit( double xStart, double xEnd )
		{
			base.InitiateFit( xStart, xEnd );

			int size = m_nData;

			// Make sure that the arrays m_retunVec and m_tmpExpDataArr are large enough to hold
			// all the data. We re-use these arrays instead of allocating new ones
			// each time, for better efficency.
			m_returnVecSize = size;
			// These buffers only grow, and they are reused by every evaluation, so no evaluator
			// may keep a returned ErrorVector past the next call.
			m_returnVec = ArraySizeHysteresis.EnsureSize( m_returnVec, size );
			m_tmpExpDataArray = ArraySizeHysteresis.EnsureSize( m_tmpExpDataArray, size * 2 );
		}

		


		private Line FitLine(double xStart, double xEnd)
		{
			// The line is stored relative to the first point in range, which keeps the intercept
			// numerically close to the data.
			double x0 = m_xData[m_indexStart];   // internal x origin, value is arbitrary

			m_linFitter2.beginFit();

			for (int i = 0; i < m_nData; ++i)
			{
				int indx = i + m_indexStart;

				double x = m_xData[indx];
				if (x < xStart || x > xEnd)   // skip points outside the interval
					continue;

				double y = m_yData[indx];

				double xdiff = x - x0;

				m_tmpLine2[0] = 1.0;
				m_tmpLine2[1] = xdiff;

				m_linFitter2.addLine(m_tmpLine2, y);
			}

			double[] solution = m_linFitter2.solve();
			if (solution == null)
				return null;

			double y0 = solution[0];
			double dydx = solution[1];

			return new Line(x0, y0, dydx);
		}

		private class X0AndTau
		{
			internal readonly double X0;
			internal readonly double Tau;

			internal X0AndTau(double x0, double tau)
			{
				X0 = x0;
				Tau = tau;
			}
		}


		private X0AndTau GuessX0AndTau(double xStart, double xEnd, bool sloped)
		{
			double intervalWidth = xEnd - xStart;
			int pulseFitLineFitDim = sloped ? 3 : 2;

			List<double> tauCandidates = new List<double>();
			List<LeastSquareFitter> lsfCandidates = new List<LeastSquareFitter>();

			do
			{
				// First is avgDeltaX. We go positive only
				int nTauCandidates = tauCandidates.Count;
				// Candidates double from the mean x spacing until one exceeds the interval width.
				// Example: spacing 0.1 and width 1 give 0.1, 0.2, 0.4, 0.8, 1.6.
				double tauGuess = m_avgDeltaX * Math.Pow(2, nTauCandidates);
				tauCandidates.Add(tauGuess);
				lsfCandidates.Add(new LeastSquareFitter(pulseFitLineFitDim));
			} while (tauCandidates[tauCandidates.Count - 1] <= intervalWidth);

			double x0 = m_xData[m_indexStart];

			double[] funLine = new double[pulseFitLineFitDim];

			for (int i = 0; i < m_nData; ++i)
			{
				int index = m_indexStart + i;
				double x = m_xData[index];
				double y = m_yData[index];

				funLine[0] = 1.0;
				funLine[1] = 0.0;

				if (sloped)
					funLine[2] = x - x0;

				for (int taui = 0; taui < tauCandidates.Count; ++taui)
				{
					lsfCandidates[taui].addLine(funLine, y);
				}
			}

			double[] expPart = new double[tauCandidates.Count];
			for (int taui = 0; taui < tauCandidates.Count; ++taui)
			{
				expPart[taui] = -1.0 / tauCandidates[taui];
			}


			double lowestSqError = Double.PositiveInfinity;
			int indexOfLowest = -1;
			int tauSolutionIndex = -1;

			double[] fun = new double[pulseFitLineFitDim];
			// This walks the start point backwards from the last point down to index 1. Each step
			// subtracts the constant-only row for that point and adds it back with its exponential
			// term, so the fitters always hold the model for the current start without rebuilding
			// it.
			int iy = m_nData;

			while (--iy > 0)
			{
				int index = m_indexStart + iy;
				double x = m_xData[index];
				double y = m_yData[index];
				double dx = x - x0;

				fun[0] = funLine[0] = 1.0;
				fun[1] = 0.0;
				if (sloped)
					fun[2] = funLine[2] = dx;

				for (int taui = 0; taui < tauCandidates.Count; ++taui)
				{
					LeastSquareFitter lsf = lsfCandidates[taui];
					lsf.subtractLine(fun, y);

					// Evaluate the contribution from changing the starting point one (the) step
					// including all the tau candidates
					double expContrib = Math.Exp(expPart[taui] * dx);
					funLine[1] = expContrib;

					lsf.addLine(funLine, y);
					LeastSquareFitter.RatedFit ratedFit = lsf.solveAndRate();

					if (ratedFit == null)
						continue;

					double sqError = ratedFit.squareError;
					if (sqError < lowestSqError)
					{
						lowestSqError = sqError;
						indexOfLowest = iy;
						tauSolutionIndex = taui;
					}
				}
			} // going down the array, one x at a time

			// The result stays -1 when no candidate fitter could be solved, for example when there
			// are too few points.
			if (indexOfLowest < 0)
				return null;

			double x0Result = m_xData[m_indexStart + indexOfLowest];
			double tauResult = tauCandidates[tauSolutionIndex];

			return new X0AndTau(x0Result, tauResult);
		}



		private double CalculateSingleExpK(double x0, double tauGuess, bool sloped)
		{
			SingleTauErrorFunction errFun = new SingleTauErrorFunction(this, x0, sloped);
			double k1 = -1 / tauGuess;

			double[] initialGuess = { k1 };
			// Convergence is relative: 1e-6 of the starting rate.
			double[] maxError = { k1 * 1e-6 };

			double[] solution = m_nonLinGuessSolver.solve(errFun, initialGuess, maxError);
			// If the refinement fails, the unrefined -1/tau guess is still usable as a starting
			// point.
			if (solution == null)
				return k1;

			return solution[0];
		}

		/// <summary>
		/// Return the x-value of an extreme point of the peak with the sign
		/// given as argument.
		/// </summary>
		/// <param name="sign"></param>
		/// <returns></returns>
		private double GuessXExtremumY(int sign)
		{
			double y0 = m_yData[m_indexStart];
			double x0 = m_xData[m_indexStart];

			double maxyArg = Double.NegativeInfinity;
			double xFound = x0;

			// Go to the top of the peak using a simple smoothing filter.

			double x;
			for (int i = 0; i < m_nData; i++)
			{
				int indx = m_indexStart + i;
				double y = m_yData[indx];
				x = m_xData[indx];

				double window = (x - x0) * 0.1;
				// The smoothing weight is exp(-x/window), which depends on absolute x as well as
				// the distance from the start; at the first point the window is zero and the raw y
				// is taken.
				double f1 = (window > 0.0) ? Math.Exp(-x / window) : 0.0;

				y0 = y0 * f1 + y * (1.0 - f1);

				// Look for extreme
				double candidate = y0 * sign;
				// sign selects whether a maximum (+1) or a minimum (-1) is searched for.
				if (candidate > maxyArg)
				{
					maxyArg = candidate;
					xFound = x;
				}
			} // going down the array, one x at a time

			return xFound;
		}



		private class PulseData
		{
			// -1/tau
			internal readonly double K1;
			// -1/tau2
			internal readonly double K2;

			internal readonly double X0;

			internal PulseData(double k1, double k2, double x0)
			{
				K1 = k1;
				K2 = k2;
				X0 = x0;
			}
		}


		
		

		private PulseData GuessPeakData(double xStart, double xEnd, int peakSign)
		{
			double xPeak = GuessXExtremumY(peakSign);

			// A peak found on the interval edge leaves no rise or tail to measure, so no guess is
			// made.
			if ((xPeak <= xStart) || (xPeak >= xEnd))
				return null;

			Line left = FitLine(xStart, xPeak);
			if (left == null)
				return null;
			if (left.DYDX == 0)
				return null;       // Can't determine tau if left part is flat!!

			double yLeft = left.Evaluate(xPeak);
			double y0Left = left.Evaluate(xStart);
			double dyLeft = yLeft - y0Left;
			// The rise time is estimated as the height of the rise divided by its slope.
			double tauApprox = Math.Abs(dyLeft / left.DYDX);



			double xRight = (xPeak + xEnd) * 0.5;

			Line lhs = FitLine(xPeak, xRight);     // Divides the tail in two.
			Line rhs = FitLine(xRight, xEnd);

			if ((lhs == null) || (rhs == null))
				return null;

			double ylhs = lhs.Evaluate((xPeak + xRight) * 0.5);   // evaluated at midpoint
			double yrhs = rhs.Evaluate((xRight + xEnd) * 0.5);

			double dyo = (yrhs - ylhs);
			double det = rhs.DYDX - lhs.DYDX;
			// The tail is split in half and a line is fitted to each half. The change in level
			// between the two midpoints, divided by the change in slope, gives the decay length.
			double tau2Approx = -peakSign * dyo / det;

			// Standard tricks to use for special cases.

			if (tau2Approx <= 0)
				tau2Approx = xEnd - xStart;

			double xMax = 10 * (xEnd - xStart);
			if (tau2Approx > xMax)
				tau2Approx = xMax;

			double k1Approx = -1 / tauApprox;
			double k2Approx = -1 / tau2Approx;

			double x0 = m_xData[m_indexStart];

			// This is used only for the linear amplitudes it stores in m_lastC/A1/A2; the error
			// vector it returns is discarded.
			EvaluateEternalTwinExp( k1Approx, k2Approx );


			if ((m_lastC == null)
				|| (m_lastA1 == null)
				|| (m_lastA2 == null))
			{
				return null;
			}

			double C = (double) m_lastC;
			double A1 = (double) m_lastA1;
			double A2 = (double) m_lastA2;


			// Find where the curve crosses zero before the peak.

			NewtonRaphsonSolver nrs = new NewtonRaphsonSolver(10);

			double xMarginal = xPeak - tauApprox;
			X0Evaluator evaluator = new X0Evaluator(x0, A1, k1Approx, A2, k2Approx);
			// The pulse start is estimated where the two exponentials cancel, searched from one
			// rise time before the peak. A start to the right of the peak is rejected.
			double xZero = nrs.SolveCarefully(evaluator, xMarginal, m_avgDeltaX * 1e-6);

			if (xZero > xPeak)
				return null;

			return new PulseData(k1Approx, k2Approx, xZero);
		}

		private double GuessSecondTau(double xStart, double xEnd, double x0,
			double k1Approx, bool onlyPositiveTaus, bool sloped)
		{
			double intervalWidth = xEnd - xStart;
			// A k1 of exactly zero means no first decay is known, so a single exponential is tried
			// instead of a pulse difference.
			bool subtractRef = (k1Approx != 0.0);
			int pulseFitLineFitDim = sloped ? 3 : 2;

			LeastSquareFitter lsfk2 = new LeastSquareFitter(pulseFitLineFitDim);
			double[] lineFun = new double[pulseFitLineFitDim];

			// Try with a bunch of k2 guesses on a semi-logarithmic scale and look
			// at the square error minimum
			double lowestSqError = Double.PositiveInfinity;

			double tauk2Solution = m_avgDeltaX;

			for (int k2i = 0; ; ++k2i)
			{
				double tauk2Trial;

				if (onlyPositiveTaus)
				{
					tauk2Trial = m_avgDeltaX * Math.Pow(2, k2i);
				}
				else
				{
					// When negative taus are allowed, even indices give positive trials and odd
					// indices give negative ones. The exponent k2i/2 uses integer division, so
					// each power of two is tried once with each sign.
					int sign = ((k2i & 1) == 0) ? 1 : -1;
					tauk2Trial = m_avgDeltaX * sign * Math.Pow(2, k2i / 2);
				}

				// Trial down to zero and up to the length of the fitting interval
				if (Math.Abs(tauk2Trial) >= intervalWidth)
					break;

				double k2Trial = -1 / tauk2Trial;

				lsfk2.beginFit();

				for (int i = 0; i < m_nData; ++i)
				{
					int index = m_indexStart + i;

					double x = m_xData[index];
					double y = m_yData[index];
					double dx = x - x0;


					// We always fit an amplitude to the exp and a constant
					// including the possibility to subtract the non-linear contribution
					// from k1 from the curve

					// c = a + b*exp(k2*dx)

					int istart = 0;
					lineFun[istart++] = 1.0;
					if (dx < 0.0)
					{
						lineFun[istart++] = 0.0;
					}
					else
					{
						if (subtractRef)
							lineFun[istart++] = Math.Exp(k1Approx * dx) - Math.Exp(k2Trial * dx);
						else
							lineFun[istart++] = Math.Exp(k2Trial * dx);
					}
					if (sloped)
						lineFun[istart++] = dx;

					lsfk2.addLine(lineFun, y);
				} // all data

				LeastSquareFitter.RatedFit ratedFit = lsfk2.solveAndRate();

				if (ratedFit != null)
				{
					double sqError = ratedFit.squareError;
					if (sqError < lowestSqError
						&& DoubleUtilities.IsValid(sqError))
					{
						lowestSqError = sqError;
						tauk2Solution = tauk2Trial;
					}
				}
			}

			return tauk2Solution;
		}


		private double GuessRandomTau(double range, bool onlyPositive, Random rnd)
		{
			// Quick and dirty, wastes some random numbers, but not dangerously.
			double sign;
			if (onlyPositive)
			{
				sign = 1.0;
			}
			else
			{
				sign = ((rnd.Next() & 1) != 0) ? 1 : -1;
			}

			// Invert number as to get mostly small tau values.
			double logoffs = -rnd.NextDouble() * LogRndMagnitudeRange;

			// The magnitude ranges from range*e^-4 up to range, spread evenly on a log scale. With
			// range 10, tau falls between about 0.18 and 10.
			double result = sign * range * Math.Exp(logoffs);

			return result;
		}

		private class TauPair
		{
			internal readonly double Tau1;
			internal readonly double Tau2;

			internal TauPair(double tau1, double tau2)
			{
				Tau1 = tau1;
				Tau2 = tau2;
			}
		}

		private TauPair GuessTauPair(double xStart, double xEnd, 
			bool onlyPositiveTaus, bool sloped, int seed, int nSamples)
		{
			Random rnd = new Random(seed);


			double intervalWidth = xEnd - xStart;

			double wideIntervalWidth = intervalWidth * 2;

			int evalLinLength = 3;
			if (sloped)
				evalLinLength++;

			LeastSquareFitter lsf = new LeastSquareFitter(evalLinLength);

			double[] evalLineData = new double[evalLinLength];

			double xMaxDelta = MaxDeltaX;

			double x0 = m_xData[m_indexStart];

			double tau1Solution = 0;
			double tau2Solution = 0;

			double lowestSqError = Double.PositiveInfinity;

			for (int guessCounter = 0; guessCounter < nSamples; ++guessCounter)
			{
				double tau1Trial = GuessRandomTau(wideIntervalWidth, onlyPositiveTaus, rnd);
				double tau2Trial = GuessRandomTau(wideIntervalWidth, onlyPositiveTaus, rnd);

				double k1Trial = -1.0 / tau1Trial;
				double k2Trial = -1.0 / tau2Trial;

				// If x is close to x begining, use iteration instead of Math.Exp

				// |k*dx|<arg -> |exp(k*dx)-(1+k*dx)| < e(x)

				bool useLinApproxForOrg1 = Math.Abs(xMaxDelta * k1Trial) < 0.01;
				bool useLinApproxForOrg2 = Math.Abs(xMaxDelta * k2Trial) < 0.01;

				lsf.beginFit();
				double En1 = 1.0;
				double En2 = 1.0;

				double xLast = x0;
				for (int i = 0; i < m_nData; ++i)
				{
					int index = m_indexStart + i;

					double x = m_xData[index];
					double y = m_yData[index];

					evalLineData[0] = 1.0;

					double dx = x - xLast;

					// When |k*maxDeltaX| < 0.01, exp is built up step by step as a running product
					// of (1 + k*dx). Example: k = -0.001 and dx = 1 give factors of 0.999.
					// Otherwise the exact exponential from x0 is used.
					if (useLinApproxForOrg1)
					{
						En1 *= 1.0 + dx * k1Trial;
					}
					else
					{
						En1 = Math.Exp((x - x0) * k1Trial);
					}
					evalLineData[1] = En1;

					if (useLinApproxForOrg2)
					{
						En2 *= 1.0 + dx * k2Trial;
					}
					else
					{
						En2 = Math.Exp((x - x0) * k2Trial);
					}
					evalLineData[2] = En2;

					if (sloped)
					{
						// The slope column uses the step from the previous point, not the distance
						// from x0.
						evalLineData[3] = dx;
					}

					lsf.addLine(evalLineData, y);

					xLast = x;
				}

				LeastSquareFitter.RatedFit ratedFit = lsf.solveAndRate();
				if (ratedFit != null)
				{
					double sqError = ratedFit.squareError;

					if (sqError < lowestSqError)
					{
						lowestSqError = sqError;
						tau1Solution = tau1Trial;
						tau2Solution = tau2Trial;
					}
				}
			} // Sample guesses

			// tau1Solution stays zero only when no sample produced a rated fit, because random
			// taus are never exactly zero.
			if (tau1Solution == 0)
				return null;

			return new TauPair(tau1Solution, tau2Solution);
		}


		private PulseData SearchPulseFit(double xStart, double xEnd, bool sloped)
		{
			X0AndTau x0AndTau = GuessX0AndTau(xStart, xEnd, sloped);

			// Data might be too small to guess something
			if (x0AndTau == null)
				return null;

			double x0 = x0AndTau.X0;
			double k1Approx = CalculateSingleExpK(x0AndTau.X0, x0AndTau.Tau, sloped);

			double tau2Approx = GuessSecondTau(xStart, xEnd, x0AndTau.X0, k1Approx, true, sloped);

			double k2Approx = -1.0 / tau2Approx;


			return new PulseData(k1Approx, k2Approx, x0);
		}

		/// <summary>
		/// Chooses the best line fit guess among all positive attempts that worked.
		/// Kind of lame criterion: small spread of guessed points, minimum mis-match
		/// against data.
		/// 
		/// The point is not to pick the very best solution, since the NR solver will
		/// try to converge to that, but to pick a really good candidate for the
		/// NR solver. Max 15 iterations is safely done from a good guess.
		/// </summary>
		/// <param name="pulseCandidates"></param>
		/// <returns></returns>
		PulseData PickBestPulse(PulseData[] pulseCandidates, bool sloped)
		{
			// A single candidate is returned without evaluating it; an empty array returns null,
			// which Fit reports as failure.
			if (pulseCandidates.Length == 1)
				return pulseCandidates[0];

			double lowestSqErrorFromLine = Double.PositiveInfinity;
			PulseData bestLine = null;

			for (int i = 0; i < pulseCandidates.Length; i++)
			{
				PulseData candidate = pulseCandidates[i];
				ErrorVector err = EvaluatePulseTwinExp(candidate.X0,
					candidate.K1, candidate.K2, sloped);

				// Candidates whose evaluation could not produce a residual array are skipped.
				if (err.Array != null)
				{
					double squareErrFromLine = err.SumSqError();

					if (squareErrFromLine < lowestSqErrorFromLine)
					{
						lowestSqErrorFromLine = squareErrFromLine;
						bestLine = candidate;
					}
				}
			}
			return bestLine;
		}


		public struct Input
		{
			internal readonly double XStart;
			internal readonly double XEnd;
			internal readonly TwinExponentialType Type;

			internal Input(double xStart, double xEnd, TwinExponentialType type)
			{
				XStart = xStart;
				XEnd = xEnd;
				Type = type;
			}
		}


		public class Solution
		{
			internal readonly Input Input;
			private readonly double? m_C;
			private readonly double? m_k, m_A1, m_k1, m_A2, m_k2;
			private readonly double? m_x0;

			/// <summary>
			/// Construct a solution with either one or two exponential terms.
			/// </summary>
			/// <param name="input"></param>
			/// <param name="C">Scalar in linear term</param>
			/// <param name="k">Vector coefficient in linear term</param>
			/// <param name="A1"></param>
			/// <param name="k1"></param>
			/// <param name="A2"></param>
			/// <param name="k2"></param>
			/// <param name="x0">Set to x at start of fit if optimization used a fixed value</param>
			internal Solution( Input input, double? C, double? k, double? A1, double? k1, double?  A2, double? k2, double? x0 )
			{
				Input = input;
				m_C = C;
				m_k = k;
				m_A1 = A1;
				m_k1 = k1;
				m_A2 = A2;
				m_k2 = k2;
				m_x0 = x0;
			}

			public double? C
			{
				 get { return m_C; }
			}

			public double? k
			{
				 get { return m_k; }
			}

			public double? k1
			{
				get { return m_k1; }
			}

			public double? A1
			{
				get { return m_A1; }
			}

			public double? k2
			{
				 get { return m_k2; }
			}

			public double? A2
			{
				 get { return m_A2; }
			}

			public double? X0
			{
				get { return m_x0; }
			}
		}


		public class EstimatedErrors
		{
			private Solution m_solution;
			private int m_nDF;
			private double m_stdDev;
			private double? m_CErr;
			private double? m_kErr;
			private double? m_k1Err;
			private double? m_A1Err;
			private double? m_k2Err;
			private double? m_A2Err;
			private double? m_x0Err;

			internal EstimatedErrors(Solution solution, int NDF, double stdDev,
				double? _CErr, double? kErr, double? k1Err, double? _A1Err, double? k2Err, double? _A2Err, 
				double? x0Err)
			{
				m_solution = solution;
				m_nDF = NDF;
				m_stdDev = stdDev;
				m_CErr = _CErr;
				m_kErr = kErr;
				m_k1Err = k1Err;
				m_A1Err = _A1Err;
				m_k2Err = k2Err;
				m_A2Err = _A2Err;
				m_x0Err = x0Err;
			}


			public int NDF
			{
				get { return m_nDF; }
			}

			public double StdDev
			{
				get { return m_stdDev; }
			}


			public double? CErr
			{
				get { return m_CErr; }
			}

			public double? kErr
			{
				get { return m_kErr; }
			}

			public double? k1Err
			{
				get { return m_k1Err; }
			}

			public double? A1Err
			{
				get { return m_A1Err; }
			}

			public double? k2Err
			{
				get { return m_k2Err; }
			}

			public double? A2Err
			{
				get { return m_A2Err; }
			}

			public double? X0Err
			{
				get { return m_x0Err; }
			}
		}


		/// <summary>
		/// Non-linear fitting of one or two exponentials.
		/// </summary>
		/// <param name="xStart"></param>
		/// <param name="xEnd"></param>
		/// <param name="type"></param>
		/// <returns></returns>
        public TwinExponentialFitter.Solution Fit(double xStart, double xEnd,
            TwinExponentialType type)
        {
			InitiateFit(xStart, xEnd);

			// At least five points are needed, since the sloped pulse has six free parameters in
			// total, counting both linear and non-linear ones.
			if (m_nData < 5)
				throw new CalculationFailedException("Insufficient input data");

			double intLen = Math.Abs(xEnd - xStart);

            double[] initialGuess;
            double[] maxError;
            // The tolerance on x0 is 1e-6 of the average point spacing.
            double maxErrorScalingFactor = intLen / m_nData * 1e-6;

            switch (type)
            {
                case TwinExponentialType.Pulse:
                case TwinExponentialType.SlopedPulse:
                    bool sloped = (type == TwinExponentialType.SlopedPulse);
					
					List<PulseData> pulseCandidates = new List<PulseData>();

					// Rough approximation of a good guess

					PulseData pulseSearch = SearchPulseFit(xStart, xEnd, sloped);
					if (pulseSearch != null)
						pulseCandidates.Add(pulseSearch);

					for (int i = 0; i < 2; ++i)
					{
						int sign = (i == 0) ? +1 : -1;

						PulseData pulseGuess = GuessPeakData(xStart, xEnd, sign);
						if (pulseGuess != null)
							pulseCandidates.Add(pulseGuess);
					}

					PulseData chosen = PickBestPulse(pulseCandidates.ToArray(), sloped);
		
					if (chosen == null)
						throw new CalculationFailedException("Failed to produce a guess");

					double k1Pulse = chosen.K1;
                    double k2Pulse = chosen.K2;
					double x0 = chosen.X0;

					initialGuess = new double[] { k1Pulse, k2Pulse, x0 };
					maxError = new double[] { k1Pulse * 1e-6, k2Pulse * 1e-6, maxErrorScalingFactor };
					break;



				case TwinExponentialType.Eternal:
					// The fixed seed makes the random tau sampling, and so the Eternal fit,
					// repeatable for the same data.
					TauPair tausGuess = GuessTauPair(xStart, xEnd, false, false, 1234, 20);
					if (tausGuess == null)
					{
						throw new CalculationFailedException("Failed to produce a guess");
					}


					double k1Eternal = -1.0 / tausGuess.Tau1;
					double k2Eternal = -1.0 / tausGuess.Tau2;

					initialGuess = new double[] { k1Eternal, k2Eternal };
					maxError = new double[] { k1Eternal * 1e-6, k2Eternal * 1e-6 };
					break;

				default:
					throw new ArgumentException("Illegal type");
			}

			ErrorFunction funObj = new ErrorFunction(this, type);
			

			// After solve returns, m_lastC, m_lastk, m_lastA1 and m_lastA2 hold the linear
			// coefficients from the solver's last evaluation, which Fit packs into the Solution
			// below.
			double[] solution = m_nonLinSolver.solve(funObj, initialGuess, maxError);
			if (solution == null)
				throw new CalculationFailedException("Failed to find a solution");


			double tau1, tau2;
			double Y0;
			tau1 = solution[0];
			tau2 = solution[1];
			// For Eternal the origin is not fitted, so the first x in range is reported as X0; for
			// pulses the third solver parameter is the fitted start x.
			if (type == TwinExponentialType.Eternal)
				Y0 = m_xData[m_indexStart];
			else
			{
				Y0 = solution[2];
			}

			// Let k1 be the highest (least negative) of the k1 k2 pair
			if (tau1 < tau2)
			{
				double ktmp = tau1;
				tau1 = tau2;
				tau2 = ktmp;
				double? tmp = m_lastA1;
				m_lastA1 = m_lastA2;
				m_lastA2 = tmp;
			}

			// Param is for argument bundling, not for implying immutatbility
			Input input = new Input(xStart, xEnd, type);

			Solution resultingSolution = new Solution(input, m_lastC, m_lastk,
				m_lastA1, tau1, m_lastA2, tau2, Y0);

			return resultingSolution;
		}

		private int EstimatePeakLocation(double x0, double k1, double A1, double k2, double A2)
		{
			double ymax = -1;
			int maxIndex = -1;

			for (int i = 0; i < m_nData; ++i)
			{
				int indx = m_indexStart + i;
				double x = m_xData[indx];
				double dx = x - x0;

				if (dx < 0)
					continue;

				double y = A1 * Math.Exp(k1 * dx) + A2 * Math.Exp(k2 * dx);
				double ya = Math.Abs(y);
				if (ya > ymax)
				{
					ymax = ya;
					maxIndex = i;
				}
			}

			return maxIndex;
		}


		static double EvalAmplitude(double dx, double k1, double A1, double k2, double A2)
		{
			double ySol = A1 * Math.Exp(k1 * dx) + A2 * Math.Exp(k2 * dx);
			return ySol;
		}
		static double NewtonSolvePeakLocation(double dxPeakGuess, double k1, double A1, double k2, 
			double A2)
		{
			double yAtStart = EvalAmplitude(dxPeakGuess, k1, A1, k2, A2);
			double A1k1 = A1 * k1;
			double A2k2 = A2 * k2;

			// Even though this is an optimization func (and normally the solve-method
			// is only applicable for optimization functions), we are looking for
			// when the derivative is zero.

			double xCandidate = dxPeakGuess;
			double xStart = xCandidate;

			for (int iter = 0; iter < 10; ++iter)
			{
				double ea = Math.Exp(xCandidate * k1);
				double eb = Math.Exp(xCandidate * k2);
				double y = Math.Abs(A1 * ea + A2 * eb);

				// This stops as soon as a Newton step lowers |y| below its value at the guess, and
				// returns the last point that was at least as high. This keeps the result on the
				// peak and not on a minimum.
				bool isNotEvalAmplitude = (y < yAtStart);

				if (!isNotEvalAmplitude)
					xStart = xCandidate;
				else
					return xStart;

				// The Newton step is taken on the derivative, so it converges where the slope is
				// zero.
				double yprim = (A1k1 * ea + A2k2 * eb);
				double yprim2 = (A1k1 * k1 * ea + A2k2 * k2 * eb);
				double prime = -yprim / yprim2;
				double xNext = xCandidate + prime;

				xCandidate = xNext;
			}

			return xStart;
		}


		/// <summary>
		/// Calculates the height and location of the largest peak of a solution using
		/// the Newton search method. Location by itself is unreliable.
		/// 
		/// This method produces the peak closest to the x-start of the fit. Strictly speaking, there
		/// can be a peak closer to the right end that should be re-validated here, but is not.
		/// </summary>
		/// <param name="solution"></param>
		/// <returns></returns>
		public BriefPeakInfo CalculatePeakHeight(TwinExponentialFitter.Solution solution)
		{
			if (solution == null)
				return null;

			// InitiateFit must run first, because the peak search reads the data window of the
			// solution's interval.
			InitiateFit(solution.Input.XStart, solution.Input.XEnd);
			
			if (solution == null
				|| solution.k1 == null
				|| solution.k2 == null
				|| solution.A1 == null
				|| solution.A2 == null
				|| solution.X0 == null)
			{
				return null;
			}

			double x0 = (double)solution.X0;

			double k1 = (double)solution.k1;
			double k2 = (double)solution.k2;
			double A1 = (double)solution.A1;
			double A2 = (double)solution.A2;

			// Both rates must be decays; a growing term has no finite peak to find.
			if ((k1 >= 0.0) || (k2 >= 0.0))
				return null;

			// A1 and A2 are largest noticable amplitudes in curve. Since peak may
			// be far away from x0, other amplitudes will not exceed this data however.

			int maxIndex = EstimatePeakLocation(x0, k1, A1, k2, A2);
			if (maxIndex <0)
				return null;

			double xMax = m_xData[m_indexStart + maxIndex];
			double dxPeakGuess = xMax - x0;

			double dxPeak = NewtonSolvePeakLocation(dxPeakGuess, k1, A1, k2, A2);
			// The peak must lie after the pulse start and inside the fitted interval.
			if (dxPeak < 0)
				return null;

			double xPeak = dxPeak + x0;

			if (xPeak < solution.Input.XStart || xPeak > solution.Input.XEnd)
				return null;

			double ypeak = EvalAmplitude(dxPeak, k1, A1, k2, A2);

			return new BriefPeakInfo(xPeak, ypeak);
		}

		/// <summary>
		/// Calculates estimations of errors in the free parameters of a fitting
		/// solution.
		/// </summary>
		/// <remarks>
		/// Calculated by using the covariance matrix and the variance estimator.
		/// </remarks>
		/// <param name="solution"></param>
		/// <returns></returns>
		public TwinExponentialFitter.EstimatedErrors EstimateErrors(TwinExponentialFitter.Solution solution)
		{
			InitiateFit(solution.Input.XStart, solution.Input.XEnd);
			// Calculate stdDev for the individual metric used. These are kept high
			// enough that data quality and numerical Jacobian approximation noise is
			// taken reasonable care of, and must be accurate enough to produce useful
			// errors when used in the covariance estimator.


			// Standard deviation of y values, representing the general noise level.
			double yStdDev = CalculateYStdDev();

			// The differentiation steps are set to a millionth of each parameter's scale: the rate
			// itself for k1 and k2, the y noise for the amplitudes, and the point spacing for x0.
			double stdDevScale2Q = 1e-6;     // Tunes down the relative stdDev relative to noise

			double eOHQ = Math.Abs(solution.k1.Value) * stdDevScale2Q;
			double eOHT = Math.Abs(solution.k2.Value) * stdDevScale2Q;
			double eDXOO2 = yStdDev * stdDevScale2Q;
			double eDXOH1 = eDXOO2;
			double eDXOH2 = (solution.Input.XEnd - solution.Input.XStart) / m_nData * 1e-6;
			// The slope step is divided by the interval width, with a floor of 1 so that short
			// intervals do not enlarge it.
			double eDXS = yStdDev * stdDevScale2Q / Math.Max(Math.Abs(solution.Input.XEnd - solution.Input.XStart), 1.0);



			double dnErrorSquareSum =
				EvaluateRaw((double)solution.X0, (double)solution.C, (double)solution.k, (double)solution.k1,
				(double)solution.A1, (double)solution.k2, (double)solution.A2);

			// reserve memory for the two vectors
			List<double> optimizedValues = new List<double>();
			List<double> stdDevs = new List<double>();

			optimizedValues.Add((double)solution.C);
			stdDevs.Add(eDXOO2);

			optimizedValues.Add((double)solution.k1);
			stdDevs.Add(eOHQ);
			optimizedValues.Add((double)solution.k2);
			stdDevs.Add(eOHT);

			optimizedValues.Add((double)solution.A1);
			stdDevs.Add(eDXOH1);
			// The parameter order must match MultiVariableFunction.evaluate. Entries 0-3 are C,
			// k1, k2 and A1, then A2 for Eternal, or x0 (and k for sloped pulses) otherwise.
			if (solution.Input.Type == TwinExponentialType.Eternal)
			{
				optimizedValues.Add((double)solution.A2);
				stdDevs.Add(eDXOH1);
			}
			else
			{
				optimizedValues.Add((double)solution.X0);
				stdDevs.Add(eDXOH2);

				if (solution.Input.Type == TwinExponentialType.SlopedPulse)
				{
					optimizedValues.Add((double)solution.k);
					stdDevs.Add(eDXS);
				}
			}


			// Calculate degrees of freedom

			int nDF = m_nData - (optimizedValues.Count);
			MultiVariableFunction multi = new MultiVariableFunction( this, solution.Input.Type );

			// Calculate the covariance matrix from the data using the given solution
			// for the fit and differentiate it numerically
			CovarianceCalculator covCal = 
				new CovarianceCalculator(multi, stdDevs.ToArray());

			double[][] covariance = covCal.calculateCovarianceMatrix(optimizedValues.ToArray());

			// Find the mean square deviations following the error propagation
			double[] errsRead = CalculateErrors(covariance, dnErrorSquareSum, nDF);

			double? CErr = ToNullable(errsRead[0]);
			double? k1Err = ToNullable(errsRead[1]);
			double? k2Err = ToNullable(errsRead[2]);
			double? A1Err = ToNullable(errsRead[3]);
			double? A2Err = null;
			double? x0Err = null;
			double? kErr = null;

			if (solution.Input.Type == TwinExponentialType.Eternal)
			{
				A2Err = ToNullable(errsRead[4]);
			}
			else
			{
				x0Err = ToNullable(errsRead[4]);

				if (solution.Input.Type == TwinExponentialType.SlopedPulse)
					kErr = ToNullable(errsRead[5]);
			}


			// This is the residual standard deviation, the square root of the sum of squared
			// residuals divided by the degrees of freedom.
			double stdDev = Math.Sqrt(dnErrorSquareSum / nDF);

			var result = new EstimatedErrors(solution, nDF, stdDev,
				CErr, kErr, k1Err, A1Err, k2Err, A2Err, x0Err);
			return result;
		}

		private ErrorVector CreateBigError( int seed )
		{
			// A large error that keeps the solver away from a failed evaluation.
			Random rnd = new Random(seed);
			for (int i = 0; i < m_nData; ++i)
			{
				// The residuals scale with |y| times 1e9, plus random noise, so a failed
				// evaluation always looks far worse than any real fit and the solver steps away
				// from it.
				m_returnVec[i] = ( Math.Abs(m_yData[i+m_indexStart]) + rnd.NextDouble() ) * 1e9;
			}
			return new ErrorVector(m_returnVec, m_returnVecSize);
		}

		private ErrorVector EvaluateSingleExp(double x0,
			double k1, bool sloped)
		{
			LeastSquareFitter lsf;
			double[] lineData;

			if (sloped)
			{
				lsf = m_linFitter3;
				lineData = m_tmpLine3;
			}
			else
			{
				lsf = m_linFitter2;
				lineData = m_tmpLine2;
			}

			lsf.beginFit();

			for (int i = 0; i < m_nData; ++i)
			{
				int j = i + m_indexStart;

				double x = m_xData[j];
				double y = m_yData[j];

				double xOffset = x - x0;
				lineData[0] = 1.0;
				lineData[1] = xOffset < 0.0 ? 0.0 : Math.Exp(k1 * xOffset);
				if (sloped)
					lineData[2] = xOffset;
				lsf.addLine(lineData, y);
			}

			double[] solution = lsf.solve();
			if (solution == null)
			{
				return CreateBigError( 0 );
			}

			double C = solution[0];
			double A1 = solution[1];
			double k = sloped ? solution[2] : 0.0;

			for (int i = 0; i < m_nData; ++i)
			{
				int j = i + m_indexStart;

				double x = m_xData[j];
				double y = m_yData[j];

				double dx = x - x0;

				double value = C + k * dx;
				if (dx >= 0.0)
					value += A1 * Math.Exp(k1 * dx);
				m_returnVec[i] = value - y;
			}

			return new ErrorVector(m_returnVec, m_returnVecSize);
		}

		private ErrorVector EvaluateLine(double x0, bool sloped)
		{
			LeastSquareFitter lsf;
			double[] lineData;

			if (sloped)
			{
				lsf = m_linFitter2;
				lineData = m_tmpLine2;
			}
			else
			{
				lsf = m_linFitter1;
				lineData = m_tmpLine1;
			}

			lsf.beginFit();

			for (int i = 0; i < m_nData; ++i)
			{
				int j = i + m_indexStart;

				double x = m_xData[j];
				double y = m_yData[j];

				double xOffset = x - x0;
				lineData[0] = 1.0;
				if (sloped)
					lineData[1] = xOffset;
				lsf.addLine(lineData, y);
			}

			double[] solution = lsf.solve();
			if (solution == null)
			{
				return CreateBigError( 0 );
			}

			double C = solution[0];
            double k = sloped ? solution[1] : 0.0;

			this.m_lastC = C;
			this.m_lastk = k;
			this.m_lastA1 = null;
			this.m_lastA2 = null;

			for (int i = 0; i < m_nData; ++i)
			{
				int j = i + m_indexStart;

				double x = m_xData[j];
				double y = m_yData[j];

				double xOffset = x - x0;

				double value = C + xOffset*k;
				m_returnVec[i] = value - y;
			}

			// The length here is m_nData; the other evaluators use m_returnVecSize, which
			// InitiateFit sets to the same value.
			return new ErrorVector(m_returnVec, m_nData);
		}

        private ErrorVector EvaluatePulseTwinExp(double x0, double k1, double k2, 
            bool sloped)
        {
            LeastSquareFitter lsf;
            double[] lineData;

            if (sloped)
            {
                lsf = m_linFitter3;
                lineData = m_tmpLine3;
            }
            else
            {
                lsf = m_linFitter2;
                lineData = m_tmpLine2;
            }



            lsf.beginFit();

			bool hasNonLin = false;

            for (int i = 0; i < m_nData; ++i)
            {
                int j = i + m_indexStart;

                double x = m_xData[j];
                double y = m_yData[j];

                double dx = x - x0;

                // This always writes the constant column of the two-element buffer. In the sloped
                // case lineData is the three-element buffer, and its first element keeps whatever
                // value was last written to it.
                m_tmpLine2[0] = 1.0;
				if (dx >= 0.0)
				{
					lineData[1] = Math.Exp(k1 * dx) - Math.Exp(k2 * dx);
					hasNonLin = true;
				}
				else
				{
				    lineData[1] = 0.0;
				}
                if (sloped)
                    lineData[2] = dx;

                lsf.addLine(lineData, y);
            }


			// Very unlikely case, but all x give zero exponential part.
			if (!hasNonLin)
			{
				return EvaluateLine(x0, sloped);
			}

            double[] solution = lsf.solve();
			if (solution == null)
			{
				// The hash of the trial parameters seeds the noise, so different failing trials
				// give different error vectors while a repeated trial gives the same one.
				int nullsalt = (x0 + k1 + k2).GetHashCode();
				return CreateBigError( nullsalt );
			}

			double C = solution[0];
			double A1 = solution[1];
			double k = sloped ? solution[2] : 0.0;

			this.m_lastC = C;
			this.m_lastk = k;
			this.m_lastA1 = A1;
			// A pulse has a single amplitude applied to the difference of exponentials, so A2 is
			// always the negation of A1.
			this.m_lastA2 = -A1;



			for (int i = 0; i < m_nData; ++i)
			{
				int j = i + m_indexStart;

				double x = m_xData[j];
				double y = m_yData[j];

                double dx = x - x0;

				double value = C +  k * dx;
				if (dx >= 0.0)
				{
					value += A1 * (Math.Exp(k1 * dx)	- Math.Exp(k2 * dx));
				}
				m_returnVec[i] = value - y;
			}

			return new ErrorVector(m_returnVec, m_returnVecSize);
		}



		private ErrorVector EvaluateEternalTwinExp(double k1, double k2)
		{
            int j = 0;
			m_linFitter3.beginFit();

			// These x-values are assumed to span the entire curve no avoidance is
			// necessary but distances must be positive.

			double x0 = m_xData[m_indexStart];	// internal x origin, value is arbitrary

			for (int i = 0; i < m_nData; ++i)
			{
				int indx = i + m_indexStart;

				double x = m_xData[indx];
				double y = m_yData[indx];

				double xdiff = x - x0;

				m_tmpLine3[0] = 1.0;

				// The exponentials are cached in pairs (k1 term at 2i, k2 term at 2i+1) so the
				// residual loop below can reuse them without calling Math.Exp again. This is why
				// InitiateFit sizes the cache at twice the point count.
				double ee = Math.Exp(k1 * xdiff);
				m_tmpExpDataArray[j++] = ee;
				m_tmpLine3[1] = ee;

				double ee2 = Math.Exp(k2 * xdiff);
				m_tmpExpDataArray[j++] = ee2;
				m_tmpLine3[2] = ee2;

				m_linFitter3.addLine(m_tmpLine3, y);
			}

			double[] solution = m_linFitter3.solve();
			if (solution == null)
			{
				int nullsalt = (k1 + k2).GetHashCode();
				return CreateBigError( nullsalt );
			}

			double C = solution[0];
			double A1 = solution[1];
			double A2 = solution[2];

			this.m_lastC = C;
			this.m_lastk = 0;
			this.m_lastA1 = A1;
			this.m_lastA2 = A2;

			// j must restart at zero so the residual loop reads the same pairs in the same order
			// they were written.
			j = 0;

			for (int i = 0; i < m_nData; ++i)
			{
				int indx = i + m_indexStart;

				double y = m_yData[indx];

				double ev1 = m_tmpExpDataArray[j++];
				double ev2 = m_tmpExpDataArray[j++];

				double dnError = C + A1 * ev1 + A2 * ev2 - y;
				m_returnVec[i] = dnError;
			}

			return new ErrorVector(m_returnVec, m_returnVecSize);
		}


		private double EvaluateRaw(double x0, double C, double k, double k1, double A1, 
			double k2, double A2)
		{
			double acc = 0.0;

			for (int i = 0; i < m_nData; ++i)
			{
				int indx = i + m_indexStart;

				double x = m_xData[indx];
				double y = m_yData[indx];

                double xdiff = x - x0;

				double sol = C + xdiff * k;
				if (xdiff >= 0.0)
				{
					sol += A1 * Math.Exp(k1 * xdiff) + A2 * Math.Exp(k2 * xdiff);
				}

				double dnError = y - sol;

				acc += dnError * dnError;
			}

			return acc;
		}


		private class X0Evaluator: SingleParameterFunction
		{
			private readonly double m_xOrigin;
			private readonly double m_A1;
			private readonly double m_k1;
			private readonly double m_A2;
			private readonly double m_k2;

			internal X0Evaluator(double xOrigin, double A1, double k1, double A2, double k2)
			{
				m_xOrigin = xOrigin;
				m_A1 = A1;
				m_k1 = k1;
				m_A2 = A2;
				m_k2 = k2;
			}

			public double evaluate(double x)
			{
				double dx = x - m_xOrigin;
				double y = m_A1 * Math.Exp(m_k1 * dx) + m_A2 * Math.Exp(m_k2 * dx);
				return y;
			}
		}

		private class SingleTauErrorFunction: MultiParameterFunction
		{
			private readonly TwinExponentialFitter m_owner;
			private readonly double m_x0;
			private readonly bool m_sloped;

			internal SingleTauErrorFunction(TwinExponentialFitter owner, double x0, bool sloped)
			{
				m_owner = owner;
				m_x0 = x0;
				m_sloped = sloped;
			}

			public ErrorVector evaluate(double[] parameters)
			{
				double k1 = parameters[0];
				return m_owner.EvaluateSingleExp(m_x0, k1, m_sloped);
			}
		}

		private class ErrorFunction: MultiParameterFunction
		{
			private readonly TwinExponentialFitter m_owner;
			private readonly TwinExponentialType m_type;

			internal ErrorFunction(TwinExponentialFitter owner, TwinExponentialType type)
			{
				m_owner = owner;
				m_type = type;
			}

			public ErrorVector evaluate(double[] parameters)
			{
				// The stored linear coefficients are cleared before each evaluation so that a
				// failed linear solve leaves them null instead of holding values from an earlier
				// trial; Fit reads them after the solver returns.
				m_owner.m_lastC = m_owner.m_lastk = m_owner.m_lastA1 = m_owner.m_lastA2 = null;

				double k1 = parameters[0];
				double k2 = parameters[1];

				if (m_type == TwinExponentialType.Eternal)
				{
					// Default error selection
					return m_owner.EvaluateEternalTwinExp(k1, k2);
				}
				else // pulse
				{
					double x0 = parameters[2];
					bool sloped = (m_type == TwinExponentialType.SlopedPulse);
					return m_owner.EvaluatePulseTwinExp(x0, k1, k2, sloped);
				}
			}
		}

		private class MultiVariableFunction: MinimizedFunction
		{
			private readonly TwinExponentialFitter m_owner;
			private readonly TwinExponentialType m_type;

			internal MultiVariableFunction(TwinExponentialFitter owner, TwinExponentialType type)
			{
				m_owner = owner;
				m_type = type;
			}

			public double evaluate(double[] parameters)
			{
				double C = parameters[0];
				double k1 = parameters[1];
				double k2 = parameters[2];
				double A1 = parameters[3];
				
				if (m_type == TwinExponentialType.Eternal)
				{
					double A2 = parameters[4];
					double x0 = m_owner.m_xData[m_owner.m_indexStart];
					double k = 0.0;

					return m_owner.EvaluateRaw(x0, C, k, k1, A1, k2, A2);
				}
				else
				{
					double A2 = -A1;
				    double x0 = parameters[4];
					double k = 0.0;

					if (m_type == TwinExponentialType.SlopedPulse)
						k = parameters[5];

					return m_owner.EvaluateRaw(x0, C, k, k1, A1, k2, A2);
				}
			}
		}
	}
}
