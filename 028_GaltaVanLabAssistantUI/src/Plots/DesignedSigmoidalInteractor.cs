/*
 * Lets the user design a sigmoid over plotted data with the mouse in three stages: drag out a left
 * baseline range, drag out a right baseline range, then drag a vertical mid-point line between
 * them. The mouse handlers only change the nullable design fields and then call one of the
 * UpdateFitCurves overloads. Those overloads ask SigmoidDesigner for a sigmoid, or for fitted
 * baseline lines when no sigmoid can be built yet, and redraw the plot. When a sigmoid exists, the
 * area of the data minus the sigmoid over the gap between the two ranges is published through
 * ResultsChanged. Stop hands the last designed curve to the plot's interactor manager so it stays
 * visible after the interactor ends.
 */
#region Using directives

using System;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Analysis;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using System.Drawing;

using GaltaVan.UI;
using GaltaVan.Drawing;
using GaltaVan.Util.StdMath.Function;

#endregion

namespace GaltaVan.LabAssistant.UI.Plots {
	internal class DesignedSigmoidalInteractor : PlotInteractorAdapter {
		public event TextEventHandler InfoChanged;
		public event ResultsHandler ResultsChanged;
		/// <summary>
		/// Receives each new Results object; ReportResults raises it every time, even when the
		/// value is unchanged.
		/// </summary>
		public delegate void ResultsHandler (object sender, Results results);
		public class Results {
			/// <summary>
			/// Null means no sigmoid is designed; otherwise the signed area of the data above the
			/// designed sigmoid.
			/// </summary>
			public readonly double? PeakIntegral;
			
			internal Results (double? peakIntegral) {
				PeakIntegral = peakIntegral;
			}
		}
		/// <summary>
		/// Each cursor is loaded as an embedded resource found beside the given type; getCursor
		/// picks one of them for each mouse position.
		/// </summary>
		private static readonly Cursor FitCursor =
				new Cursor(typeof(IntegralInteractor), "integrate.cur");
		protected static readonly Cursor HandCursor =
				new Cursor(typeof(EventMover), "hand_horiz.cur");
		protected static readonly Cursor ClosedHandCursor =
				new Cursor(typeof(EventMover), "closedhand_horiz.cur");
		private Color fitCurveColor = Color.Cyan;
		
		/// <summary>
		/// Holds the sigmoid function, the two axis scalers and the color so that Stop can pass
		/// CreateCurve as an XYCurveProducer. The curve is then rebuilt on demand, independently of
		/// this interactor's own curve.
		/// </summary>
		private class PosterityCurveCreator {
			private readonly SimpleFunction m_function;
			private readonly ScalarAxisScaler m_xAxisScaler;
			private readonly ScalarAxisScaler m_yAxisScaler;
			private readonly Color m_color;
			
			internal PosterityCurveCreator (SimpleFunction function, ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler, Color color) {
				m_function = function;
				m_xAxisScaler = xAxisScaler;
				m_yAxisScaler = yAxisScaler;
				m_color = color;
			} 
			internal XYCurve CreateCurve () {
				XYCurve curve = new XYCurve (m_xAxisScaler, m_yAxisScaler,
						m_function);
				curve.curveAppearance.curvePen.Color = m_color;
				curve.setName("Designed sigmoid");
				return curve;
			}
		}

		private readonly IPlotContainer m_plotContainer;
		private readonly ScalarAxisScaler m_xAxisScaler;
		private readonly ScalarAxisScaler m_yAxisScaler;
		private readonly PlotDataArray m_dataArray;
		private readonly bool m_sloped;
		private FitUtility.RawCurveData m_rawCurveData;
		private SigmoidDesigner m_designer;
		/// <summary>
		/// Set by Start and cleared by Stop; Stop only saves and cleans up when it is set, so a
		/// second Stop does nothing beyond base.Stop.
		/// </summary>
		private bool m_started;
		/// <summary>
		/// mouseMove compares against this to ignore events that report the same position again.
		/// </summary>
		private Point m_lastMousePos;
		
		//leftRange, rightRange, midCoord ~ non-null means set; null means not set.
		//rangeStart, midGrabOffset, midProposedCoord ~ non-null means currently relevant; null not.

		//rangeStart valid iff leftRange == null
		private double? m_rangeStart = null;

