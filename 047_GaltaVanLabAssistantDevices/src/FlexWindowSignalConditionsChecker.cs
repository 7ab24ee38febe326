using System;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Util.StdMath;
using System.Collections;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary> 
	/// Checks whether the current window of measurement data satisfies given conditions.
	/// 
	/// Input points that arrive closer in time than a minimum interval are averaged into one point.
	/// 
	/// Conditions are specified in terms of maximum standard deviation and maximum slope of a 
	/// linear least-square fit of measurement data (as a function of time) within the window.
	/// 	
	/// The window maintainer starts with the fit of the latter half of the window and extends it
	/// backwards as long as that can make the fit satisfy the conditions.
	/// </summary>
	public class FlexWindowSignalConditionsChecker
		
	{
		/// <summary>
		/// Indices into the six-element streamed matrix, read as the normal-equation terms of the
		/// line fit: A11 = n, A12 = sum t, R1 = sum y, A22 = sum t^2, R2 = sum y*t, SqRgt = sum
		/// y^2.
		/// </summary>
		private const int IndexA11 = 0;
		private const int IndexA12 = 1;
		private const int IndexR1 = 2;
		private const int IndexA22 = 3;
		private const int IndexR2 = 4;
		private const int IndexSqRgt = 5;

		private double windowWidth;


		/// <summary> Square of condition <i>maximum standard deviation</i>. </summary>
		private double condSqStdDev;


		/// <summary> Condition <i>maximum slope</i>. </summary>
		private double condSlope;


		/// <summary> History of (time,value) tuples of input signal data. </summary>
		private WindowHistory windowHistory;

		/// <summary> The smallest difference in time t(k+1) - t(k) within the window history. </summary>
		private double minTimeStep;

		/// <summary> Time offset. Only used internally for numerical reasons. </summary>
		private double timeOrigin;
		/// <summary> Tells whether the time offset is set. </summary>
		private bool hasTimeOrigin;



		/// <summary> Matrix elements of a curve fit from an index up to an append count. </summary>
		private class Bookmark {
			/// <summary>
			/// Index of the oldest point included in the sums; the fit always runs from here up to
			/// appendCount.
			/// </summary>
			internal int index;
			/// <summary>
			/// Index of the newest point included in the sums. The fit is stale when this is below
			/// the checker's appendCount.
			/// </summary>
			internal int appendCount;
			internal double[] streamedMatrix;

			internal Bookmark(int index, int appendCount, double[] streamedMatrix)
			{
				this.index = index;
				this.appendCount = appendCount;
				this.streamedMatrix = streamedMatrix; 
			}
			// Bookmark matrix format
			// => [n, sum t, sum y, sum t^2, sum y*t, sum y^2]
		}

		private Bookmark halfWindowBookmark;

		/// <summary> Flag to allow the half window bookmark to initialize lazily but still work well. </summary>
		private bool hasInitializedHalfWindowBookmark;

		/// <summary> The lowest index valid point. </summary>
		private int indexOldestValidPoint;

		/// <summary> Tells whether the history spans more than half the window. </summary>
		private bool isHistoryFull = false;

		private double timeMostRecentPoint;
		private bool hasTimeMostRecentPoint;

		private double timeLastPoint;
		private bool hasTimeLastPoint;

		/// <summary> Added, but not flushed, input signal data. </summary>
		private double yBunchedSum;

		/// <summary> Number of yet not flushed input signal data. </summary>
		private int nBunched;

		/// <summary> Goes true when the conditions are satisfied. </summary>
		private bool areConditionsSatisfied;


		/// <summary> Maintained least-square-error solution matrices. </summary>
		private ArrayList lastBookmarks = new ArrayList();

		private ArrayList newBookmarks = new ArrayList();

		private Bookmark lastSuccessBookmark;



		private ArrayList confinesWindows = new ArrayList();


		/// <summary> A time-dependent confining line pre-cursor object. </summary>
		private class ConfiningLine { 
			internal double dydt, y0, t0;
			internal int indexStart, indexEnd;
			internal ConfiningLine(double dydt, double y0, double t0, int indexStart, int indexEnd)
			{
				this.dydt = dydt;
				this.y0 = y0;
				this.t0   = t0;
				this.indexStart = indexStart;
				this.indexEnd   = indexEnd;
			}

		}

		/// <summary> An index window containing two confining lines pre-cursor object. </summary>
		private class Confines {
			internal int indexStart;
			internal int indexEnd;
			internal ConfiningLine upper;
			internal ConfiningLine lower;
			internal Confines(ConfiningLine upper, ConfiningLine lower)
			{
				this.upper = upper;
				this.lower = lower;
				this.indexStart = upper.indexStart;
				this.indexEnd   = upper.indexEnd;
			}
		}


		private int nSolves = 0;

		/// <summary> Tells whether a point is currently being added. </summary>
		private bool isInsideAdd = false;
		private System.Threading.Thread threadInside = null;

		/// <summary> Minimum acceptable time between two measurement points. Flat condition. </summary>
		private double minAllowedDeltaTime = .9;
		private bool hasMinAllowedDeltaTime = true;
		
		/// <summary> Index of the most recently added point. </summary>
		private int appendCount = -1;

		internal FlexWindowSignalConditionsChecker(double windowWidth)
		{
			this.windowWidth = windowWidth;

			// dump the window
			windowHistory = new WindowHistory(windowWidth);
			// Index 0 with appendCount -1 and zero sums stands for an empty fit;
			// UpdateHalfWindowBookmark sets the real index on the first point.
			halfWindowBookmark = new Bookmark(0, appendCount, new double[6]);

			ConditionStdDev = 0.2e-6;
			ConditionSlope = 5.555555555555555e-7;
		}

		private double GetTimeOfPoint_Age(int age)
		{
			return GetDataPoint_Age(age).Time;
		}

		private double GetTimeOfIndex(int index)
		{
			// Converts an absolute index to an age; the newest point has age 0. For example, with
			// appendCount 10, index 7 is age 3.
			return GetDataPoint_Age(appendCount - index).Time;
		}

		private DataPoint GetDataPoint_Age(int age)
		{
			return windowHistory.GetPoint(age);
		}

		private void AddPointToMatrix(int age, double[] streamedMatrix)
		{
			DataPoint p = GetDataPoint_Age(age);

			// Perform translation of the time origin
			double t = p.Time - timeOrigin;

			// Each element must stay in the order [n, sum t, sum y, sum t^2, sum y*t, sum y^2];
			// CalculateQuality and the Index constants read them by position.
			streamedMatrix[0] += 1.0;
			streamedMatrix[1] += t;
			streamedMatrix[2] += p.Y;

			streamedMatrix[3] += t * t;
			streamedMatrix[4] += p.Y * t;

			streamedMatrix[5] += p.Y * p.Y;
		}

		private void SubtractPointFromMatrix(int age, double[] streamedMatrix)
		{
			DataPoint p = GetDataPoint_Age(age);

			// Perform translation of the time origin
			double t = p.Time - timeOrigin;

			// This must exactly reverse AddPointToMatrix for the same point, otherwise sliding
			// bookmarks drift from a fresh sum.
			streamedMatrix[0] -= 1.0;
			streamedMatrix[1] -= t;
			streamedMatrix[2] -= p.Y;

			streamedMatrix[3] -= t * t;
			streamedMatrix[4] -= p.Y * t;

			streamedMatrix[5] -= p.Y * p.Y;
		}

		/// <summary>
		/// Picks the cached bookmark that is cheapest to iterate to the requested index. For
		/// lastBookmarks, the cost also counts the points appended since that bookmark was made.
		/// </summary>
		private Bookmark FindClosestBookmark(int index)
		{
			Bookmark bestBookmark = halfWindowBookmark;
			int bestD = Math.Abs(index - bestBookmark.index);

			// Prefer the most recently calculated bookmark
			if (newBookmarks.Count > 0) {
				Bookmark bookmark = (Bookmark)newBookmarks[newBookmarks.Count-1];
				bestBookmark = bookmark;
				bestD = Math.Abs(index - bestBookmark.index);
			}

			for (int i = 0; i < lastBookmarks.Count; i++) {
				Bookmark bookmark = (Bookmark)lastBookmarks[i];
				int d 
					= Math.Abs(index - bookmark.index)
						+ Math.Abs(appendCount - bookmark.appendCount);

				if (bestBookmark == null || d < bestD) {
					bestBookmark = bookmark;
					bestD = d;
				}
			}
			
			return bestBookmark;
		}
	
		private Bookmark IterateBookmark(Bookmark bookmark, int index)
		{
			// Get the actual matrix data to work with
			double[] bookmarkMatrix = (double[])bookmark.streamedMatrix.Clone();

			// Iterate the start window overs addition of new point
			int nAdd = appendCount - bookmark.appendCount;
			// First brings the sums up to date by adding the nAdd newest points (ages 0 to
			// nAdd-1). Then it moves the oldest edge from bookmark.index to index.
			for (int i = 0; i < nAdd; i++) {
				AddPointToMatrix(i, bookmarkMatrix);
			}

			// Iterate the end window overs addition/substraction of old points
			int indexEnd = bookmark.index;
			if (index < indexEnd) {
				// Extend to lower indices
				for (int i = index; i < indexEnd; i++) {
					// Adds points from index up to, but not including, the old start, which was
					// already summed.
					AddPointToMatrix(appendCount - i, bookmarkMatrix);
				}
			} else {
				// Shrink to higher indices
				for (int i = indexEnd; i < index; i++) {
					SubtractPointFromMatrix(appendCount - i, bookmarkMatrix);
				}
			}
	
			return new Bookmark(index, appendCount, bookmarkMatrix);
		}

		private struct Quality {
			internal double y, slope, squareErrSum;
			internal int ndf;
			internal Quality(double y, double slope, double squareErrSum, int ndf) {
				this.y = y;
				this.slope = slope;
				this.squareErrSum	= squareErrSum;
				this.ndf = ndf;
			}
		}

		/// <summary>
		/// Solves the 2x2 normal equations for intercept and slope at the time origin. It then
		/// returns the residual sum of squares: sum y^2 + sum yfit^2 - 2 sum y*yfit. If all times
		/// are equal, d is zero and the results are infinite or NaN.
		/// </summary>
		private Quality CalculateQuality(double[] streamedMatrix, int ndf, double time)
		{
			nSolves++;

			double n   = streamedMatrix[0];
			double st  = streamedMatrix[1];
			double sttt = streamedMatrix[3];
			// d = n*sum t^2 - (sum t)^2, the determinant. For example, times 0,1,2 give 3*5 - 9 =
			// 6.
			double d   = n * sttt - st * st;

			double dinv = 1.0 / d;

			double sy = streamedMatrix[2];
			double syt = streamedMatrix[4];
			double dinvtt = sttt * dinv;
			double dinvnt = -st * dinv;
			double dinvnn = n * dinv;
			double yfit0 =  dinvtt * sy + dinvnt * syt;
			double slope = dinvnt * sy + dinvnn * syt;

			double syyt = n * yfit0 + st * slope;
			double syyttt = st * yfit0 + sttt * slope;
			double x2 = yfit0 * syyt + slope * syyttt;

			double syyn = yfit0 * sy + slope * syt;

			// This expanded form can go slightly negative from cancellation when the fit is nearly
			// exact.
			double squareErrSum = streamedMatrix[5] + x2 - 2.0 * syyn;
			if (squareErrSum < 0) { squareErrSum = 0.0; } // round-off errors only

			// Evaluate the fitted line at the given time
			double yTranslated = yfit0 + slope * (time - timeOrigin);

			return new Quality(yTranslated, slope, squareErrSum, ndf);
		}

		private Quality CalculateQuality(Bookmark bookmark)
		{
			// The fit covers appendCount - index + 1 points. With two parameters this leaves, for
			// example, 10 points giving ndf 8. Two or fewer points make ndf zero or negative.
			int ndf = bookmark.appendCount - bookmark.index + 1 - 2; // minus two for the two fitted parameters
			double time = GetTimeOfIndex(bookmark.index);
			return CalculateQuality(bookmark.streamedMatrix, ndf, time);
		}

		private void VerifyBookmark(Bookmark bookmark)
		{
		}

		private Bookmark CalculateNewBookmarkAtIndex(int index, bool memorize)
		{
			Bookmark closestBookmark = FindClosestBookmark(index);
			VerifyBookmark(closestBookmark);
			Bookmark newBookmark = IterateBookmark(closestBookmark, index);

			if (memorize) {
				newBookmarks.Add(newBookmark);
			}

			// Verify result
			VerifyBookmark(newBookmark);
		
			return newBookmark;
		}
	
		private Quality CalculateQualityAtIndex(int index, bool memorize)
		{
			Bookmark bookmark = CalculateNewBookmarkAtIndex(index, memorize);

			// We found the matrix sum at this index
			Quality quality = CalculateQuality(bookmark);	

			return quality;
		}


		/// <summary>
		/// Keeps a running fit over the points no older than windowWidth/2 from the newest. It adds
		/// the newest point (age 0) and drops points from the old end as they leave the half
		/// window.
		/// </summary>
		private void UpdateHalfWindowBookmark()
		{
			AddPointToMatrix(0, halfWindowBookmark.streamedMatrix);
			if (!hasInitializedHalfWindowBookmark) { // lazy init hack
					halfWindowBookmark.index = appendCount;
					hasInitializedHalfWindowBookmark = true;
			}
			while (true) {
				double time = GetTimeOfIndex(halfWindowBookmark.index);
				// The newest point always satisfies this condition, so the loop ends before the
				// index passes appendCount.
				if (timeMostRecentPoint - time <= windowWidth / 2) {
					break;
				}
				SubtractPointFromMatrix(appendCount - halfWindowBookmark.index, halfWindowBookmark.streamedMatrix);
				halfWindowBookmark.index++;
				// A point has fallen out of the half window, so the history now spans more than
				// half the window.
				isHistoryFull = true;
			}
			halfWindowBookmark.appendCount = appendCount;
			VerifyBookmark(halfWindowBookmark);
		}

		
		/// <summary>
		/// Fits a line to the indices indexStart..indexEnd, with time relative to the end point. It
		/// returns two parallel lines with that slope, through the highest and lowest points, so
		/// that together they bound all the points.
		/// </summary>
		private Confines CalculateConfines(int indexStart, int indexEnd)
		{
			double timeEnd = GetTimeOfIndex(indexEnd);
			
			// Perform a linear fit of the points
			LeastSquareFitter leastSquareFitter = new LeastSquareFitter(2);
			double[] lineVector = new double[2];

			// The start is clamped so that no trimmed point is read from the history.
			if ((indexStart - indexOldestValidPoint) < 0) { indexStart = indexOldestValidPoint; }

			for (int i = indexStart; i <= indexEnd; i++) {
				DataPoint point = GetDataPoint_Age(appendCount - i);
				lineVector[0] = 1;
				lineVector[1] = point.Time - timeEnd;
				leastSquareFitter.addLine(lineVector, point.Y);
			}
			double[] solution = leastSquareFitter.solve();
			
			// If the fitter returns no solution, both confining lines collapse to one flat line
			// through the end point.
			if (solution == null) {
				// Just confine it for no slope...
				DataPoint point = GetDataPoint_Age(appendCount - indexEnd);
				ConfiningLine line = new ConfiningLine(0.0, point.Y, point.Time, indexEnd, indexEnd);
				return new Confines(line, line);
			} 

			double dydt = solution[1];

			double maxY = Double.NegativeInfinity;
			double minY = Double.PositiveInfinity;

			// Find the highest and lowest line y value, assuming 
			// a line with slope dydt through timeEnd
			for(int i = indexStart; i <= indexEnd; i++) {
				DataPoint point = GetDataPoint_Age(appendCount - i);
				double y = point.Y - dydt * (point.Time - timeEnd);
				
				if (y > maxY) { maxY = y; }
				if (y < minY) { minY = y; }
			}

			ConfiningLine upper = new ConfiningLine(dydt, maxY, timeEnd, indexStart, indexEnd);
			ConfiningLine lower = new ConfiningLine(dydt, minY, timeEnd, indexStart, indexEnd);
			return new Confines(upper, lower);
		}

		/// <summary>
		/// Adds one confining segment per call while the half window start is ahead of the last
		/// segment's end. Segments share their end index. A segment is dropped once it lies wholly
		/// before the oldest valid point.
		/// </summary>
		private void MonitorConfines()
		{
			int newIndexStart = indexOldestValidPoint;

			if (confinesWindows.Count > 0) {
				Confines c = (Confines)confinesWindows[confinesWindows.Count-1];
				newIndexStart = c.indexEnd;
			}

			// Check if we can or should compute another confining space window
			if (halfWindowBookmark.index - newIndexStart > 0) {
				int indexStart = newIndexStart;
				// The segment length is windowWidth/4 counted in points, not time. This assumes
				// about one point per time unit.
				int indexEnd = indexStart + (int)(windowWidth/4);
				Confines confines
					= CalculateConfines(indexStart, indexEnd);

				confinesWindows.Add(confines);
			}

			// Check whether the first one isn't receding too big
			if (confinesWindows.Count > 0) {
				Confines firstConfines = (Confines)confinesWindows[0];
				if (indexOldestValidPoint - firstConfines.indexEnd > 0) {
					confinesWindows.RemoveAt(0);
				}
			}
		}

		private ConfiningLine GetConfiningLine(int atIndex, bool upper)
		{
			for (int i = 0; i < confinesWindows.Count; i++) {
				Confines confines = (Confines)confinesWindows[i];
				// Segments share end indices, so the first match wins at a boundary index.
				if (confines.indexStart - atIndex <= 0 && confines.indexEnd - atIndex >= 0) {
					if (!upper) {
						return confines.lower;
					} else {
						return confines.upper;
					}
				}
			}
			throw new CalculationFailedException("No confines for given index");
		}

		private double EvaluateLineAtIndex(ConfiningLine line, int index)
		{
			double time = GetTimeOfIndex(index);
			return line.y0 + line.dydt * (time - line.t0);
		}

		private void ValidateState()
		{
			for (int i = 0; i < lastBookmarks.Count; i++) {
				Bookmark bookmark = (Bookmark)lastBookmarks[i];
			}
		}

		private void InternalAddPoint(double timeNewPoint, double yNewPoint)
		{
			// Marks a call in progress and records the calling thread.
			this.isInsideAdd = true;
			this.threadInside = System.Threading.Thread.CurrentThread;
			try {
				// Set time origin
				if (!hasTimeOrigin) {
					timeOrigin = timeNewPoint;
					hasTimeOrigin = true;
				}

		
				// Store the smallest observed time interval between two points
				if (hasTimeMostRecentPoint) {
					double delta = timeNewPoint - timeMostRecentPoint;
					if (delta < minTimeStep) {
						minTimeStep = delta;
					}
				}

				// Store time of most recent point
				timeMostRecentPoint = timeNewPoint;
				hasTimeMostRecentPoint = true;


				// Add the point to the history
				windowHistory.AddPoint(timeNewPoint, yNewPoint);
				// appendCount is now the index of the point just added; at age 0 it is the newest
				// point.
				appendCount++;

				// Update window fit
				UpdateHalfWindowBookmark();

				// Monitor the confine windows
				MonitorConfines();

				try {
			
					// The result is cleared on every point and set again only by this search.
					areConditionsSatisfied = false;
					lastSuccessBookmark = null;

					if (isHistoryFull) {
						// Start with the fit of the latter half of the window and extend it backwards
						Bookmark bookmark = halfWindowBookmark;
						while (true) {
							Quality quality = CalculateQuality(bookmark);
							// Mean squared residual per degree of freedom, compared with the
							// squared standard-deviation limit.
							double squareErrAvg = quality.squareErrSum / quality.ndf;
							bool isCondStd  = squareErrAvg <= condSqStdDev;
							bool isCondSlop = Math.Abs(quality.slope) < condSlope;

							if (isCondStd && isCondSlop) {
								areConditionsSatisfied = true;
								lastSuccessBookmark = bookmark;
								return;
							}

							// Default step: extend the fit back by one point. The checks below can
							// only move r0 further back, never forward.
							int r0 = bookmark.index - 1;
							
							// Check if we are allowed to cut it to a smaller window based on std dev condition
							if (!isCondStd) {
								// Calculate the least minimum confinement window we can reduce interval to
								double r = quality.squareErrSum / condSqStdDev;
                                
								// A bound larger than the whole history can never be reached, so
								// the search gives up.
								if (r > windowHistory.Count) {
									break;
								}

								int rCeiling = (int)Math.Ceiling(r);

								int newR0 = appendCount - rCeiling - 1;
								if (newR0 - r0 < 0) { r0 = newR0; }
							}

							// Check also for slope criterion
							if (!isCondSlop) {
								// get the smallest interval that can yield a satisfying least square fit
								// conserving the conditions

								bool isIncreasingSlope = quality.slope > 0;

								bool usePositiveLine = isIncreasingSlope;
								// With a positive slope, the upper confining line is used. It
								// bounds how far extra points can pull the slope down.
								ConfiningLine confiningLine = GetConfiningLine(bookmark.index, usePositiveLine);


								if (confiningLine.indexStart < r0) {
									double wantedSlope = isIncreasingSlope ? condSlope : -condSlope;

									int indexStart = confiningLine.indexStart;
									if (indexStart - indexOldestValidPoint < 0) { indexStart = indexOldestValidPoint; }

									double timeStart = GetTimeOfIndex(indexStart);
									double timeEnd = GetTimeOfIndex(bookmark.index);

									double[] m = bookmark.streamedMatrix;
									double n   = m[IndexA11];
									double st  = m[IndexA12];
									double sy  = m[IndexR1];
									double stt = m[IndexA22];
									double syt = m[IndexR2];

									// The confining line, with time relative to the time origin
									double lineT0 = confiningLine.t0 - timeOrigin;
									double lineY0 = confiningLine.y0;
									double lineSlope = confiningLine.dydt;

									// Number of points on the confining line at time lineT0 + dt needed to pull
									// the fit slope to the wanted slope: numerator / (qa*dt^2 + qb*dt + qc)
									double numerator = n * syt - st * sy - wantedSlope * (n * stt - st * st);
									double qa = wantedSlope * n - n * lineSlope;
									double qb = wantedSlope * 2.0 * n * lineT0 - wantedSlope * 2.0 * st - n * lineY0 - n * lineSlope * lineT0 + st * lineSlope + sy;
									double qc = wantedSlope * n * lineT0 * lineT0 + wantedSlope * stt - 2.0 * wantedSlope * st * lineT0 - n * lineY0 * lineT0 - syt + st * lineY0 + sy * lineT0;

									double dtStart = timeStart - timeOrigin - lineT0;
									double nExtraStart = numerator / (dtStart * dtStart * qa + dtStart * qb + qc);

									double dtEnd = timeEnd - timeOrigin - lineT0;
									double nExtraEnd = numerator / (dtEnd * dtEnd * qa + dtEnd * qb + qc);

									double nExtra;
									if (nExtraStart < nExtraEnd) {
										nExtra = nExtraStart;
									} else {
										nExtra = nExtraEnd;
									}

									// Check the extremum of the denominator if it lies within the interval
									double dtExtremum = -qb / (2.0 * qa);
									if (dtExtremum > dtStart && dtExtremum < dtEnd) {
										Console.WriteLine("Har jag varit här förut?");
										double nExtraExtremum = numerator / (dtExtremum * dtExtremum * qa + dtExtremum * qb + qc);
										if (nExtraExtremum < nExtra) {
											nExtra = nExtraExtremum;
										}
									}

									int newR0;
									// A negative count means the line cannot reach the wanted
									// slope. If it is negative at both ends, the search jumps
									// straight to the segment start; otherwise it steps back only
									// one point.
									if (nExtra < 0) {
										if (nExtraStart < 0 && nExtraEnd < 0) {
											newR0 = confiningLine.indexStart;
										} else {
											Console.WriteLine("Crosses 0 ???(!)");
											newR0 = bookmark.index - 1;
										}
									} else {
										if (nExtra > windowHistory.Count) {
											// The count is capped past the history size, so the
											// ceiling cannot overflow an int. The index is then
											// clamped to the segment start.
											nExtra = windowHistory.Count + 10;
										}
										int nCeiling = (int)Math.Ceiling(nExtra);
										newR0 = bookmark.index - nCeiling;
										if (newR0 - confiningLine.indexStart < 0) { newR0 = confiningLine.indexStart; }
									}

									if (newR0 - r0 < 0) { r0 = newR0; }
								}
							}

							// Stop when the window cannot be extended further back
							if (r0 - indexOldestValidPoint < 0) {
								break;
							}

							bookmark = CalculateNewBookmarkAtIndex(r0, true);

						} // End while(true)
					} // End if (isHistoryFull)
				} finally {
					// Update our container of useful bookmarks
					windowHistory.Trim(); // Note! Trimming made here only...
					// The oldest stored point has age Count-1. For example, with appendCount 100
					// and Count 30, the oldest point is index 71.
					indexOldestValidPoint = appendCount - windowHistory.Count + 1;
					lastBookmarks.Clear();
					for (int i = 0; i < newBookmarks.Count; i++) {
						Bookmark bookmark = (Bookmark)newBookmarks[i];
						// Keeps only bookmarks whose start point still exists, so they are safe
						// starting points for the next point.
						if (bookmark.index - indexOldestValidPoint >= 0) {
							lastBookmarks.Add(bookmark);
						}
					}
					newBookmarks.Clear();
				}
			} finally {
				threadInside = null;
				isInsideAdd = false;
			}
		}

		public void AddPoint(double time, double y)
		{
				// Add unflushed value
				yBunchedSum += y;
				nBunched++;

				// Decide whether to add the point or to wait for more points
				if (hasMinAllowedDeltaTime && hasTimeLastPoint && time - timeLastPoint < minAllowedDeltaTime) {
					return;
				}

				// Calculate average of bunched values
				double yNew = yBunchedSum / nBunched;

				// Add the averaged value
				InternalAddPoint(time, yNew);

				// Update last time of actual adding
				timeLastPoint = time;
				hasTimeLastPoint = true;

				// Reset to allow further bunchings
				yBunchedSum = 0.0;
				nBunched = 0;
		}

		public void Reset()
		{
			// dump the window
			windowHistory = new WindowHistory(windowWidth);

			// reset time of last point
			hasTimeLastPoint = false;

			// reset time origin and indices
			hasTimeOrigin = false;
			appendCount = -1;
			hasTimeMostRecentPoint = false;
			// Must match the constructor's empty-fit state so that the lazy index set in
			// UpdateHalfWindowBookmark runs again.
			halfWindowBookmark = new Bookmark(0, appendCount, new double[6]);
			hasInitializedHalfWindowBookmark = false;
			indexOldestValidPoint = 0;
			isHistoryFull = false;

			// reset condition monitors
			yBunchedSum = 0.0;
			nBunched = 0;
			areConditionsSatisfied = false;
			lastSuccessBookmark = null;

			// dump the window fits
			lastBookmarks.Clear();
			newBookmarks.Clear();
			confinesWindows.Clear();
		}

		/// <summary> Gets whether the conditions of slope and standard deviation are satisfied. </summary>
		public bool AreConditionsSatisfied { 
			get {
				return areConditionsSatisfied;
			}
		}

		/// <summary> Gets whether the history spans more than half of <see cref="WindowLength"/>. </summary>
		public bool IsHistoryFull { 
			get {
				return isHistoryFull;
			}
		}

		public double WindowLength {
			get {
				return windowWidth;
			}
		}

		/// <summary> Condition <i>maximum standard deviation</i>. </summary>
		public double ConditionStdDev {
			// It is a square root because internally we need its square
			get {
				return Math.Sqrt(condSqStdDev);
			}
			set {
				condSqStdDev = value*value;
			}
		}

		/// <summary> Condition <i>maximum slope</i>. </summary>
		public double ConditionSlope {
			get {
				return condSlope;
			}
			set {
				condSlope = value;
			}
		}

		
		/// <summary> A signal points's linear fit (as a function of time) and goodness. </summary>
		public class Fit { 
			private double y0, t0, slope, stdDev;
			private double timeStart, timeEnd;
			private bool areConditionsSatisfied;
			
			internal void Set(double y0, double t0, double slope, double stdDev, double timeStart, double timeEnd, bool areConditionsSatisfied)
			{
				this.y0 = y0;
				this.t0 = t0;
				this.slope = slope;
				this.stdDev = stdDev;
				this.timeStart = timeStart;
				this.timeEnd = timeEnd;
				this.areConditionsSatisfied = areConditionsSatisfied;
			}

			/// <summary> Gets the linear fit (line) value at time <c>T0</c>. </summary> 
			public double Y0 { 
				get {
					return y0;
				}
			}

			/// <summary> Gets the linear fit (line) time offset; = <c>TimeStart</c>. </summary> 
			public double T0 { 
				get {
					return t0;
				}
			}

			/// <summary> Gets the linear fit (line) slope. </summary> 
			public double Slope { 
				get {
					return slope;
				}
			}

			/// <summary> Gets the linear fit (line) standard deviation. </summary> 
			public double StdDev { 
				get {
					return stdDev;
				}
			}

			/// <summary> Gets the start (first) time of signal points at which this spec of line is calculated. </summary> 
			public double TimeStart { 
				get {
					return timeStart;
				}
			}

			/// <summary> Gets the end (last) time of signal points at which this spec of line is calculated. </summary> 
			public double TimeEnd { 
				get {
					return timeEnd;
				}
			}

			/// <summary> Gets whether the conditions were satisfied when the fit was set. </summary> 
			public bool AreConditionsSatisfied {
				get {
					return areConditionsSatisfied;
				}
			}
		}


		/// <summary> Gets the curve fit of signal points that satisfied the conditions.</summary> 
		public Fit SatisfyingFit {
			get {
				// The fit is recomputed on each read into one shared Fit object, so a later read
				// overwrites an earlier returned value.
				if (!areConditionsSatisfied) {
					throw new InvalidOperationException("Conditions are not satisfied");
				}

				SetFit(lastSuccessBookmark, satisfyingFit);
				return satisfyingFit;
			} 
		}

		private void SetFit(Bookmark bookmark, Fit dstFit)
		{
			// Rebuilds the sums at the bookmark's index up to the current appendCount. The result
			// therefore reflects newer points than the bookmark itself.
			Quality q = CalculateQualityAtIndex(bookmark.index, false);	
			double stdDev = Math.Sqrt(q.squareErrSum/q.ndf);	
			double time = GetTimeOfIndex(bookmark.index);
			dstFit.Set(q.y, time, q.slope, stdDev, time, timeLastPoint, areConditionsSatisfied);
		}

		private Fit satisfyingFit = new Fit();
		private Fit halfWindowFit = new Fit();

		/// <summary> Gets the curve fit of signal points in the latter half of the window. </summary> 
		public Fit HalfWindowFit {
			get {
				SetFit(halfWindowBookmark, halfWindowFit);
				return halfWindowFit;
			} 
		}

		/// <summary> Returns the number of fit quality evaluations. </summary>
		public int NumSolves {
			get {
				return nSolves;
			}
		}


		/// <summary> Evaluates the standard deviation of the fit from the point of the given age to the most recent point. </summary>
		public double DebugEvalStdDev(int age)
		{
			// The age counts back from the newest point. For example, age 10 fits the 11 newest
			// points.
			Quality q = CalculateQualityAtIndex(appendCount-age, false);	
			double squareErrAvg = q.squareErrSum/q.ndf;
			return Math.Sqrt(squareErrAvg);
		}

		/// <summary> Evaluates the slope of the fit from the point of the given age to the most recent point. </summary>
		public double DebugEvalSlope(int age)
		{
			Quality q = CalculateQualityAtIndex(appendCount-age, false);	
			return q.slope;
		}

	}
}
