/*
 * Lets the user drag a horizontal range across the plot area and fits a model to the plotted data
 * inside that range, redrawing the fitted curve while the mouse moves. Each mouse move or release
 * is turned into a numbered request for a BackgroundFitter worker thread. The worker keeps only
 * the newest request, runs a quick fit and then, if nothing newer arrived, a slower fit with
 * errors. Results return through NewFit, which drops stale counts and marshals them to the main
 * thread, where UpdateFitPlot draws the curve. Start must run before any drag, because it creates
 * the fitter. Stop hands over any pending extrapolated curve and ends the worker thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Analysis.TableAlgebra;
using GaltaVan.Util.StdMath;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.Util.StdMath.Statistics;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.Drawing;

namespace GaltaVan.LabAssistant.UI.Plots {
  /// <summary>
  /// Interacts with the drag and update of a fit. Fits are made using the total range to date as the data set for fits, and override any fit made earlier.
  /// Fits are made in a background thread, and updates are displayed through events.
  /// </summary>
	public abstract class InteractiveFitInteractor : IPlotInteractor {
		/// <summary>
		/// Loaded from a resource found relative to the IntegralInteractor type; getCursor returns
		/// it only inside the plot part area.
		/// </summary>
		private static readonly Cursor FitCursor = new Cursor(typeof(IntegralInteractor), "integrate.cur");

    /// <summary>
    /// Immutable pair of plot-coordinate points for the press and the current or release position.
    /// It keeps the drag direction, unlike the fit range, which RunFitter sorts, and it travels
    /// with the request into the event args.
    /// </summary>
    public class StartEndData {
      PointD start;

      PointD end;

      internal StartEndData(PointD start, PointD end) {
        this.start = start;
        this.end = end;
      }

      internal StartEndData(double xStart, double yStart, double xEnd, double yEnd) :
                            this(new PointD(xStart, yStart), new PointD(xEnd, yEnd)) {
      }

      public PointD Start {
        get {
          return start;
        }
      }

      public PointD End {
        get {
          return end;
        }
      }
    }

    protected IPlotContainer plotContainer;

    /// <summary>
    /// Owns one worker thread, started in the constructor. Its request fields are guarded by a lock
    /// on the owner, so Owner must be set before StartFitting is called; InitFitter does this
    /// straight after creation. Newer requests overwrite the pending slot, so requests queued while
    /// a fit runs collapse into one.
    /// </summary>
    protected abstract class BackgroundFitter {
      private InteractiveFitInteractor owner = null;

      private ThreadEx thread;

      private bool stopped = false;

      /// <summary>
      /// Set when a running fit is interrupted so that its result is discarded; cleared at the end
      /// of each fit phase.
      /// </summary>
      private bool interrupted = false;

      private bool fitInProgress = false;

      /// <summary>
      /// True only between a delivered quick fit with no newer request waiting and the end of the
      /// error phase; StartFitting interrupts only in this phase.
      /// </summary>
      private bool calculatingErrors = false;

      private bool hasPendingFit = false;

      private double pendingStart;

      private double pendingEnd;

      private StartEndData pendingStartEndData;

      private int pendingFitCount;

      /// <summary>
      /// Manual-reset event: several Set calls before the worker wakes still give a single fit,
      /// using the last stored values.
      /// </summary>
      private readonly System.Threading.ManualResetEvent startFit =
                                  new System.Threading.ManualResetEvent(false);

      /// <summary>
      /// The thread starts at once but blocks on startFit until the first request, so it never
      /// touches the still-null owner before then.
      /// </summary>
      internal BackgroundFitter() {
        thread = new ThreadEx(new System.Threading.ThreadStart(this.RunFitter));
        thread.Start();
      }

      /// <summary>
      /// A null return counts as a failed fit and makes the owner hide the curve.
      /// </summary>
      protected abstract InteractiveFitResults PerformFit(double start, double end);

      protected abstract InteractiveFitResults PerformFitWithErrors(double start, double end);

      /// <summary>
      /// ResetFitter runs after every discarded fit and after every error phase; InterruptFitter is
      /// called only while fitInProgress is true, to make the running fit stop early.
      /// </summary>
      protected abstract void ResetFitter();
      protected abstract void InterruptFitter();

      internal InteractiveFitInteractor Owner {
        get { return owner; }
        set { owner = value; }
      }

      /// <summary>
      /// Callers pass increasing fitCount values. A quick fit already running is allowed to finish,
      /// but its result is later superseded. Only an error calculation is interrupted, so dragging
      /// never waits for slow error estimates.
      /// </summary>
      internal void StartFitting(int fitCount, double start, double end, StartEndData startEndData) {
        lock (owner) {
          hasPendingFit = true;
          pendingStart = start;
          pendingEnd = end;
          pendingStartEndData = startEndData;
          pendingFitCount = fitCount;
          if (calculatingErrors) {
            Interrupt();
          }
          startFit.Set();
        }
      }

      private void RunFitter() {
        try {
          while (!stopped) {
            try {
              startFit.WaitOne();

              double start;
              double end;
              int fitCount;
              StartEndData startEndData;
              InteractiveFitResults results;
              InteractiveFitEventArgs e;

              lock (owner) {
                fitInProgress = true;
                // The range is sorted here, so dragging from x=5 back to x=2 fits [2, 5].
                start = Math.Min(pendingStart, pendingEnd);
                end = Math.Max(pendingStart, pendingEnd);
                startEndData = pendingStartEndData;
                fitCount = pendingFitCount;

                // Reset happens inside the lock. A StartFitting arriving after this point sets the
                // event again and is not lost.
                startFit.Reset();
                hasPendingFit = false;
              }

              #region Fit
              // Runs outside the lock, so the UI thread can queue newer requests while the fit is
              // computed.
              results = PerformFit(start, end);

              lock (owner) {
                if (!interrupted && (results != null)) {
                  e = new InteractiveFitEventArgs(start, end, results,
                                                  startEndData.Start, startEndData.End,
                                                  false);
                  owner.NewFit(fitCount, e);

                  // If a newer request arrived during the fit, the error phase is skipped and the
                  // loop picks up the new request at once.
                  if (!hasPendingFit) {
                    calculatingErrors = true;
                  }
                } else {
                  // Reached for interrupted or null results; only a null result reports failure,
                  // while an interrupted one is silently dropped.
                  ResetFitter();

                  if (results == null)
                    owner.FitFailed(fitCount);
                  fitInProgress = false;
                }
                interrupted = false;
              }
              #endregion

              #region Error calculations than can be user interrupted
              if (calculatingErrors) {
                // Runs unlocked and can be cut short by StartFitting through Interrupt; its result
                // is delivered with ErrorsCalculated set.
                InteractiveFitResults resultsWithErrors = PerformFitWithErrors(start, end);

                lock (owner) {
                  if (!interrupted && (resultsWithErrors != null)) {
                    e = new InteractiveFitEventArgs(start, end, resultsWithErrors,
                                                    startEndData.Start, startEndData.End,
                                                    true);
                    owner.NewFit(fitCount, e);
                  }
                  // The fitter is reset whether or not the result was delivered, ready for the
                  // next request.
                  ResetFitter();
                  interrupted = false;

                  calculatingErrors = false;
                  fitInProgress = false;
                }
              }
              #endregion
            } catch (System.Threading.ThreadInterruptedException) {
            }
          }
        } catch (System.Threading.ThreadAbortException) {
        } catch (Exception e) {
          // Any other exception is reported and ends the loop, so no further fits are made by this
          // fitter.
          Unexpected.exception(e);
        }
      }

      /// <summary>
      /// Locks on the fitter object rather than the owner; StartFitting calls it while already
      /// holding the owner lock.
      /// </summary>
      internal void Interrupt() {
        lock (this) {
          if (fitInProgress) {
            InterruptFitter();
            interrupted = true;
          }
        }
      }

      /// <summary>
      /// Marks the loop as stopped and interrupts the thread, so a WaitOne blocked on startFit
      /// throws ThreadInterruptedException and the loop condition then ends it.
      /// </summary>
      internal void Stop() {
        lock (owner) {
          if (fitInProgress) {
            InterruptFitter();
            interrupted = true;
          }
          stopped = true;
          thread.Interrupt();
        }
      }

      /// <summary>
      /// Read without taking the lock.
      /// </summary>
      internal bool FitInProgress {
        get { return fitInProgress; }
      }
    }

    /// <summary>
    /// Convert between screen pixels and plot values for the two axes.
    /// </summary>
    private ScalarAxisScaler xAxisScaler;
    private ScalarAxisScaler yAxisScaler;

    /// <summary>
    /// The data array the fit should be based on.
    /// </summary>
    protected PlotDataArray dataArray;

    /// <summary>
    /// Raised by CancelFit when an active drag is abandoned.
    /// </summary>
    public event EventHandler FitCancelled;

    /// <summary>
    /// Raised when a left press inside the plot area begins a drag.
    /// </summary>
    public event EventHandler FitStarted;

    protected void OnFitCancelled(EventArgs e) {
      if (FitCancelled != null) {
        FitCancelled(this, e);
      }
    }

    /// <summary>
    /// Builds the function drawn for the fit over [xMin, xMax]; ExecuteExtrapolation passes
    /// infinite bounds to get the unbounded curve.
    /// </summary>
    public abstract SimpleFunction CreateFitFunction(double xMin, double xMax,
                                                     InteractiveFitResults results);

    /// <summary>
    /// Receives the raw arrays from FitUtility.ExtractRawData; nData is the number of valid points.
    /// </summary>
    protected abstract BackgroundFitter CreateBackgroundFitter(double[] xData, double[] yData, int nData, bool isIncremental);

    /// <summary>
    /// Null until Start and again after Stop; mouseUp and mouseMove dereference it while a drag is
    /// active.
    /// </summary>
    InteractiveFitInteractor.BackgroundFitter backgroundFitter = null;

    /// <summary>
    /// Created once in the constructor so NewFit can post them to the main thread with BeginInvoke.
    /// </summary>
    InteractiveFitEventHandler internalFitChangedHandler;
    InteractiveFitEventHandler internalFitFinishedHandler;
    EventHandler internalFitFailedHandler;

    /// <summary>
    /// Latest results seen on the main thread, including null after a failure; extrapolation and
    /// subtraction use it.
    /// </summary>
    InteractiveFitResults m_lastFitResults = null;

    XYCurve fittedXyCurve = null;

    /// <summary>
    /// Set when a drag starts and cleared by RemoveFitPlot. While false, UpdateFitPlot never
    /// creates a new curve, so late results after a clear do not bring it back.
    /// </summary>
    bool m_keepXYCurveUpToDate = false;

    void InitFitter(PlotDataArray data) {
      FitUtility.RawCurveData x = FitUtility.ExtractRawData(data);

      backgroundFitter = CreateBackgroundFitter(x.XData, x.YData, x.Length, x.IsIncremental);
      backgroundFitter.Owner = this;
    }

    // Basic definitions of an interactive fit ----------------
    Color fitCurveColor = Color.Cyan;

    /// <summary>
    /// Changing the colour also recolours a curve already on screen and redraws the plot area.
    /// </summary>
    public Color FitCurveColor {
      get { return fitCurveColor; }
      set {
        fitCurveColor = value;
        if (fittedXyCurve != null) {
          fittedXyCurve.curveAppearance.curvePen.Color = value;
          plotContainer.Redraw(plotContainer.getPlot().PlotPartArea);
        }
      }
    }

    /// <summary>
    /// Removes only the curve; the keep-up-to-date flag stays set, so the next result recreates it.
    /// </summary>
    protected void HideFitPlot() {
      if (fittedXyCurve != null) {
        plotContainer.getPlot().removePlotPart(fittedXyCurve);
        fittedXyCurve = null;
        plotContainer.Redraw(plotContainer.getPlot().PlotPartArea);
      }
    }

    protected virtual void RemoveFitPlot() {
      HideFitPlot();
      m_keepXYCurveUpToDate = false;
    }

    /// <summary>
    /// No thread is started here; Start creates the background fitter.
    /// </summary>
    public InteractiveFitInteractor(IPlotContainer plotContainer, ScalarAxisScaler xAxisScaler,
                                    ScalarAxisScaler yAxisScaler,
                                    PlotDataArray dataArray) {
      this.plotContainer = plotContainer;
      this.xAxisScaler = xAxisScaler;
      this.yAxisScaler = yAxisScaler;

      this.dataArray = dataArray;

      internalFitChangedHandler = new InteractiveFitEventHandler(InternalFitChanged);
      internalFitFinishedHandler = new InteractiveFitEventHandler(InternalFitFinished);
      internalFitFailedHandler = new EventHandler(InternalFitFailed);
    }

    /// <summary>
    /// Acts only while a drag is active. It returns true when it cancelled something, and it
    /// releases mouse capture.
    /// </summary>
    protected bool CancelFit() {
      if (fitStart.Valid) {
        if (fitDrawn) {
          using (HybridGraphics g = plotContainer.CreateGraphics()) {
          }
        }

        RemoveFitPlot();

        fitStart = DoubleEx.Undefined;
        ptFitStart = PointDEx.Undefined;

        OnFitCancelled(EventArgs.Empty);
        plotContainer.setCapture(false);

        return true;
      }

      return false;
    }

    public void ClearFit() {
      RemoveFitPlot();
    }

    /// <summary>
    /// Valid only from a left press inside the plot area until release or cancel; it also blocks
    /// scale changes.
    /// </summary>
    DoubleEx fitStart = DoubleEx.Undefined;
    PointDEx ptFitStart;

    /// <summary>
    /// Tracks whether XOR lines are on screen. Drawing the same lines again erases them, so this
    /// flag must always match the screen.
    /// </summary>
    bool vLineCursorDrawn;

    bool fitDrawn;

    /// <summary>
    /// Screen x of the press, in pixels; fitStart holds the same point in plot units.
    /// </summary>
    float mouseStart;

    /// <summary>
    /// Position where the lines were last drawn, used to erase them exactly.
    /// </summary>
    Point lastMousePos = new Point();

    /// <summary>
    /// Draws with XOR, so a second call with the same arguments restores the pixels. With pos1
    /// equal to pos2 only one line is drawn, because drawing it twice would cancel it out.
    /// </summary>
    private void DrawVLineCursor(HybridGraphics g, float pos1, float pos2) {
      Plot plot = plotContainer.getPlot();
      RectangleF r = plot.PlotPartArea;

      g.GdiGraphics.DrawLine(GdiPens.White, pos1, r.Top, pos1, r.Bottom,
                             RasterOp.TargetXorPen);
      if (pos1 != pos2) {
        g.GdiGraphics.DrawLine(GdiPens.White, pos2, r.Top, pos2, r.Bottom,
                               RasterOp.TargetXorPen);
      }
    }

    // Stuff which has to do with multi threading fits
    int currFitCount;
    /// <summary>
    /// Highest request count already delivered; results with a lower count are dropped. endFitCount
    /// is the count issued on mouse release, whose error result raises FitFinished; -1 means none.
    /// </summary>
    int lastFitCount = -1;
    int endFitCount = -1;

    private bool started = false;
    /// <summary>
    /// Calling it again has no effect until Stop clears started.
    /// </summary>
    public virtual void Start() {
      if (!started) {
        started = true;
        lastFitCount = -1;
        endFitCount = -1;
        started = true;
        InitFitter(dataArray);
      }
    }

    /// <summary>
    /// Captures the function, scalers and colour so the manager can build the curve later through
    /// an XYCurveProducer delegate.
    /// </summary>
    private class PosterityCurveCreator {
      private readonly SimpleFunction m_function;
      private readonly ScalarAxisScaler m_xAxisScaler;
      private readonly ScalarAxisScaler m_yAxisScaler;
      private readonly Color m_color;

      internal PosterityCurveCreator(SimpleFunction function,
                                     ScalarAxisScaler xAxisScaler,
                                     ScalarAxisScaler yAxisScaler,
                                     Color color) {
        m_function = function;
        m_xAxisScaler = xAxisScaler;
        m_yAxisScaler = yAxisScaler;
        m_color = color;
      }

      internal XYCurve CreateCurve() {
        XYCurve curve = new XYCurve(m_xAxisScaler, m_yAxisScaler, m_function);
        curve.curveAppearance.curvePen.Color = m_color;
        curve.setName("Extrapolated fit");

        return curve;
      }
    }

    /// <summary>
    /// Set by ExecuteExtrapolation and consumed only in Stop.
    /// </summary>
    private PosterityCurveCreator m_pendingPosterity = null;

    /// <summary>
    /// The pending curve is handed over before ClearFit. Results already posted with BeginInvoke
    /// are ignored afterwards, because the handlers check started.
    /// </summary>
    public virtual void Stop() {
      if (started) {
        if (m_pendingPosterity != null) {
          plotContainer.PlotInteractorManager.SaveCurveForPosterity(
                                                new XYCurveProducer(m_pendingPosterity.CreateCurve));
          m_pendingPosterity = null;
        }
        ClearFit();

        if (backgroundFitter != null) {
          backgroundFitter.Stop();
          backgroundFitter = null;
        }

        started = false;
      }
    }

    private bool HasFit {
      get { return (fittedXyCurve != null) && (m_lastFitResults != null); }
    }

		/// <summary>
		/// Nothing is added to the plot now; the curve is only saved when Stop runs, and a later
		/// call replaces the earlier one.
		/// </summary>
		public void ExecuteExtrapolation() {
			if (fittedXyCurve != null && m_lastFitResults != null) {
				SimpleFunction xyCurve = CreateFitFunction(double.NegativeInfinity, double.PositiveInfinity, m_lastFitResults);
				PosterityCurveCreator pc = new PosterityCurveCreator(xyCurve, xAxisScaler,
																														 yAxisScaler, fitCurveColor);
				m_pendingPosterity = pc;
      }
    }

    public bool CanExtrapolate() {
      return this.HasFit;
    }

    public bool CanSubtract {
      get { return HasFit; }
    }

    /// <summary>
    /// Returns null for any array that is not a table array, which makes ExecuteSubtraction do
    /// nothing. The flag is set only when the Y subtract function is a CombinedBaselineFunctions.
    /// </summary>
    private static TableSourcePair GetSourceFromDataArray(PlotDataArray plotDataArray) {
      if (!(plotDataArray is TablePlotDataArray)) {
        return null;
      }

      TablePlotDataArray tablePlotDataArray = (TablePlotDataArray)plotDataArray;

      ExternalValue exValue = tablePlotDataArray.ExternalValue.ToExternalValue(
                                                        true, true);

			string xName = tablePlotDataArray.getXColumnName();
			string yName = tablePlotDataArray.getYColumnName();
			bool containsMultipleSubtractFunctions = false;
			SimpleFunction fun = tablePlotDataArray.SubtractFunctionY;

			if (fun is BaselineFunctionBase) {
				BaselineFunctionBase bf = (BaselineFunctionBase)fun;
				if (bf is CombinedBaselineFunctions) {
					containsMultipleSubtractFunctions = true;
				}
			}

			TableSourcePair source =
			   new TableSourcePair(exValue,
													   xName, yName, containsMultipleSubtractFunctions);

      return source;
    }

    /// <summary>
    /// Null when the table has no root reference or the root is not a document root.
    /// </summary>
    private static Document GetDocument(TableSourcePair source) {
      RootReference rootRef = source.ValueSource.Table.GetRootReference(false);

      if (rootRef == null) {
        return null;
      }

      if (rootRef is DocumentRootReference) {
        DocumentRootReference documentRootRef =
                                  (DocumentRootReference)rootRef;
        return documentRootRef.Document as Document;
      }

      return null;
    }

    /// <summary>
    /// Works only when the subclass implements IInteractiveFitSubtractionExtension; each missing
    /// piece returns silently. The document may be null when it is passed on.
    /// </summary>
    public void ExecuteSubtraction(IWin32Window owner) {
      IInteractiveFitSubtractionExtension subType =
                                  this as IInteractiveFitSubtractionExtension;

      if (subType == null) {
        return;
      }

      TableSourcePair source = InteractiveFitInteractor.GetSourceFromDataArray(
                                                              this.dataArray);

      if (source == null) {
        return;
      }

      ResidualTable subtractedTable = subType.CreateResidualTable(source,
                                                                  m_lastFitResults);
      if (subtractedTable == null) {
        return;
      }

      Document document = InteractiveFitInteractor.GetDocument(source);

			string name = subtractedTable.SuggestedName;
			if (name == null)
				name = "Fit residual";
      AddTableToDestSelector.AddTable(owner, subtractedTable.Table, name,
                                      document);
    }

    /// <summary>
    /// Already handled events are ignored. A right click cancels the drag. A left click first
    /// clears the previous fit, even when the press then falls outside the area and false is
    /// returned.
    /// </summary>
    public bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled) {
      if (handled) {
        return false;
      }

      lastMousePos.X = e.X;
      lastMousePos.Y = e.Y;

      if (e.Button == MouseButtons.Right) {
        return CancelFit();
      } else if (e.Button == MouseButtons.Left) {
        ClearFit();

        Plot plot = plotContainer.getPlot();
        PointF pt = new PointF(e.X, e.Y);

        if (((RectangleF)plot.PlotPartArea).Contains(pt)) {
          fitDrawn = false;
          fitStart = xAxisScaler.ScreenToPlot(pt.X);
          ptFitStart = new PointD(fitStart.Value, yAxisScaler.ScreenToPlot(pt.Y));
          mouseStart = pt.X;

          // Capture keeps moves and the release arriving while the pointer is outside the control.
          plotContainer.setCapture(true);

          using (HybridGraphics g = plotContainer.CreateGraphics()) {
            if (g != null) {
              // Equal positions, so a single line marks the start.
              DrawVLineCursor(g, mouseStart, mouseStart);
              vLineCursorDrawn = true;
            }
          }

          m_keepXYCurveUpToDate = true;

          if (FitStarted != null) {
            FitStarted(this, EventArgs.Empty);
          }
        } else {
          return false;
        }

        return true;
      }

      return false;
    }

    /// <summary>
    /// Handles the end of an interactive fit. Either both ends of the fit coincide,
    /// in which case the fit is cancelled, or a new fit is being made.
    /// <para/>
    /// The fit executes in another thread.
    /// </summary>
    public bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled) {
      // The finally block records the position on every exit path.
      try {
        if (fitStart.Valid) {
          if (fitDrawn || vLineCursorDrawn) {
            using (HybridGraphics g = plotContainer.CreateGraphics()) {
              if (g != null) {
                if (vLineCursorDrawn) {
                  // Erases the lines at their last drawn position.
                  DrawVLineCursor(g, mouseStart, lastMousePos.X);
                }
              }
            }
          }

          Plot plot = plotContainer.getPlot();
          RectangleF area = plot.PlotPartArea;

          float x = e.X;
          float y = e.Y;

          // Only x is clamped, so a release above or below the plot area fails the Contains test
          // below and cancels the fit.
          if (x > area.Right) {
            x = area.Right;
          } else if (x < area.Left) {
            x = area.Left;
          }

          plotContainer.setCapture(false);

          if (area.Contains(x, y)) {
            double fitEnd = xAxisScaler.ScreenToPlot(x);

            // A zero-width range, such as a click without a drag, cancels instead of fitting.
            if (fitEnd == fitStart) {
              CancelFit();
            } else {
              lock (this) {
                // Recorded before the increment, so the request sent here is the one whose error
                // result raises FitFinished. Because the fitter locks on this same object,
                // StartFitting re-enters the same monitor.
                endFitCount = currFitCount;
                PointD ptEnd = new PointD(fitEnd, yAxisScaler.ScreenToPlot(y));
                StartEndData studentTMachine = new StartEndData((PointD)ptFitStart, ptEnd);
                backgroundFitter.StartFitting(currFitCount++, fitStart.Value, fitEnd, studentTMachine);
              }
            }
          } else {
            CancelFit();
          }

          fitDrawn = false;
          vLineCursorDrawn = false;
          fitStart = DoubleEx.Undefined;

          // Stops any automatic scrolling started during the drag.
          plotContainer.ContinuousScroll(0.0f, 0.0f);
          return true;
        }
        return false;
      } finally {
        lastMousePos.X = e.X;
        lastMousePos.Y = e.Y;
      }
    }


    public bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled) {
      // Skipped when the position has not changed, so the XOR lines are not toggled needlessly.
      if (lastMousePos.X == e.X && lastMousePos.Y == e.Y) {
        return false;
      }

      if (vLineCursorDrawn || fitStart.Valid) {
        using (HybridGraphics g = plotContainer.CreateGraphics()) {
          if (g == null) {
            return false;
          }

          try {
            Plot plot = plotContainer.getPlot();
            RectangleF area = plot.PlotPartArea;

            if (vLineCursorDrawn) {
              // Erases the lines at the previous position before drawing new ones.
              DrawVLineCursor(g, mouseStart, lastMousePos.X);
              vLineCursorDrawn = false;
            }

            if (fitStart.Valid) {
              float dx = 0.0f;
              float dy = 0.0f;

              float x = e.X;
              float y = e.Y;

              // dx records the overshoot beyond the area. For example, with area.Right at 500 and
              // e.X at 520, dx is 20 and x is 500, so the fit ends at the edge and the plot
              // scrolls by 20. dy always stays 0.
              if (x > area.Right) {
                dx = x - area.Right;
                x = area.Right;
              } else if (x < area.Left) {
                dx = x - area.Left;
                x = area.Left;
              }

              // Uses the unclamped e.X; the finally block stores the same value, so the next erase
              // matches.
              DrawVLineCursor(g, mouseStart, e.X);

              vLineCursorDrawn = true;

              lock (this) {
                double fitEnd = xAxisScaler.ScreenToPlot(x);
                PointD ptEnd = new PointD(fitEnd, yAxisScaler.ScreenToPlot(y));
                // Every move queues a request; the fitter only acts on the newest one.
                this.backgroundFitter.StartFitting(currFitCount++, fitStart.Value, fitEnd,
                                                   new StartEndData((PointD)ptFitStart, ptEnd));
              }

              plotContainer.ContinuousScroll(dx, dy);
              return true;
            }
          } finally {
            lastMousePos.X = e.X;
            lastMousePos.Y = e.Y;
          }
        }
      }

      return false;
    }


    public virtual bool mouseEnter(bool handled) {
      return false;
    }

    /// <summary>
    /// Only the lines are erased; the drag itself stays active.
    /// </summary>
    public virtual bool mouseLeave(bool handled) {
      if (vLineCursorDrawn) {
        using (HybridGraphics g = plotContainer.CreateGraphics()) {
          if (g != null) {
            DrawVLineCursor(g, mouseStart, lastMousePos.X);
          }
        }
        vLineCursorDrawn = false;
      }
      return false;
    }

    public Cursor getCursor(int x, int y) {
      if (plotContainer.getPlot().PlotPartArea.Contains(x, y)) {
        return FitCursor;
      }

      return null;
    }

    /// <summary>
    /// Axis scaling is blocked while a drag is active.
    /// </summary>
    public bool allowScaleChange() {
      return !fitStart.Valid;
    }

    /// <summary>
    /// Lines are erased before scrolling moves the content, so no stale XOR marks remain.
    /// </summary>
    public virtual void startScroll(AxisType axisType) {
      if (fitDrawn || vLineCursorDrawn) {
        using (HybridGraphics g = plotContainer.CreateGraphics()) {
          if (g != null) {
            if (vLineCursorDrawn) {
              DrawVLineCursor(g, mouseStart, lastMousePos.X);
            }
          }
        }

        fitDrawn = false;
        vLineCursorDrawn = false;
      }
    }

    public virtual void endScroll(AxisType axisType) {
      mouseMove(new MouseEventArgs(MouseButtons.None, 0, lastMousePos.X, lastMousePos.Y, 0),
      Keys.None, false);
    }

    /// <summary>
    /// A repaint wipes the XOR lines while the flag still says they are drawn, so they are drawn
    /// again to keep the two in step.
    /// </summary>
    public virtual void Paint(HybridGraphics g, RectangleF paintRect) {
      if (vLineCursorDrawn) {
        DrawVLineCursor(g, mouseStart, lastMousePos.X);
      }
    }

    /// <summary>
    /// A null result hides the curve. Otherwise the curve is created lazily with an empty function,
    /// but only while a drag has armed it, and is then given the fitted function.
    /// </summary>
    protected virtual void UpdateFitPlot(double xMin, double xMax,
                                         InteractiveFitResults fitResults,
                                         bool final) {
      m_lastFitResults = fitResults;

      if (fitResults == null) {
        HideFitPlot();
        return;
      }

      if (m_keepXYCurveUpToDate && fittedXyCurve == null) {
        fittedXyCurve = new XYCurve(xAxisScaler, yAxisScaler,
                                    new SimpleFunction(new SimpleFunction.Interval[0]));
        fittedXyCurve.curveAppearance.curvePen.Color = fitCurveColor;
        fittedXyCurve.EnabledAutoBounds = false;

        plotContainer.getPlot().addPlotPart(fittedXyCurve);
      }

      if (fittedXyCurve != null) {
        SimpleFunction newCurveFunction = CreateFitFunction(xMin, xMax, fitResults);

        fittedXyCurve.setPlotFunction(newCurveFunction);
        plotContainer.Redraw(plotContainer.getPlot().PlotPartArea);
      }
    }

    #region Multithreading utility

    /// <summary>
    /// Runs on the main thread and does nothing after Stop. Here the event fires before the plot
    /// update, the reverse of InternalFitFinished. final is true once the drag has been released.
    /// </summary>
    void InternalFitChanged(object source, InteractiveFitEventArgs e) {
      if (!started) {
        return;
      }

      if (FitChanged != null) {
        FitChanged(this, e);
      }

      bool final = !fitStart.Valid;
      UpdateFitPlot(e.XMin, e.XMax, e.Results, final);
    }

    void InternalFitFinished(object source, InteractiveFitEventArgs e) {
      if (!started) {
        return;
      }

      bool final = !fitStart.Valid;
      UpdateFitPlot(e.XMin, e.XMax, e.Results, final);

      if (FitFinished != null) {
        FitFinished(this, e);
      }
    }

    /// <summary>
    /// Called on the worker thread while it holds this lock. An equal count is accepted, so the
    /// error result follows its quick fit. For example, counts 3 and then 3 with errors both pass,
    /// but a 2 arriving after them is dropped. endFitCount is reset so FitFinished fires only once
    /// per release.
    /// </summary>
    void NewFit(int fitCount, InteractiveFitEventArgs e) {
      lock (this) {
        if (lastFitCount <= fitCount) {
          lastFitCount = fitCount;
          if (fitCount == endFitCount && e.ErrorsCalculated) {
            endFitCount = -1;
            DelegateDispatcher.MainThreadInvoker.BeginInvoke(internalFitFinishedHandler,
                                                             new object[] { this, e });
          } else {
            DelegateDispatcher.MainThreadInvoker.BeginInvoke(internalFitChangedHandler,
                                                             new object[] { this, e });
          }
        }
      }
    }

    /// <summary>
    /// Hook for subclasses; the base class simply hides the curve.
    /// </summary>
    protected virtual void HideIrrelevantFitPlot() {
      HideFitPlot();
    }

    void InternalFitFailed(object source, EventArgs e) {
      if (!started) {
        return;
      }

      this.HideIrrelevantFitPlot();
    }

    /// <summary>
    /// The count is not checked, so any failed request hides the current curve.
    /// </summary>
    void FitFailed(int fitCount) {
      lock (this) {
        DelegateDispatcher.MainThreadInvoker.BeginInvoke(internalFitFailedHandler,
                                                         new object[] { this, EventArgs.Empty });
      }
    }
    #endregion

    /// <summary>
    /// FitChanged reports intermediate results; FitFinished reports the error result for the range
    /// of a released drag.
    /// </summary>
    public event InteractiveFitEventHandler FitChanged;

    public event InteractiveFitEventHandler FitFinished;

    #region Boring interface implementations
    public void gotFocus() {
    }

    /// <summary>
    /// Key handlers report every key event as handled; canScroll always allows scrolling.
    /// </summary>
    public bool keyUp(KeyEventArgs ke) {
      return true;
    }

    public bool canScroll(AxisType axisType) {
      return true;
    }

    public void lostFocus() {
    }

    public bool keyDown(KeyEventArgs ke) {
      return true;
    }

    public bool keyPress(KeyPressEventArgs kpe) {
      return true;
    }

    public void plotChanged() {
    }

    #endregion
  }
}