		//rangeStart valid iff rightRange == null
		//midGrabOffset valid iff midProposedCoord == null
		private double? m_midGrabOffset = null;

		//midProposedCoord valid iff midGrabOffset != null
		private double? m_midProposedCoord = null;
		/// <summary>
		/// Set on the first accepted mouse-up. A later left click to the left of its Max clears
		/// both this and the right range, so the design starts over.
		/// </summary>
		private Range? m_leftRange = null;
		private Range? m_rightRange = null;
		
		//midCoord non-null iff leftRange non-null && rightRange non-null
		private double? m_midCoord = null;

		/// <summary>
		/// The baseline painters show straight-line fits of each range while no sigmoid can be
		/// drawn; they are hidden as soon as a sigmoid is shown.
		/// </summary>
		private InteractiveLineManager m_leftBaselinePainter;
		private InteractiveLineManager m_rightBaselinePainter;

		/// <summary>
		/// The start painter marks where a range drag began; m_vLinePainter marks the moving end of
		/// a range drag or the mid-point.
		/// </summary>
		private InteractiveVLineManager m_vStartLinePainter;
		private InteractiveVLineManager m_vLinePainter;
		
		private XYCurve m_fittedXyCurve;
		/// <summary>
		/// Turned on by every left mouse-down and off by RemoveFitPlot. While it is off,
		/// UpdateFitCurves changes nothing on screen except the prompt text.
		/// </summary>
		private bool m_keepXYCurveUpToDate;
		/// <summary>
		/// A single counter is reused by every integration, and beginCount resets it each time.
		/// </summary>
		private IntegralIntervalCounter m_intervalCounter = new IntegralIntervalCounter(true);

		/// <summary>
		/// Starts as an empty result so that CurrentResults is never null.
		/// </summary>
		private Results m_results = new Results(null);
		
		public DesignedSigmoidalInteractor (IPlotContainer plotContainer, ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler, PlotDataArray dataArray, bool sloped) {
			m_plotContainer = plotContainer;
			m_xAxisScaler = xAxisScaler;
			m_yAxisScaler = yAxisScaler;
			m_dataArray = dataArray;
			m_sloped = sloped;
			m_leftBaselinePainter = new InteractiveLineManager (plotContainer, xAxisScaler, yAxisScaler);
			m_rightBaselinePainter = new InteractiveLineManager (plotContainer, xAxisScaler,yAxisScaler);
			m_vStartLinePainter = new InteractiveVLineManager (plotContainer, xAxisScaler, yAxisScaler);
			m_vLinePainter = new InteractiveVLineManager (plotContainer, xAxisScaler, yAxisScaler);
			
			m_leftBaselinePainter.Color = fitCurveColor;
			m_rightBaselinePainter.Color = fitCurveColor;						
			
			// Init must run before any mouse handling, because every fit goes through m_designer.
			Init (dataArray);
			UpdateInfo ();
		}
		
		private void Init (PlotDataArray data) {
			// The extracted x and y arrays, the connect-next flags and the incremental flag are
			// kept for CalculateIntegral, which integrates the raw data again on each update.
			FitUtility.RawCurveData rawData = FitUtility.ExtractRawData (data);
			m_rawCurveData = rawData;
			m_designer = new SigmoidDesigner (rawData.XData, rawData.YData, rawData.Length, m_sloped);
		}
		
		public string Info { get { return m_infoStr; } }
		private string m_infoStr;
		
		private void SetInfo (string infoStr) {
			// Equal strings return early, so InfoChanged fires only on a real change of the
			// prompt.
			if (infoStr == m_infoStr) {
				return;
			}
			m_infoStr = infoStr;
			// The handler is copied to a local so that an unsubscribe between the null check and
			// the call cannot leave a null delegate.
			TextEventHandler infoChanged = InfoChanged;
			if (infoChanged != null) {
				infoChanged (this, new TextEventArgs (infoStr));
			}
		}
		
		public Results CurrentResults { get { return m_results; } }
		
		/// <summary>
		/// Removes the curve from the plot and nulls the field but leaves m_keepXYCurveUpToDate
		/// alone, so the next update recreates the curve. RemoveFitPlot also clears the flag.
		/// </summary>
		protected void HideFitPlot () {
			if (m_fittedXyCurve != null) {
				m_plotContainer.getPlot().removePlotPart(m_fittedXyCurve);
				m_fittedXyCurve = null;
				m_plotContainer.Redraw (m_plotContainer.getPlot().PlotPartArea);
			}
		}
		
