/*
 * Analyses one peak in a sampled x/y curve section. It fits a straight baseline from the flat
 * stretches near both edges, takes the sample farthest from that line as the main extreme, and
 * collects secondary peaks that are separated by a large enough dip. It then finds the steepest
 * flank on the outer side of the first and last peak, intersects those tangents with the baseline
 * to get onset and offset, and integrates the baseline-corrected signal. Most steps measure
 * amplitudes against the baseline and divide them by the signed amplitude at the extreme, so
 * downward peaks are treated like upward ones. Failures surface as CalculationFailedException;
 * AnalysePeak lets baseline and peak errors propagate but swallows onset, offset and integral
 * errors and leaves those results empty.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.Analysis {
	/// <summary>
	/// Carries no instance state; every helper is static, and AnalysePeak is the public entry that
	/// chains them.
	/// </summary>
	public class PeakLab {
		#region Constants
		private const double DefaultBaselinePolyletRelativeWindowWidth = 0.3;
		private const double DefaultBaselinePolyletRelativeExtrafit = 0.5;
		private const double DefaultInflectionDiffRelativeWindowWidth = 0.10;
		/// <summary>
		/// If passed to LocateInflectionPointByPoly, a span of 0.6 places its cubic fit between
		/// relative amplitudes 0.2 and 0.8.
		/// </summary>
		private const double DefaultInflectionSearchAmplitudeSpan = 0.6;
		/// <summary>
		/// Upper bound on the peak list FindAllPeaks returns; longer lists make it raise the reject
		/// threshold and enumerate again.
		/// </summary>
		private const int MaxPeakEnumerationCount = 40;
		/// <summary>
		/// Relative reversal, as a fraction of the main peak amplitude, that EnumerateExtremes
		/// needs before it records a turn; FindAllPeaks also adds this value to the threshold on
		/// each retry.
		/// </summary>
		private const double DefaultPeakletThreshold = 0.10;

		// Used to determine initial bulk section for Line LSQ baseline calculation
		private const double BaselineBulkRelativeAmplitude = 0.1;
		/// <summary>
		/// Fraction of the distance from a section edge to the last sample below 10% amplitude that
		/// DetermineBaselineBulkSpan keeps as bulk; 0.5 keeps the outer half.
		/// </summary>
		private const double BaselineBulkMargin = 0.5;
		#endregion

		public PeakLab() {
		}

		#region Polynomia
		/// <summary>
		/// Coefficient i multiplies x to the power i, accumulated with a running power; for {1,2,3}
		/// at x=2 the result is 1+4+12=17.
		/// </summary>
		private static double EvalPoly(double[] poly, double x) {
			double xPower = 1.0;
			double ret = 0.0;
			for (int i = 0; i < poly.Length; i++) {
				ret += xPower * poly[i];
				xPower *= x;
			}
			return ret;
		}

		/// <summary>
		/// Least-squares polynomial over the samples inside the section, with x measured from XLeft
		/// and, when normedSpan is set, scaled so XLeft maps to 0 and XRight to 1. Callers treat a
		/// null result as too little data.
		/// </summary>
		private static double[] FitPoly(CurveSection curveSection, int degree, bool normedSpan) {
			int termCount = degree + 1;
			LeastSquareFitter fitter = new LeastSquareFitter(termCount);
			double[] line = new double[termCount];

			IDoubleArray xVec = curveSection.XVector;
			IDoubleArray yVec = curveSection.YVector;

			double span0 = curveSection.XLeft;
			double span = curveSection.XRight - curveSection.XLeft;

			IncrementalVectorScanner scanner = new IncrementalVectorScanner(xVec);
			// A negative index from the scanner means there is no sample to fit, reported to
			// callers as null.
			int firstIndex = scanner.findFirstHigher(curveSection.XLeft);
			if (firstIndex < 0)
				return null;

			int lastIndex = scanner.findLastLower(curveSection.XRight);

			// Normalizing keeps the powers of x near the unit range, which keeps the least-squares
			// system well conditioned for higher degrees.
			double normalizingFactor = normedSpan ? 1 / span : 1.0;
			for (int i = firstIndex; i <= lastIndex; i++) {
				double x = (xVec[i] - span0) * normalizingFactor;
				double y = yVec[i];
				// Non-finite samples are dropped instead of being added, since one NaN row would
				// poison the whole fit.
				if (!double.IsNaN(x) && !double.IsInfinity(x) && !double.IsNaN(y) && !double.IsInfinity(y)) {
					double xpow = 1.0;
					for (int d = 0; d <= degree; d++) {
						line[d] = xpow;
						xpow *= x;
					}
					fitter.addLine(line, y);
				}
			}

			return fitter.solve();
		}
		#endregion

		#region Polynomia stuff
		/// <summary>
		/// Term i of the derivative is (i+1) times coefficient i+1; for {1,2,3} (1+2x+3x²) it gives
		/// {2,6}.
		/// </summary>
		private static double[] DifferentiatePoly(double[] poly) {
			double[] diff = new double[poly.Length - 1];
			for (int i = 0; i < diff.Length; i++) {
				diff[i] = (i + 1) * poly[i + 1];
			}
			return diff;
		}
		#endregion

		#region class SectionPolyFitter

		/// <summary>
		/// Accumulates one polynomial fit over several disjoint sections; all points share the
		/// origin and span of the range given at construction, so the coefficients describe one
		/// curve across the whole range. Call Add for each section, then End once.
		/// </summary>
		private class SectionPolyFitter {
			private int degree;
			private double xOrigin;
			private double xSpan;
			private LeastSquareFitter fitter;
			private double[] tmpLine;

			internal SectionPolyFitter(int degree, Range xRange) {
				this.degree = degree;
				this.xOrigin = xRange.Min;
				this.xSpan = xRange.Length;
				int termCount = degree + 1;
				this.fitter = new LeastSquareFitter(termCount);
				this.tmpLine = new double[termCount];
			}

			internal void Add(CurveSection curveSection) {
				IDoubleArray xVec = curveSection.XVector;
				IDoubleArray yVec = curveSection.YVector;

				IncrementalVectorScanner scanner = new IncrementalVectorScanner(xVec);
				int firstIndex = scanner.findFirstHigher(curveSection.XLeft);
				if (firstIndex < 0)
					return;

				int lastIndex = scanner.findLastLower(curveSection.XRight);

				// Every added section uses the common xSpan, not its own width, so points from the
				// left and right bulk land in the same coordinate frame.
				double normalizingFactor = 1 / xSpan;
				for (int i = firstIndex; i <= lastIndex; i++) {
					double x = (xVec[i] - xOrigin) * normalizingFactor;
					double y = yVec[i];
					if (!double.IsNaN(x) && !double.IsInfinity(x) && !double.IsNaN(y) && !double.IsInfinity(y)) {
						double xpow = 1.0;
						for (int d = 0; d <= degree; d++) {
							tmpLine[d] = xpow;
							xpow *= x;
						}
						fitter.addLine(tmpLine, y);
					}
				}
			}

			internal double[] End() {
				return fitter.solve();
			}
		}

		#endregion

		#region class BaselineCorrdYVec

		/// <summary>
		/// Read-only view that subtracts the baseline from each y on access, so the integrator sees
		/// corrected values without a copied array; xVec and yVec must be indexed alike.
		/// </summary>
		private class BaselineCorrdYVec : IDoubleArray {
			private IDoubleArray xVec;
			private IDoubleArray yVec;
			private double y0;
			private double x0;
			private double dydx;

			internal BaselineCorrdYVec(IDoubleArray xVec, IDoubleArray yVec, Line baseline) {
				this.xVec = xVec;
				this.yVec = yVec;
				this.y0 = baseline.Y0;
				this.x0 = baseline.X0;
				this.dydx = baseline.DYDX;
			}
			#region IDoubleArray Members

			public int Count {
				get { return yVec.Count; }
			}

			public double this[int index] {
				get {
					double x = xVec[index];
					// Same point-slope formula as Line.Evaluate, inlined with the baseline
					// parameters captured at construction.
					double baselineY = this.y0 + (x - x0) * dydx;
					return yVec[index] - baselineY;
				}
			}

			#endregion
		}

		#endregion

		#region Baseline calcs
		/// <summary>
		/// Fits in normalized coordinates, so evaluating at 0 and 1 yields the fitted y at XLeft
		/// and XRight; dividing their difference by the real span turns it back into a slope per x
		/// unit.
		/// </summary>
		private static Line CalculateBaselineByPoly(CurveSection curveSection, int degree) {
			double[] coeff = FitPoly(curveSection, degree, true);
			if (coeff == null)
				throw new CalculationFailedException("Not sufficient input data");

			double y0 = PeakLab.EvalPoly(coeff, 0.0);
			double y1 = PeakLab.EvalPoly(coeff, 1);
			double xSpan = curveSection.XRight - curveSection.XLeft;
			double dYdX = (y1 - y0) / xSpan;

			return new Line(curveSection.XLeft, y0, dYdX);
		}

		/// <summary>
		/// Chord between the interpolated curve values at the two section edges; returns null
		/// instead of throwing when the section is empty or either end value is invalid.
		/// </summary>
		private static Line CalculateApproximateBaseline(CurveSection curveSection) {
			double x0 = curveSection.XLeft;
			double x1 = curveSection.XRight;
			if (x1 <= x0)
				return null; // empty section

			double cy0 = IncrementalVectorScanner.interpolate(curveSection.XVector, curveSection.YVector, x0);
			double cy1 = IncrementalVectorScanner.interpolate(curveSection.XVector, curveSection.YVector, x1);
			if (!DoubleUtilities.IsValid(cy0) || !DoubleUtilities.IsValid(cy1))
				return null;

			double dydx = (cy1 - cy0) / (x1 - x0);
			return new Line(x0, cy0, dydx);
		}

		/// <summary>
		/// Estimates the baseline ends from two short polynomial fits, one at each edge, each
		/// window pushed outward past the section by extrafitSpan so the fit straddles the edge,
		/// then joins the two end values with a straight line.
		/// </summary>
		private static Line CalculateBaselineByPolylets(CurveSection curveSection, double baselineFraction, double extrafitFraction, int degree) {
			const bool normedSpan = true;
			double xSpan = curveSection.XRight - curveSection.XLeft;
			double baselineSpan = xSpan * baselineFraction;
			// Example: xSpan 10, baselineFraction 0.3 and extrafitFraction 0.5 give a window of 3
			// shifted out by 1.5, so the left window is [XLeft-1.5, XLeft+1.5].
			double extrafitSpan = baselineSpan * extrafitFraction;
			// Get y at start baseline calculated via extendned poly
			double poly1FitLeft = curveSection.XLeft - extrafitSpan;
			double poly1FitRight = curveSection.XLeft + baselineSpan - extrafitSpan;
			double[] poly1 = FitPoly(new CurveSection(curveSection.XVector, curveSection.YVector, poly1FitLeft, poly1FitRight), degree, normedSpan);
			if (poly1 == null)
				throw new CalculationFailedException("Not sufficient input data");

			// Each window is normalized over its own width baselineSpan, so XLeft sits at
			// extrafitSpan/baselineSpan, which equals extrafitFraction.
			double y_0 = PeakLab.EvalPoly(poly1, extrafitFraction);

			// Get y at end baseline calculated via extendned poly
			double poly2FitLeft = curveSection.XRight - baselineSpan + extrafitSpan;
			double poly2FitRight = curveSection.XRight + extrafitSpan;
			double[] poly2 = FitPoly(new CurveSection(curveSection.XVector, curveSection.YVector, poly2FitLeft, poly2FitRight), degree, normedSpan);
			if (poly2 == null)
				throw new CalculationFailedException("Not sufficient input data");

			// XRight lies baselineSpan-extrafitSpan into the right window, so it sits at
			// normalized 1 - extrafitFraction.
			double y1 = PeakLab.EvalPoly(poly2, 1 - extrafitFraction);

			double dYdX = (y1 - y_0) / xSpan;
			return new Line(curveSection.XLeft, y_0, dYdX);
		}
		#endregion

		#region Baseline independent anaylis

		private static double EvalDY(CurveSection curveSection, int index, Line baseline) {
			double x = curveSection.XVector[index];
			double y = curveSection.YVector[index];
			double baselineY = baseline.Evaluate(x);
			double dy = y - baselineY;
			return dy;
		}
		#endregion

		#region Baseline dependent anaylis
		/// <summary>
		/// Returns the index inside the section with the largest absolute distance from the
		/// baseline, so a downward peak is found as well as an upward one; non-finite samples are
		/// skipped.
		/// </summary>
		private static int FindPeakExtreme(CurveSection curveSection, Line baseline) {
			IDoubleArray xVec = curveSection.XVector;
			IDoubleArray yVec = curveSection.YVector;

			IncrementalVectorScanner scanner = new IncrementalVectorScanner(xVec);
			int indexLeft = scanner.findFirstHigher(curveSection.XLeft);
			int indexRight = scanner.findLastLower(curveSection.XRight);

			int indexMaxExtreme = -1;
			// Starting below zero lets the first finite sample always win, even one lying exactly
			// on the baseline.
			double maxExtreme = -1;
			double x0 = baseline.X0;
			double y0 = baseline.Y0;
			double dydx = baseline.DYDX;
			for (int i = indexLeft; i <= indexRight; i++) {
				double x = xVec[i];
				double y = yVec[i];
				if (double.IsNaN(x) || double.IsInfinity(x) || double.IsNaN(y) || double.IsInfinity(y))
					continue;
				double baselineY = y0 + (x - x0) * dydx;
				double dy = y - baselineY;
				double extreme = Math.Abs(dy);
				if (extreme > maxExtreme) {
					indexMaxExtreme = i;
					maxExtreme = extreme;
				}
			}
			if (indexMaxExtreme < 0)
				throw new CalculationFailedException("Could not find an extreme");
			return indexMaxExtreme;
		}

		private static double EvalAmplitude(CurveSection curveSection, int index, Line baseline) {
			IDoubleArray xVec = curveSection.XVector;
			IDoubleArray yVec = curveSection.YVector;

			double x = xVec[index];
			double y = baseline.Evaluate(x);
			double amplitude = yVec[index] - y;
			return amplitude;
		}

		private static double GetPeakAmplitude(CurveSection curveSection, int indexExtreme, Line baseline) {
			return EvalAmplitude(curveSection, indexExtreme, baseline);
		}

		private static int GetPeakSign(CurveSection curveSection, int indexExtreme, Line baseline) {
			double peakAmplitude = GetPeakAmplitude(curveSection, indexExtreme, baseline);
			// A zero amplitude falls into the negative branch and yields -1.
			return peakAmplitude > 0 ? 1 : -1;
		}

		private enum PAFMode {
			GoingUp,
			GoingDown
		}
		private enum Side {
			Left,
			Right
		}
		/// <summary>
		/// Walks outward from the main extreme on one side and returns alternating turning points,
		/// using hysteresis so noise smaller than the threshold is ignored. The walk starts going
		/// down, so entry 0 is a valley, entry 1 a peak, and so on. The last open branch is never
		/// appended, so a trailing peak that does not fall back by the threshold is omitted.
		/// </summary>
		private static int[] EnumerateExtremes(CurveSection curveSection, int indexExtreme, Side side, Line baseline, double relativeAmplitudeRejectThreshold) {
            double peakAmplitude = GetPeakAmplitude(curveSection, indexExtreme, baseline);
            // Use relative amplitudes for simplification.

			int neighborDir, neighborCount;
			if (side == Side.Right) {
				neighborDir = 1;
				neighborCount = curveSection.IndexRightmost + 1 - indexExtreme;
			} else {
				neighborDir = -1;
				neighborCount = indexExtreme + 1 - curveSection.IndexLeftmost;
			}

			IntVector peakIndexVec = new IntVector();
			IDoubleArray yVec = curveSection.YVector;
			double minBranchReach = 1.0;
			PAFMode mode = PAFMode.GoingDown;
            
			double branchReachStart = minBranchReach;
			double branchReachTip = branchReachStart;
			int branchTip = indexExtreme;
			// Offset 0 is the extreme itself, which is already the starting tip at relative
			// amplitude 1.0.
			for (int i = 1; i < neighborCount; i++) { // Caution: start at 1, not at 0
				int xi = indexExtreme + i * neighborDir;
				// Dividing by the signed peak amplitude makes the main extreme 1.0 and turns a
				// downward peak into an upward one. Example, threshold 0.1: samples 0.5, 0.3,
				// 0.45, 0.2 record the valley at 0.3 when 0.45 arrives, then the peak at 0.45 when
				// 0.2 arrives.
				double sample = EvalAmplitude(curveSection, xi, baseline) / peakAmplitude;

				PAFMode thisMode = mode;
				switch (thisMode) {
					case PAFMode.GoingUp: {
							if (sample > branchReachTip) {
								branchReachTip = sample;
								branchTip = xi;
							} else {
								// While climbing, only a fall of more than the threshold below the
								// highest sample closes the branch and records that high point as
								// a peak.
								if (sample < branchReachTip - relativeAmplitudeRejectThreshold) {
									peakIndexVec.Add(branchTip);
									mode = PAFMode.GoingDown;
									branchReachStart = branchReachTip;
									branchReachTip = sample;
									branchTip = xi;
								}
							}
							break;
						}
					case PAFMode.GoingDown: {
							if (sample < branchReachTip) {
								branchReachTip = sample;
								branchTip = xi;
							} else if (sample > branchReachTip + relativeAmplitudeRejectThreshold) {
								peakIndexVec.Add(branchTip);
								mode = PAFMode.GoingUp;
								branchReachStart = branchReachTip;
								branchReachTip = sample;
								branchTip = xi;
							}
							break;
						}
				}
			}
			return peakIndexVec.ToArray();
		}

		/// <summary>
		/// Returns peak indices in increasing index order: left-side peaks, then the main extreme,
		/// then right-side peaks. AnalysePeak relies on this order, treating the first entry as the
		/// leftmost peak and the last as the rightmost.
		/// </summary>
		private static int[] FindAllPeaks(CurveSection curveSection, Line baseline, double relativeAmplitudeRejectThreshold) {
			int indexExtreme = FindPeakExtreme(curveSection, baseline);
			double peakAmplitude = GetPeakAmplitude(curveSection, indexExtreme, baseline);
			IDoubleArray xVec = curveSection.XVector;
			IDoubleArray yVec = curveSection.YVector;

			IncrementalVectorScanner scanner = new IncrementalVectorScanner(xVec);
			int indexLeftNatural = scanner.findFirstHigher(curveSection.XLeft);
			int indexRightNatural = scanner.findLastLower(curveSection.XRight);

			double rejectThreshold = relativeAmplitudeRejectThreshold;
			do {
				// Find extremes
				int[] tmpL = EnumerateExtremes(curveSection, indexExtreme, Side.Left, baseline, rejectThreshold);
				int[] tmpR = EnumerateExtremes(curveSection, indexExtreme, Side.Right, baseline, rejectThreshold);

				IntVector peakIndexVec = new IntVector();
				// Odd entries of each side list are peaks and even ones valleys; the left list
				// runs outward from the extreme, so it is read backward to put the farthest left
				// peak first.
				int cL = tmpL.Length / 2;
				for (int i = 0; i < cL; i++) {
					peakIndexVec.Add(tmpL[(cL - i - 1) * 2 + 1]);
				}
				peakIndexVec.Add(indexExtreme);
				int cR = tmpR.Length / 2;
				for (int i = 0; i < cR; i++) {
					peakIndexVec.Add(tmpR[i * 2 + 1]);
				}

				// Too many peaks means the threshold admits noise; the threshold grows by 0.10 per
				// retry while it stays below 1.0.
				if (peakIndexVec.Count <= MaxPeakEnumerationCount)
					return peakIndexVec.ToArray();
				rejectThreshold += DefaultPeakletThreshold;
			} while (rejectThreshold < 1.0);
			// A threshold near 1.0 cannot split off any peak, so the main extreme alone is
			// returned.
			return new int[] { indexExtreme };
		}

		/// <summary>
		/// Estimates the x where the curve on one flank crosses a given fraction of the peak
		/// amplitude. It brackets the crossing from two directions, fits a line over the bracket,
		/// and falls back to the bracket midpoint when the line gives no usable answer.
		/// </summary>
		private static double FindApproxRelativeAmplitude(CurveSection curveSection, Line baseline, Side side, double relativeAmplitude) {
			int indexExtreme = FindPeakExtreme(curveSection, baseline);
			double extremeDY = EvalDY(curveSection, indexExtreme, baseline);
			double peakAmplitude = GetPeakAmplitude(curveSection, indexExtreme, baseline);
			IDoubleArray xVec = curveSection.XVector;
			IDoubleArray yVec = curveSection.YVector;

			IncrementalVectorScanner incrScanner = new IncrementalVectorScanner(xVec);
			int indexLeftNatural = incrScanner.findFirstHigher(curveSection.XLeft);
			int indexRightNatural = incrScanner.findLastLower(curveSection.XRight);

			int sectionTestSpan;
			if (side == Side.Left)
				sectionTestSpan = indexExtreme + 1 - indexLeftNatural;
			else
				sectionTestSpan = indexRightNatural + 1 - indexExtreme;

			double x0 = baseline.X0;
			double y0 = baseline.Y0;
			double dydx = baseline.DYDX;

			int indexBlRight = -1;
			// Scans from the outer edge toward the extreme and keeps the first sample above the
			// fraction.
			for (int i = 0; i < sectionTestSpan; i++) {
				int index;
				if (side == Side.Left)
					index = indexLeftNatural + i;
				else
					index = indexRightNatural - i;

				double x = xVec[index];
				double y = yVec[index];
				double baslineY = y0 + (x - x0) * dydx;
				double dy = y - baslineY;
				double sample = dy / peakAmplitude;
				if (sample > relativeAmplitude) {
					indexBlRight = index;
					break;
				}
			}

			int indexBlLeft = -1;
			// Scans from the extreme outward and keeps the first sample below the fraction; the
			// two hits bracket the crossing even when the flank is not monotonic.
			for (int i = 0; i < sectionTestSpan; i++) {
				int index;
				if (side == Side.Left)
					index = indexExtreme - i;
				else
					index = indexExtreme + i;

				double x = xVec[index];
				double y = yVec[index];
				double baslineY = y0 + (x - x0) * dydx;
				double dy = y - baslineY;
				double sample = dy / peakAmplitude;
				if (sample < relativeAmplitude) {
					indexBlLeft = index;
					break;
				}
			}
			if (indexBlRight < 0 || indexBlLeft < 0)
				throw new CalculationFailedException("Could not locate relative peak amplitude");

			// The two scans run in opposite directions, so their order differs by side and is
			// normalized here before widening.
			int idxTmpLeft = Math.Min(indexBlRight, indexBlLeft);
			int idxTmpRight = Math.Max(indexBlRight, indexBlLeft);
			// Widen the range one index if possible 
			//   It probably doesn't matter much, but the stats give poor estimates of the
			//   slope at start inflection when fitting over a tiny range.
			if (idxTmpLeft > indexLeftNatural)
				idxTmpLeft--;
			if (idxTmpRight < indexRightNatural)
				idxTmpRight++;

			double xTmp0 = xVec[idxTmpLeft];
			double xTmp1 = xVec[idxTmpRight];
			// Unnormalized fit measured from xTmp0, so coefficient 1 is the slope in real x units.
			double[] polytmp = FitPoly(new CurveSection(xVec, yVec, xTmp0, xTmp1), 1, false);
			if (polytmp != null) {
				double dydxTmp = polytmp[1];
				double dDYDX = dydxTmp - dydx;
				double relativeDDYDX = dDYDX / peakAmplitude;
				// The line is used only when its slope relative to the baseline points toward the
				// peak on this side, after normalizing by the peak sign.
				if ((side == Side.Left ? relativeDDYDX : -relativeDDYDX) > 0.0) {
					double yTmp = y0 + (peakAmplitude * relativeAmplitude);
					double yAtIdxTmp = yVec[idxTmpLeft];
					double dy2 = yAtIdxTmp - yTmp;

					double dx2 = dy2 / dydxTmp;

					double xGuess2 = xTmp0 + dx2;
					// The extrapolated x is accepted only if it stays inside the bracket.
					if (xGuess2 >= xTmp0 && xGuess2 <= xTmp1) {
						return xGuess2;
					}
				}
			}

			// Fallback: midpoint of the widened bracket.
			return (xTmp0 + xTmp1) * 0.5;
		}

		/// <summary>
		/// Scans from the outer edge inward and returns the x of the last sample before the first
		/// one above the fraction. Example, threshold 0.1: relative values 0.02, 0.05, 0.08, 0.15
		/// give the x of the 0.08 sample. Throws when the edge sample already exceeds it.
		/// </summary>
		private static double FindApproxLastBelowRelativeAmplitude(CurveSection curveSection, Line baseline, Side side, double relativeAmplitude) {
			int indexExtreme = FindPeakExtreme(curveSection, baseline);
			double extremeDY = EvalDY(curveSection, indexExtreme, baseline);
			double peakAmplitude = GetPeakAmplitude(curveSection, indexExtreme, baseline);
			IDoubleArray xVec = curveSection.XVector;
			IDoubleArray yVec = curveSection.YVector;

			IncrementalVectorScanner incrScanner = new IncrementalVectorScanner(xVec);
			int indexLeftNatural = incrScanner.findFirstHigher(curveSection.XLeft);
			int indexRightNatural = incrScanner.findLastLower(curveSection.XRight);

			int sectionTestSpan;
			if (side == Side.Left)
				sectionTestSpan = indexExtreme + 1 - indexLeftNatural;
			else
				sectionTestSpan = indexRightNatural + 1 - indexExtreme;

			double x0 = baseline.X0;
			double y0 = baseline.Y0;
			double dydx = baseline.DYDX;

			int indexBlLast = -1; // last before amplitude relative is achieved
			for (int i = 0; i < sectionTestSpan; i++) {
				int index;
				if (side == Side.Left)
					index = indexLeftNatural + i;
				else
					index = indexRightNatural - i;

				double x = xVec[index];
				double y = yVec[index];
				double baselineY = y0 + (x - x0) * dydx;
				double dy = y - baselineY;
				double sample = dy / peakAmplitude;
				if (sample > relativeAmplitude)
					break;

				indexBlLast = index;
			}

			if (indexBlLast < 0)
				throw new CalculationFailedException("No points below the given amplitude");

			return xVec[indexBlLast];
		}
		#endregion


		#region Calculate baseline using bulk

		/// <summary>
		/// Uses the edge chord as a rough baseline to find where the peak starts rising, then keeps
		/// only part of the flat stretch between the edge and that point.
		/// </summary>
		private static Range DetermineBaselineBulkSpan(CurveSection curveSection, Side side) {
			Line approxBaseline = CalculateApproximateBaseline(curveSection);
			if (approxBaseline == null)
				throw new CalculationFailedException("Could not determine baseline");

			double actualBaselineFitLeftLimit = FindApproxLastBelowRelativeAmplitude(curveSection, approxBaseline, side, BaselineBulkRelativeAmplitude);
			if (side == Side.Left) {
				double x0 = curveSection.XLeft;
				// Example: XLeft 0 and limit 4 give the range [0, 2].
				double x1 = x0 + (actualBaselineFitLeftLimit - x0) * BaselineBulkMargin;
				return new Range(x0, x1);
			}
			double x2 = curveSection.XRight;
			// Example: XRight 10 and limit 7 give the range [8.5, 10].
			double x3 = x2 - (x2 - actualBaselineFitLeftLimit) * BaselineBulkMargin;
			return new Range(x3, x2);
		}

		/// <summary>
		/// Fits a single line through both bulk ranges together, so the left and right flat
		/// stretches both constrain the slope.
		/// </summary>
		private static Line CalculateBaselineByLineOverBulk(CurveSection curveSection) {
			Range rangeLeft = DetermineBaselineBulkSpan(curveSection, Side.Left);
			Range rangeRight = DetermineBaselineBulkSpan(curveSection, Side.Right);

			double origin = curveSection.XLeft;
			SectionPolyFitter fitter = new SectionPolyFitter(1, new Range(origin, curveSection.XRight));
			fitter.Add(new CurveSection(curveSection.XVector, curveSection.YVector, rangeLeft));
			fitter.Add(new CurveSection(curveSection.XVector, curveSection.YVector, rangeRight));
			double[] coeff = fitter.End();
			if (coeff == null)
				throw new CalculationFailedException("Failed to determine the baseline");

			double y0 = coeff[0];
			// The fit is normalized to the whole section, so coefficient 0 is y at XLeft and
			// coefficient 1 is the rise across the section; e.g. span 10 and coefficient 5 give
			// slope 0.5.
			double dydx = coeff[1] / (curveSection.XRight - origin);
			return new Line(origin, y0, dydx);
		}

		/// <summary>
		/// Fits a separate polynomial to each bulk range, evaluates each at its section edge, and
		/// joins the two edge values with a straight line.
		/// </summary>
		private static Line CalculateBaselineByBulkPolylets(CurveSection curveSection, int degree) {
			Range rangeLeft = DetermineBaselineBulkSpan(curveSection, Side.Left);
			Range rangeRight = DetermineBaselineBulkSpan(curveSection, Side.Right);

			double[] coeffLeft = FitPoly(new CurveSection(curveSection.XVector, curveSection.YVector, rangeLeft.Min, rangeLeft.Max), degree, true);
			if (coeffLeft == null)
				throw new CalculationFailedException("Not sufficient input data");

			// rangeLeft starts at XLeft, so this evaluates the left fit at normalized 0.
			double yStart = PeakLab.EvalPoly(coeffLeft, (curveSection.XLeft - rangeLeft.Min) / rangeLeft.Length);

			double[] coeffRight = FitPoly(new CurveSection(curveSection.XVector, curveSection.YVector, rangeRight.Min, rangeRight.Max), degree, true);
			if (coeffRight == null)
				throw new CalculationFailedException("Not sufficient input data");

			// rangeRight ends at XRight, so this evaluates the right fit at normalized 1.
			double yEnd = PeakLab.EvalPoly(coeffRight, (curveSection.XRight - rangeRight.Min) / rangeRight.Length);

			double dYdX = (yEnd - yStart) / curveSection.Range.Length;
			return new Line(curveSection.XLeft, yStart, dYdX);
		}
		#endregion

		#region Inflection
		/// <summary>
		/// Finds the steepest flank between a section edge and the given extreme from forward
		/// differences of neighbouring samples, and returns the tangent through the midpoint of the
		/// winning pair.
		/// </summary>
		private static Line LocateInflectionPointByNumericDiff(CurveSection curveSection, Line baseline, int indexExtreme, Side side) {
			IncrementalVectorScanner scanner = new IncrementalVectorScanner(curveSection.XVector);
			int edgeIndexLeft = scanner.findFirstHigher(curveSection.XLeft);
			int edgeIndexRight = scanner.findLastLower(curveSection.XRight);

			int peakSign = GetPeakSign(curveSection, indexExtreme, baseline);
			// Left of an upward peak the largest rise above the baseline slope wins; on the right
			// the sign flips so the steepest fall wins. A negative peak sign mirrors both.
			int sign = peakSign * ((side == Side.Left) ? 1 : -1);

			int lIndex, rIndex;
			if (side == Side.Left) {
				lIndex = edgeIndexLeft;
				rIndex = indexExtreme;
			} else {
				lIndex = indexExtreme;
				rIndex = edgeIndexRight;
			}
			IDoubleArray xVec = curveSection.XVector;
			IDoubleArray yVec = curveSection.YVector;
			double baselineDYDX = baseline.DYDX;

			double inflectionDYDX = 0.0;
			double inflectionX = double.NaN;
			double inflectionY = double.NaN;
			double maxWeightedDDYDX = double.NegativeInfinity;
			for (int i = lIndex + 1; i <= rIndex; i++) {
				double x0 = xVec[i - 1];
				double y0 = yVec[i - 1];
				double x1 = xVec[i];
				double y1 = yVec[i];
				// Invalid differences are skipped, and if every pair is skipped the NaN x triggers
				// the exception below.
				double dydx = (y1 - y0) / (x1 - x0);
				if (DoubleUtilities.IsValid(dydx)) {
					double dDYDX = dydx - baselineDYDX;
					double weightedDDYDX = dDYDX * sign;
					if (weightedDDYDX > maxWeightedDDYDX) {
						maxWeightedDDYDX = weightedDDYDX;
						inflectionDYDX = dydx;
						// Example, upward peak on the left with a flat baseline: pair slopes 0.5,
						// 2.0 and 1.0 select the 2.0 pair.
						inflectionX = (x0 + x1) * 0.5;
						inflectionY = (y0 + y1) * 0.5;
					}
				}
			}
			if (Double.IsNaN(inflectionX))
				throw new CalculationFailedException("Failed to find inflection point");
			return new Line(inflectionX, inflectionY, inflectionDYDX);
		}

		/// <summary>
		/// Like the index overload, but smooths the slope with a sliding least-squares line over an
		/// x window of relativeDiffWindowWidth times the section span, adding points at the head
		/// and subtracting them at the tail.
		/// </summary>
		private static Line LocateInflectionPointByNumericDiff(CurveSection curveSection, Line baseline, Side side, double relativeDiffWindowWidth) {
			int indexExtreme = FindPeakExtreme(curveSection, baseline);
			IncrementalVectorScanner scanner = new IncrementalVectorScanner(curveSection.XVector);
			int edgeIndexLeft = scanner.findFirstHigher(curveSection.XLeft);
			int edgeIndexRight = scanner.findLastLower(curveSection.XRight);

			int peakSign = GetPeakSign(curveSection, indexExtreme, baseline);
			int sign = peakSign * ((side == Side.Left) ? 1 : -1);

			int lIndex, rIndex;
			if (side == Side.Left) {
				lIndex = edgeIndexLeft;
				rIndex = indexExtreme;
			} else {
				lIndex = indexExtreme;
				rIndex = edgeIndexRight;
			}

			double xLeft = curveSection.XLeft;
			double xSpan = curveSection.XRight - curveSection.XLeft;
			double diffWindowWidth = xSpan * relativeDiffWindowWidth;
			IDoubleArray xVec = curveSection.XVector;
			IDoubleArray yVec = curveSection.YVector;
			double baselineDYDX = baseline.DYDX;

			LeastSquareFitter fitter = new LeastSquareFitter(2);
			double[] baseHead = new double[2];

			int iDelete = lIndex;
			double maxWeightedDDYDX = double.NegativeInfinity;
			double inflectionRelativeDYDX = 0.0;
			double inflectionX = double.NaN;
			double inflectionY = double.NaN;
			for (int i = lIndex; i <= rIndex; i++) {
				double x = xVec[i];
				double y = yVec[i];
				if (DoubleUtilities.IsValid(y)) {
					baseHead[0] = 1.0;
					// x is measured from XLeft to keep the sums in the fitter small.
					baseHead[1] = x - xLeft;
					fitter.addLine(baseHead, y);
				}
				double xForwardLimit = x - diffWindowWidth;
				// Tail points are removed only while more than three remain, so the line always
				// has enough points even where samples are sparse.
				while (xVec[iDelete] < xForwardLimit && i - iDelete > 2) {
					double ydelete = yVec[iDelete];
					if (DoubleUtilities.IsValid(ydelete)) {
						baseHead[0] = 1.0;
						baseHead[1] = xVec[iDelete] - xLeft;
						fitter.subtractLine(baseHead, ydelete);
					}
					iDelete++;
				}
				// Slopes are taken only once the window has covered its full width from the first
				// sample.
				if (xForwardLimit >= xVec[lIndex]) {
					double[] abTmp = fitter.solve();
					if (abTmp != null) {
						double dDYDX = abTmp[1] - baselineDYDX;
						double weightedDDYDX = dDYDX * sign;
						if (weightedDDYDX > maxWeightedDDYDX) {
							maxWeightedDDYDX = weightedDDYDX;
							inflectionRelativeDYDX = abTmp[1];
							// The tangent point is the window centre, with y taken from the fitted
							// line, not from a raw sample.
							inflectionX = (x + xVec[iDelete]) * 0.5;
							inflectionY = abTmp[0] + (inflectionX - xLeft) * inflectionRelativeDYDX;
						}
					}
				}
			}
			if (double.IsNaN(inflectionX))
				throw new CalculationFailedException("Failed to find inflection point");
			return new Line(inflectionX, inflectionY, inflectionRelativeDYDX);
		}

		/// <summary>
		/// Locate inflection by polynomal curve fitting.
		/// </summary>
		private static Line LocateInflectionPointByPoly(CurveSection curveSection, Line baseline, Side side, double relativeAmplitudeSpan) {
			// The cubic is fitted between two relative amplitudes centred on half height; a span
			// of 0.6 gives 0.2 and 0.8.
			double relativeAmplitudeLeft = (1.0 - relativeAmplitudeSpan) * 0.5;
			double relativeAmplitudeRight = 1.0 - relativeAmplitudeLeft;

			double xLeft =
				FindApproxRelativeAmplitude(curveSection, baseline, side, relativeAmplitudeLeft);
			double xRight =
				FindApproxRelativeAmplitude(curveSection, baseline, side, relativeAmplitudeRight);

			double x0 = Math.Min(xLeft, xRight);
			double x1 = Math.Max(xLeft, xRight);

			double[] poly = FitPoly(new CurveSection(curveSection.XVector, curveSection.YVector, x0, x1), 3, true);
			double xSpan = x1 - x0;
			if (poly == null)
				throw new CalculationFailedException("Could not find inflection point");

			double[] polyDiff1 = DifferentiatePoly(poly);
			double[] polyDiff2 = DifferentiatePoly(polyDiff1);

			// The second derivative of the cubic is linear, d0 + d1·t, so the inflection lies at t
			// = -d0/d1 in normalized units; e.g. a2 = -0.9 and a3 = 0.6 give t = 0.5.
			double xInflection = -polyDiff2[0] / polyDiff2[1];
			double xGuess = x0 + xSpan * xInflection;
			if (xGuess < x0 || xGuess > x1 || !DoubleUtilities.IsValid(xGuess))
				throw new CalculationFailedException("Failed to locate inflection point");

			double yInflectionDiff = PeakLab.EvalPoly(polyDiff1, xInflection);
			double yInflection = PeakLab.EvalPoly(poly, xInflection);
			// The derivative is per normalized unit; dividing by the real span turns it into
			// dy/dx.
			double dYdX = (yInflectionDiff / xSpan);
			return new Line(xGuess, yInflection, dYdX);
		}
		#endregion

		#region Onset/Offset

		/// <summary>
		/// Returns the x where the inflection tangent meets the baseline; used for both onset and
		/// offset.
		/// </summary>
		private static double CalculateOnSet(CurveSection curveSection, Line baseline, Line inflection) {
			double xLow = curveSection.XLeft;
			double yLow = baseline.Evaluate(xLow);
			double yInflectionLow = inflection.Evaluate(xLow);
			// Solves baseline(xLow) + s_b·dx = tangent(xLow) + s_i·dx; example: flat baseline at 0
			// and tangent slope 2 through (5,5) give dx = 5/2 = 2.5.
			double dx = (yLow - yInflectionLow) / (inflection.DYDX - baseline.DYDX);
			double oLow = xLow + dx;
			if (!DoubleUtilities.IsValid(oLow))
				throw new CalculationFailedException("Failed to calculate OnSet/OffSet");
			// Parallel lines produce an invalid result, and a crossing outside the section is
			// rejected as well.
			if (oLow < curveSection.XLeft || oLow > curveSection.XRight)
				throw new CalculationFailedException("Failed to calculate OnSet/OffSet");
			return oLow;
		}
		#endregion

		#region integral
		/// <summary>
		/// Integrates the baseline-corrected signal from XLeft to XRight through the lazy corrected
		/// view.
		/// </summary>
		private static double IntegratePeak(CurveSection curveSection, Line baseline) {
			BaselineCorrdYVec baselineCorrdYVec = new BaselineCorrdYVec(curveSection.XVector, curveSection.YVector, baseline);
			// Throws
			double integral = DoubleVectorIntegrator.integrate(curveSection.XLeft, curveSection.XRight, curveSection.XVector, baselineCorrdYVec);
			return integral;
		}
		#endregion

		#region Analysis
		/// <summary>
		/// Combines the steepest-flank tangent at the given peak with its baseline crossing.
		/// </summary>
		private static SlopeAnalysis AnalyseSlope(CurveSection curveSection, Line baseline, int indexPeak, Side side) {
			Line inflection = LocateInflectionPointByNumericDiff(curveSection, baseline, indexPeak, side);
			double xInflectionBaselineIntersect = CalculateOnSet(curveSection, baseline, inflection);
			return new SlopeAnalysis(inflection, xInflectionBaselineIntersect);
		}

		/// <summary>
		/// Result order matters: the baseline must exist before the peaks are found, and the onset
		/// and offset use the first and last entries of the left-to-right peak list.
		/// </summary>
		public static PeakAnalysis AnalysePeak(CurveSection curveSection) {
			// Fails early with its own message when the edge chord cannot be formed; the result is
			// not used further here.
			Line approxBaseline = CalculateApproximateBaseline(curveSection);
			if (approxBaseline == null)
				throw new CalculationFailedException("Baseline could not be determined");

			Line baseline = CalculateBaselineByBulkPolylets(curveSection, 1);
			// FindAllPeaks always yields at least the main extreme, so the first and last indices
			// below exist.
			int[] peakIndices = FindAllPeaks(curveSection, baseline, DefaultPeakletThreshold);
			Point2d[] peakCoords = new Point2d[peakIndices.Length];
			for (int i = 0; i < peakIndices.Length; i++) {
				int indexPeak = peakIndices[i];
				Point2d peakCoord = new Point2d(curveSection.XVector[indexPeak], curveSection.YVector[indexPeak]);
				peakCoords[i] = peakCoord;
			}

			SlopeAnalysis onSet = null;
			// Onset, offset and integral are optional: a failure leaves null or Undefined instead
			// of discarding the whole analysis.
			try {
				onSet = AnalyseSlope(curveSection, baseline, peakIndices[0], Side.Left);
			} catch (CalculationFailedException) {
			}
			SlopeAnalysis offSet = null;
			try {
				offSet = AnalyseSlope(curveSection, baseline, peakIndices[peakIndices.Length - 1], Side.Right);
			} catch (CalculationFailedException) {
			}
			DoubleEx integral = DoubleEx.Undefined;
			try {
				integral = (DoubleEx)IntegratePeak(curveSection, baseline);
			} catch (CalculationFailedException) { }

			Range range = new Range(curveSection.XLeft, curveSection.XRight);
			return new PeakAnalysis(range, baseline, peakCoords, onSet, offSet, integral);
		}
		#endregion Analysis
	}

	#region Line
	/// <summary>
	/// Straight line in point-slope form: a reference point (X0, Y0) plus a slope.
	/// </summary>
	public class Line {
		private double x0;
		private double y0;
		private double dydx;

		public Line(double x0, double y0, double dydx) {
			this.x0 = x0;
			this.y0 = y0;
			this.dydx = dydx;
		}

		public double X0 { get { return x0; } }
		public double Y0 { get { return y0; } }
		public double DYDX { get { return dydx; } }

		/// <summary>
		/// Example: X0 2, Y0 1 and slope 0.5 give 3 at x = 6.
		/// </summary>
		public double Evaluate(double x) {
			return y0 + (x - x0) * dydx;
		}
	}
	#endregion

	#region SlopeAnalysis

	/// <summary>
	/// Pairs the tangent at a flank's inflection point with the x where that tangent crosses the
	/// baseline.
	/// </summary>
	public class SlopeAnalysis {
		Line inflection;
		double inflectionBaselineIntersect;

		public SlopeAnalysis(Line inflection, double inflectionBaselineIntersect) {
			this.inflection = inflection;
			this.inflectionBaselineIntersect = inflectionBaselineIntersect;
		}

		public Line Inflection { get { return inflection; } }
		public double XBaselineIntersection { get { return inflectionBaselineIntersect; } }
	}

	#endregion



	#region SinglePeak
	/// <summary>
	/// One detected peak: its sample coordinate and its signed height above the baseline.
	/// </summary>
	public class SinglePeak {
		private Point2d peakCoord;
		private double peakAmplitude;

		public SinglePeak(Point2d peakCoord, double peakAmplitude) {
			this.peakCoord = peakCoord;
			this.peakAmplitude = peakAmplitude;
		}

		public Point2d PeakCoord { get { return peakCoord; } }
		public double PeakAmplitude { get { return peakAmplitude; } }
	}
	#endregion


	#region PeakAnalysis
	/// <summary>
	/// Result of AnalysePeak; the peak amplitudes are derived from the baseline once, at
	/// construction.
	/// </summary>
	public class PeakAnalysis {
		private Range range;
		private Line baseline;
		SinglePeak[] peaks;
		private SlopeAnalysis onSet;
		private SlopeAnalysis offSet;
		private DoubleEx integral;

		public PeakAnalysis(Range range, Line baseline, Point2d[] peakCoords, SlopeAnalysis onSet, SlopeAnalysis offSet, DoubleEx integral) {
			this.range = range;
			this.baseline = baseline;
			this.peaks = new SinglePeak[peakCoords.Length];
			for (int i = 0; i < this.peaks.Length; i++) {
				Point2d pc = peakCoords[i];
				// Signed amplitude: negative for a peak that lies below the baseline.
				double pkAmpl = pc.y - baseline.Evaluate(pc.x);
				this.peaks[i] = new SinglePeak(pc, pkAmpl);
			}
			this.onSet = onSet;
			this.offSet = offSet;
			this.integral = integral;
		}

		public Range Range { get { return range; } }
		public Line Baseline { get { return baseline; } }
		public SlopeAnalysis OnSet { get { return onSet; } }
		public SlopeAnalysis OffSet { get { return offSet; } }
		public DoubleEx Integral { get { return integral; } }
		public int NumPeaks { get { return peaks.Length; } }
		/// <summary>
		/// Peaks are ordered left to right; indices run from 0 to NumPeaks-1, and others raise the
		/// usual array index exception.
		/// </summary>
		public SinglePeak GetPeak(int indexPeak) {
			return peaks[indexPeak];
		}
	}
	#endregion
}