		protected virtual void RemoveFitPlot (){
			HideFitPlot ();
			m_keepXYCurveUpToDate = false;
		}
		
		private void HideBaselineInteractives () {
			m_leftBaselinePainter.Hide();
			m_rightBaselinePainter.Hide();
		}
		
		private void  HideInteractives () {
			m_vLinePainter.Hide();
			m_vStartLinePainter.Hide();
			HideBaselineInteractives();
		}
		
		/// <summary>
		/// Uses the same test Stop uses to decide whether to save a curve. The curve starts out
		/// with an empty SimpleFunction, so this is false until a sigmoid has actually been built.
		/// </summary>
		internal bool WouldProducePosterity {
			get {
				if (!m_started) {
					return false;
				}
				if (m_fittedXyCurve != null) {
					SimpleFunction curveFunction = m_fittedXyCurve.GetPlotFunction();
					if (curveFunction is DesignedSigmoidalFunction) {
						return true;
					}
				}
				return false;
			}
		}

		public override void Start() {
			base.Start();
			if (!m_started) {
				m_started = true;
			}
		}
		
		public override void Stop () {
			if (m_started) {
				m_started = false;
			
				// Any previously saved curve is erased first, so at most one designed sigmoid
				// survives. Saving has to happen before RemoveFitPlot, which nulls
				// m_fittedXyCurve.
				m_plotContainer.PlotInteractorManager.EradicatePosterityCurve();
				if (m_fittedXyCurve != null) {
					SimpleFunction curveFunction = m_fittedXyCurve.GetPlotFunction();
					if (curveFunction is DesignedSigmoidalFunction) {
						DesignedSigmoidalFunction designedSigmoid = (DesignedSigmoidalFunction) curveFunction;
						PosterityCurveCreator creator = new PosterityCurveCreator (designedSigmoid, m_xAxisScaler, m_yAxisScaler, fitCurveColor);
						m_plotContainer.PlotInteractorManager.SaveCurveForPosterity (new XYCurveProducer (creator.CreateCurve));
					}
				}
			
				RemoveFitPlot ();
				HideInteractives ();
			}
			base.Stop();
		}

		//x1 and x2 can presumably be taken directly from UB, so it would be better
		//to deal with Range's here?
		private static Range CreateRange(double x1, double x2) {
			// Orders the ends however the user dragged, e.g. (5, 2) becomes [2, 5].
			return new Range (Math.Min(x1, x2), Math.Max(x1, x2));
		}

		/// <summary>
		/// The prompt follows the stage: no left range, then no right range, then both set.
		/// </summary>
		private void UpdateInfo() {
			if (!m_leftRange.HasValue) {
				SetInfo("Mark the left baseline");
				return;
			}
			if (!m_rightRange.HasValue) {
				SetInfo("Mark the right basline");
				return;
			}
			SetInfo("Position the mid-point");
		}

		private void ReportResults (Results results) {
			m_results = results;
			ResultsHandler resultsChanged = ResultsChanged;
			if (resultsChanged != null) {
				resultsChanged (this, results);
			}
		}

		/// <summary>
		/// The counter splits mainRange into sub-intervals using the raw data curve and the
		/// sigmoid. On each sub-interval the sigmoid's integral is subtracted from the data's
		/// integral, and the results are summed. Example: one sub-interval where the data
		/// integrates to 10 and the sigmoid to 7 adds 3.
		/// </summary>
		private double CalculateIntegral (SigmoidDesign sigmoidDesign, Range mainRange) {
			DesignedSigmoidalFunction function = new DesignedSigmoidalFunction (sigmoidDesign);
			GaltaVan.Util.IDoubleVector xData = new GaltaVan.Util.ReadOnlyDoubleVector (m_rawCurveData.XData);
			GaltaVan.Util.IDoubleVector yData = new GaltaVan.Util.ReadOnlyDoubleVector (m_rawCurveData.YData);
			GaltaVan.Util.IBoolVector connNextData = new GaltaVan.Util.ReadOnlyBoolVector (m_rawCurveData.ConnectNextData);
			// beginCount, the addCurve calls and endCount must complete before getNumIntervals and
			// the interval bounds are read.
			m_intervalCounter.beginCount (mainRange.Min, mainRange.Max);
			m_intervalCounter.addCurve (xData, false, null, connNextData, m_rawCurveData.IsIncremental);
			m_intervalCounter.addCurve (function, true);
			m_intervalCounter.endCount();
			
			double total = 0.0;
			for (int intNr = 0; intNr < m_intervalCounter.getNumIntervals(); intNr++) {
				double start = m_intervalCounter.getIntervalStart(intNr);
				double end =  m_intervalCounter.getIntervalEnd (intNr);
				
				//Bundling these two integrations together with m_intervalCounter doesn't seem
				//like the most efficient way to do it, just because m_intervalCounter's bounds change
				//all the time and might conceivably reduce the size of the redudancy. Still,
				//it could e.g. have saved us one integration.
            	total += DoubleVectorIntegrator.integrate (start, end, xData, yData, true, true);
            	// The sigmoid is integrated analytically over the same bounds the data was
            	// integrated on.
            	total -= DesignedSigmoidalFunction.IntegrateSigmoid (sigmoidDesign, new Range (start, end));
			}
			return total;
		}
		
		private void UpdateIntegral(SigmoidDesign sigmoidDesign, Range mainRange) {
			// A null design gives an empty result rather than a zero integral.
			if (sigmoidDesign == null) {
				ReportResults (new Results (null));
				return;				
			}
			double integral = CalculateIntegral (sigmoidDesign, mainRange);
			ReportResults (new Results (integral));
		}
		
		private void ClearIntegral () {
			ReportResults (new Results(null));
		}

		/// <summary>
		/// Fits a straight line to the data inside the range and draws it from range.Min to
		/// range.Max. If the designer returns no line, uiLine stays as the caller left it, which is
		/// hidden.
		/// </summary>
		private void UpdateBaseline(Range range, LineManagerBase uiLine) {
			Line fit = m_designer.FitLine(range);
			if (fit == null) {
				return;
			}
			double fitYMin = fit.Evaluate(range.Min);
			double fitYMax = fit.Evaluate(range.Max);
			uiLine.SetLine(new PointD(range.Min, fitYMin), new PointD(range.Max, fitYMax));
		}

		//leftRange, rightRange, midCoord ~ non-null means set; null means not set.
		//final ~ whether this called after mouse-up
		private void UpdateFitCurves (Range? leftRange, Range? rightRange, double? midCoord, bool final) {
			// Works with whatever ranges and mid-point it is given, which may be provisional
			// values taken from an ongoing drag rather than the committed fields.
			UpdateInfo();
			// The curve is created lazily with an empty function and auto-bounds disabled, then
			// added to the plot once; later calls only swap its function.
			if (m_keepXYCurveUpToDate && m_fittedXyCurve == null) {
				m_fittedXyCurve = new XYCurve (m_xAxisScaler, m_yAxisScaler, new SimpleFunction(new SimpleFunction.Interval[0]));
				m_fittedXyCurve.curveAppearance.curvePen.Color = fitCurveColor;
				m_fittedXyCurve.EnabledAutoBounds = false;
				m_plotContainer.getPlot().addPlotPart(m_fittedXyCurve);
			}

			if  (m_keepXYCurveUpToDate) {
				//flag recording whether fit curve successfully created.
				bool success = false;
				
				// The start line is redrawn on every update while a range drag is in progress.
				if (m_rangeStart.HasValue) {
					m_vStartLinePainter.SetLinePlot(m_rangeStart.Value);
				}
				
				if ((leftRange!= null) && (rightRange != null) && (midCoord != null)) {				
					bool okSloped;
					
					//In the case of the sloped sigmoids, the right hand line is very ill-determined
					//if very early in the decay. It has been known to make whole designer-useless.
					//Hence, only use it if we're sure that the range is sensible, i.e. either
					//do the final thing or that the right-hand range doesn't vanish percentage-wise against
					//the rest of the range. 
					{
						Range range = rightRange.Value;
						// The right range counts as usable during a drag only when it is longer
						// than 20% of the left range. For example, a left length of 10 needs a
						// right length above 2, so a right length of 1.5 is designed only on
						// mouse-up (final). The check applies whether or not m_sloped is set.
						okSloped = range.Length > leftRange.Value.Length*0.2;
					}
					
					if (final || okSloped) {
						// CreateSigmoid may return null, and then the code falls through to the
						// baseline display below.
						SigmoidDesign sigmoidDesign = m_designer.CreateSigmoid(leftRange.Value, rightRange.Value, midCoord.Value);
						if (sigmoidDesign != null) {
							DesignedSigmoidalFunction plotFunction = new DesignedSigmoidalFunction (sigmoidDesign);
							m_fittedXyCurve.setPlotFunction(plotFunction);
							HideBaselineInteractives();
							// During drags, UpdateFitCurves(double) positions the mid line itself
							// after this returns.
							if (final) {
								m_vLinePainter.SetLinePlot(midCoord.Value);
							}
							m_plotContainer.Redraw (m_plotContainer.getPlot().PlotPartArea);
							success = true;
							// Integrates over the gap between the ranges; for example, left [0, 2]
							// and right [8, 10] give [2, 8].
							UpdateIntegral(sigmoidDesign, new Range (leftRange.Value.Max, rightRange.Value.Min));
						}
					}
				}
				// Without a sigmoid, the curve and integral are cleared and whichever ranges exist
				// are shown as fitted baselines.
				if (!success) {
					HideFitPlot();
					HideBaselineInteractives();
					ClearIntegral ();
					if (leftRange != null) {
						UpdateBaseline(leftRange.Value, m_leftBaselinePainter);
					}
					if (rightRange != null) {
						UpdateBaseline(rightRange.Value, m_rightBaselinePainter);
					}
				}
			}
		}

		/// <summary>
		/// The final update uses only the committed fields.
		/// </summary>
		void UpdateFitCurves () {
			UpdateFitCurves (m_leftRange, m_rightRange, m_midCoord,  true);
		}
		
		/// <summary>
		/// activeCoord is the cursor's plot x. It is read as the moving end of the left range, then
		/// of the right range, then as the mid-point. The first two stages require m_rangeStart to
		/// be set; mouseDown sets it before calling.
		/// </summary>
		private void UpdateFitCurves(double activeCoord) {
			if (!m_leftRange.HasValue) {
				UpdateFitCurves(CreateRange(m_rangeStart.Value, activeCoord), null, null, false);
			} else if (!m_rightRange.HasValue) {
				Range range = CreateRange(m_rangeStart.Value, activeCoord);
				// The provisional mid-point lies halfway across the gap; for example, left Max 2
				// and right Min 8 give 5.
				double mid = (m_leftRange.Value.Max + range.Min)*0.5;
				UpdateFitCurves(m_leftRange, range, mid, false);
			} else {
				UpdateFitCurves(m_leftRange, m_rightRange, activeCoord, false);
				m_vLinePainter.SetLinePlot(activeCoord);
			}
		}

		/// <summary>
		/// Clears every design field and releases mouse capture. It returns false so handlers can
		/// pass its result on as "not handled".
		/// </summary>
		protected bool CancelDesign () {
			HideInteractives();
			RemoveFitPlot ();
			m_leftRange = null;
			m_rightRange = null;
			m_midCoord = null;
			m_rangeStart = null;
			m_midGrabOffset = null;
			m_midProposedCoord = null;
			m_plotContainer.setCapture (false);
			UpdateInfo();
			return false;
		}

		/// <summary>
		/// A mid-point being dragged takes precedence over the committed one. A hit is any x within
		/// 5 screen pixels, e.g. a line at pixel 100 is grabbed from 95 to 105.
		/// </summary>
		private bool WouldGrabMidLine(int x) {
			double? midCoord = m_midCoord;
			if (m_midProposedCoord != null) {
                midCoord = m_midProposedCoord;
			}
			if (midCoord != null) {
                double screenMidCoord = m_xAxisScaler.PlotToScreenDouble (midCoord.Value);
				double mx = Math.Abs(screenMidCoord-x);
				if (mx <= 5) {
					return true;
				}
			}
			return false;
		}

        public override bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled) {

			// An event already handled by another interactor is ignored completely, including the
			// stored mouse position.
			if (handled) {
                return false;
			}
		
			m_lastMousePos.X = e.X;
            m_lastMousePos.Y = e.Y;
		
			// A right click aborts only the mid-point drag if one is active; otherwise it discards
			// the whole design.
			if (e.Button == MouseButtons.Right) {
				if (m_midGrabOffset != null) {
					m_midGrabOffset = null;
					m_midProposedCoord = null;
					return true;
				} else {
					return CancelDesign();	
				}
			} else if (e.Button == MouseButtons.Left) {
                double plotCoord = m_xAxisScaler.ScreenToPlot (e.X);
				// Every left press re-enables curve display, even after RemoveFitPlot.
				m_keepXYCurveUpToDate = true;
				if (m_leftRange != null) {
					if (plotCoord < m_leftRange.Value.Max) {
                        m_leftRange = m_rightRange = null;
					}
				}
				{
					Point mousePt = new Point (e.X, e.Y);
					Plot plot = m_plotContainer.getPlot();
					RectangleF plotRect = plot.PlotPartArea;					
					if (plotRect.Contains(mousePt)) {
						// While the right range is missing, a press starts a new range drag and
						// captures the mouse so the release is still received outside the control.
						if (m_rightRange == null) {
							m_rangeStart = plotCoord;
							m_plotContainer.setCapture(true);
                            UpdateFitCurves(plotCoord);
						} else if (WouldGrabMidLine(e.X)) {
							// The offset keeps the line's position relative to the cursor, so it
							// does not jump; for example, mid 5.0 grabbed at 4.9 gives an offset
							// of 0.1.
							m_midGrabOffset = m_midCoord.Value - plotCoord;
							m_midProposedCoord = m_midCoord.Value;
							UpdateFitCurves (m_midProposedCoord.Value);
						} else {
							CancelDesign();							
						}
					} else {
                        return CancelDesign();
					}
				}
			}
			return false;
		}

		public override bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled) {
			m_lastMousePos.X = e.X;
			m_lastMousePos.Y = e.Y;

			//so that ContinuousScroll actually stops...
            m_plotContainer.ContinuousScroll (0.0f, 0.0f);
			m_plotContainer.setCapture(false);
			
			Plot plot = m_plotContainer.getPlot();
			RectangleF plotRect = plot.PlotPartArea;
			// The release x is clamped to the plot area's left and right edges before conversion,
			// so the x used never lies beyond them.
			float bString = (float)DoubleUtilities.clamp(e.X, plotRect.Left, plotRect.Right);
			
			// This branch finishes a range drag; the start line and moving line are hidden before
			// the result is applied.
			if (m_rangeStart != null) {
				HideInteractives();
				double rangeStart = m_rangeStart.Value;
				m_rangeStart = null;
				if (plotRect.Contains(bString, e.Y)) {
                    double plotCoord = m_xAxisScaler.ScreenToPlot (bString);
					// A release at exactly the start coordinate gives a zero-width range, and the
					// design is cancelled.
					if (plotCoord != rangeStart) {
						Range range =	CreateRange (rangeStart, plotCoord);
						if (m_leftRange != null) {
							// A new range that starts at or before the left range's Max replaces
							// the left range instead of becoming the right one.
							if (range.Min <=  m_leftRange.Value.Max) {
								m_leftRange = null;
							}
						}
						if (m_leftRange == null) {
							m_leftRange = range;
						} else {
							m_rightRange = range;
							// The initial mid-point is centered in the gap; for example, left Max
							// 2 and right Min 8 give 5.
							m_midCoord = (m_leftRange.Value.Max+m_rightRange.Value.Min)*0.5;
						}
						UpdateFitCurves();
					} else {
						return CancelDesign();						
					}
				} else {
					// A release outside the plot keeps the committed design only if a mid-point
					// grab is pending; otherwise it cancels.
					if (m_midGrabOffset != null) {
						m_midGrabOffset = null;
						m_midProposedCoord = null;
						UpdateFitCurves();
						return true;
						
					} else {
						return CancelDesign();
					}
				}
				return true;
			} else if (m_midGrabOffset != null) {
				double mgo = m_midGrabOffset.Value;
				m_midGrabOffset = null;
				double plotCoord = m_xAxisScaler.ScreenToPlot (bString);
				// The new mid-point is clamped into the gap between the ranges, for example into
				// [2, 8].
				double newMidCoord = DoubleUtilities.clamp (plotCoord+mgo, m_leftRange.Value.Max, m_rightRange.Value.Min);
				if (plotRect.Contains(bString, e.Y)) {
					// Only a point strictly inside the gap is accepted. With a gap [2, 8], a
					// cursor at 9 clamps to 8 and is rejected, and the previous mid-point is kept.
					if ((newMidCoord > m_leftRange.Value.Max) && (newMidCoord < m_rightRange.Value.Min)) {
						m_midCoord = newMidCoord;
					} else {
						m_midGrabOffset = null;
					}
				} else {
					m_midGrabOffset = null;
				}
				
				m_midProposedCoord = null;
				UpdateFitCurves();
				return true;
			}
			return false;
		}
		
		public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled) {
			// Repeated events at the same position are ignored.
			if (m_lastMousePos.X == e.X && m_lastMousePos.Y == e.Y) {
				return false;
			}
			m_lastMousePos = new Point (e.X, e.Y);
			Plot plot = m_plotContainer.getPlot();
			RectangleF plotRect = plot.PlotPartArea;
			
			// During a drag, the distance past the left or right edge becomes the scroll velocity;
			// for example, 30 px past the right edge gives 30, and inside the plot it gives 0,
			// which stops scrolling.
			if (m_rangeStart != null  || m_midGrabOffset != null) {
				float xVel = 0.0f;
				float tempX = e.X;
				if (tempX > plotRect.Right) {
					xVel = tempX - plotRect.Right;
					tempX = plotRect.Right;
				}
				if (tempX < plotRect.Left) {
					xVel = tempX - plotRect.Left;
					tempX = plotRect.Left;
				}
            	m_plotContainer.ContinuousScroll(xVel, 0.0f);				
			}
			
			double plotCoord = m_xAxisScaler.ScreenToPlot (e.X);
			
			if (m_rangeStart != null) {
				// The moving line is hidden while it would coincide with the start line.
				if (plotCoord != m_rangeStart.Value) {
					m_vLinePainter.SetLinePlot (plotCoord);
				} else  {
					m_vLinePainter.Hide();
				}
				// Moving outside the plot area hides all interactives and the curve until the
				// cursor comes back.
				if (plotRect.Contains(e.X, e.Y)) {
					double v = plotCoord;
					UpdateFitCurves(v);
				} else {
					HideInteractives ();
					HideFitPlot();
				}
				return true;
			} else if (m_midGrabOffset != null) {
				if (plotRect.Contains(e.X, e.Y)) {
					// The proposed mid-point follows the cursor plus the grab offset, clamped to
					// the gap. Unlike a range drag, this branch returns false.
					m_midProposedCoord = DoubleUtilities.clamp(plotCoord + m_midGrabOffset.Value, m_leftRange.Value.Max, m_rightRange.Value.Min);
					UpdateFitCurves (m_midProposedCoord.Value);
	           	} else {
	           		HideInteractives ();
	           		HideFitPlot();
	           	}
			}
			return false;
		}
		
        public override bool mouseEnter (bool handled) {
        	bool result = base.mouseEnter (handled);
        	return result;
        }
        public override bool mouseLeave (bool handled) {
        	bool result = base.mouseLeave (handled);
        	return result;
        }
		
		/// <summary>
		/// The cursor shows a closed hand during a mid drag, an open hand near the mid line, an
		/// arrow right of the left range once both ranges exist, and otherwise the fit cursor.
		/// </summary>
		public override Cursor getCursor(int x, int y) {
			if (this.m_midProposedCoord != null) {
				return ClosedHandCursor;
			}
			if (WouldGrabMidLine(x)) {
				return HandCursor;
			}
			if (m_rightRange != null) {
				double mouseCoord = m_xAxisScaler.ScreenToPlot(x);
				if ((mouseCoord >= m_leftRange.Value.Max)) {
					return Cursors.Arrow;
				}
			}
			return FitCursor;
		}
		
		public override void Paint (HybridGraphics g, RectangleF paintRect) {
			// The fitted curve is a plot part drawn by the plot, so only the four line painters
			// are drawn here.
			base.Paint (g, paintRect);
			m_leftBaselinePainter.Paint(g);
			m_rightBaselinePainter.Paint(g);
			m_vLinePainter.Paint(g);
			m_vStartLinePainter.Paint(g);
		}
	}
}
