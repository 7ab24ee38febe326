/*
 * Lets the user drag out an x range on a plot with the left mouse button and runs a peak analysis
 * on the data inside it. While the drag is in progress, mouseMove reanalyses the current range and
 * draws a temporary shaded area plus baseline, onset and offset lines with the Interactive*
 * managers, which are painted in Paint. On release, mouseUp analyses the final range again and
 * adds matching plot parts through AreaPlotPartManager and LinePlotPartManager. These parts stay
 * until the next left click, a right click or Stop. The listener is notified when a drag starts,
 * when its range changes, when it finishes, is cancelled or leaves the plot area vertically.
 * LinePlotPartManager, defined here too, backs each such line with a single XYCurve on the plot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.Drawing;
using GaltaVan.LabAssistant.Analysis;
using StdMath = GaltaVan.Util.StdMath;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public class PeakInteractor : PlotInteractorAdapter
    {
        IPlotContainer plotContainer;
        ScalarAxisScaler xAxisScaler;
        ScalarAxisScaler yAxisScaler;

        PlotDataArray dataArray;

        /// <summary>
        /// Receives every notification about the drag; it is called without a null check, so it
        /// must be supplied.
        /// </summary>
        IPeakAnalysisListener listener;

        PlotColumnArray xArray;
        PlotColumnArray yArray;

        /// <summary>
        /// These painters show the live result during a drag and are drawn directly in Paint; they
        /// are hidden rather than removed.
        /// </summary>
        InteractiveAreaManager interactiveAreaManager;
        InteractiveLineManager baselinePainter;
        InteractiveLineManager onSetPainter;
        InteractiveLineManager offSetPainter;
        InteractiveVLineManager vLinePainter;

        /// <summary>
        /// These managers add real parts to the plot for the finished analysis; RemovePlotParts
        /// takes them away again.
        /// </summary>
        AreaPlotPartManager areaPlotPartManager;
        LinePlotPartManager baselinePlotPartManager;
        LinePlotPartManager onSetPlotPartManager;
        LinePlotPartManager offSetPlotPartManager;

        /// <summary>
        /// Lets Stop do its cleanup once per Start.
        /// </summary>
        bool started = false;

        /// <summary>
        /// True from a left press inside the plot part area until release or cancellation; mouse
        /// capture is held for exactly this span.
        /// </summary>
        bool isMarkingPeak = false;
        /// <summary>
        /// Plot-space x of the mouse-down point; the other end of the range follows the mouse.
        /// </summary>
        double fitStart;

        const int RopXOR = 7;

        /// <summary>
        /// Loaded from the "peak.cur" resource stored next to this type.
        /// </summary>
        static readonly Cursor PeakCursor = new Cursor(typeof(PeakInteractor), "peak.cur");

        /// <summary>
        /// Used to drop move events that did not change position and to replay the last position in
        /// endScroll.
        /// </summary>
        Point lastMousePos = new Point();

        /// <summary>
        /// Result of the latest PerformAnalysis, or null after that analysis threw.
        /// </summary>
        PeakAnalysis lastPeakAnalysis = null;

        public PeakInteractor(IPlotContainer plotContainer,
            ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler,
            PlotDataArray dataArray, IPeakAnalysisListener peakAnalysisListener)
        {
            this.plotContainer = plotContainer;
            this.xAxisScaler = xAxisScaler;
            this.yAxisScaler = yAxisScaler;
            this.dataArray = dataArray;
            this.listener = peakAnalysisListener;

            interactiveAreaManager = new InteractiveAreaManager(plotContainer, xAxisScaler, yAxisScaler);
            baselinePainter = new InteractiveLineManager(plotContainer, xAxisScaler, yAxisScaler);
            onSetPainter = new InteractiveLineManager(plotContainer, xAxisScaler, yAxisScaler);
            offSetPainter = new InteractiveLineManager(plotContainer, xAxisScaler, yAxisScaler);
            vLinePainter = new InteractiveVLineManager(plotContainer, xAxisScaler, yAxisScaler);

            areaPlotPartManager = new AreaPlotPartManager(plotContainer, xAxisScaler, yAxisScaler);
            baselinePlotPartManager = new LinePlotPartManager(plotContainer, xAxisScaler, yAxisScaler);
            onSetPlotPartManager = new LinePlotPartManager(plotContainer, xAxisScaler, yAxisScaler);
            offSetPlotPartManager = new LinePlotPartManager(plotContainer, xAxisScaler, yAxisScaler);

            // Init throws when the array lacks an X or a Y column, so construction fails for such
            // data.
            Init(dataArray);
        }

        void Init(PlotDataArray data)
        {
            // The first X column is taken as x and the first Y column as y. Later columns of
            // either type are ignored.
            int i_xData = -1;
            int i_yData = -1;
            PlotDataType[] dataTypes = data.getDataTypes();
            for (int i = 0; i < dataTypes.Length; i++)
            {
                if (dataTypes[i] == PlotDataType.X
                    && i_xData == -1)
                {
                    i_xData = i;
                }
                else if (dataTypes[i] == PlotDataType.Y
                        && i_yData == -1)
                {
                    i_yData = i;
                }
            }

            if (i_xData == -1 || i_yData == -1)
                throw new ArgumentException("The supplied PlotDataArray must contain both x- and y-data.", "data");

            // Both columns wrap the dataArray field, which every caller sets to the same array as
            // the parameter before calling Init.
            xArray = new PlotColumnArray(dataArray, i_xData);
            yArray = new PlotColumnArray(dataArray, i_yData);
        }

        #region LineInteractor Members

        public override void Start()
        {
            base.Start();
            if (!started)
                started = true;
        }

        void RemovePlotParts()
        {
            areaPlotPartManager.RemovePlotPart();
            baselinePlotPartManager.RemovePlotPart();
            onSetPlotPartManager.RemovePlotPart();
            offSetPlotPartManager.RemovePlotPart();
        }

        /// <summary>
        /// Parts and painters are cleared only if Start ran since the last Stop, so a repeated Stop
        /// just reaches the base class.
        /// </summary>
        public override void Stop()
        {
            if (started)
            {
                started = false;
                RemovePlotParts();
                interactiveAreaManager.Hide();
                baselinePainter.Hide();
                onSetPainter.Hide();
                offSetPainter.Hide();
                vLinePainter.Hide();
            }
            base.Stop();
        }

        public PeakAnalysis GetLastAnalysis()
        {
            return this.lastPeakAnalysis;
        }

        /// <summary>
        /// The field is replaced before Init checks the columns, so an array without X and Y
        /// columns is kept even though ArgumentException is thrown.
        /// </summary>
        public void SetPlotDataArray(PlotDataArray plotDataArray)
        {
            this.dataArray = plotDataArray;
            Init(dataArray);
        }

        /// <summary>
        /// Setting a colour updates both the live area and the finished plot part, so the area
        /// looks the same during and after the drag.
        /// </summary>
        public Color PositiveColor
        {
            get
            {
                return areaPlotPartManager.PositiveColor;
            }
            set
            {
                areaPlotPartManager.PositiveColor = value;
                interactiveAreaManager.PositiveColor = value;
            }
        }

        public Color NegativeColor
        {
            get { return areaPlotPartManager.NegativeColor; }
            set
            {
                areaPlotPartManager.NegativeColor = value;
                interactiveAreaManager.NegativeColor = value;
            }
        }

        public Color VLineColor
        {
            get { return vLinePainter.Color; }
            set { vLinePainter.Color = value; }
        }

        /// <summary>
        /// Holds the data array's lock while the curve section is built and analysed and releases
        /// it in finally even on failure. On any exception the stored analysis is cleared and the
        /// exception rethrown.
        /// </summary>
        PeakAnalysis PerformAnalysis(double xLeft, double xRight)
        {
            dataArray.Lock();
            try
            {
                CurveSection curveSection = new CurveSection(xArray, yArray, xLeft, xRight);
                PeakAnalysis peakAnalysis = PeakLab.AnalysePeak(curveSection);
                lastPeakAnalysis = peakAnalysis;
                return peakAnalysis;
            }
            catch (Exception)
            {
                lastPeakAnalysis = null;
                throw;
            }
            finally
            {
                dataArray.Unlock();
            }
        }

        /// <summary>
        /// Vertical distance between a line's values at two x positions; e.g. a line with slope 2
        /// gives 6 between x = 1 and x = 4.
        /// </summary>
        static double GetHeight(Line line, double x1, double x2)
        {
            double y1 = line.Evaluate(x1);
            double y2 = line.Evaluate(x2);
            return Math.Abs(y1 - y2);
        }

        void SetLine(LineManagerBase lineManager, double xLeft, double xRight, Line line)
        {
            double yLeft = line.Evaluate(xLeft);
            double yRight = line.Evaluate(xRight);

            lineManager.SetLine(new PointD(xLeft, yLeft), new PointD(xRight, yRight));
        }

        /// <summary>
        /// Returns a tenth of the largest rise among the baseline across the range and each
        /// inflection line between its X0 and its baseline crossing. E.g. rises of 2, 30 and 10
        /// give 0.1 * 30 = 3. UpdateLines uses this value to extend the onset and offset lines.
        /// </summary>
        public static double GetExtrapolationHeight(PeakAnalysis peakAnalysis)
        {
            double xLeft = peakAnalysis.Range.Min;
            double xRight = peakAnalysis.Range.Max;

            Line baseline = peakAnalysis.Baseline;
            double height = GetHeight(baseline, xLeft, xRight);

            double result = height;

            SlopeAnalysis ryAnalysis = peakAnalysis.OnSet;
            // Onset and offset analyses may be null, in which case they add nothing to the
            // maximum.
            if (ryAnalysis != null)
            {
                Line inflectionLine = ryAnalysis.Inflection;

                double extraRyLeft = Math.Min(inflectionLine.X0, ryAnalysis.XBaselineIntersection);
                double extraRyRight = Math.Max(inflectionLine.X0, ryAnalysis.XBaselineIntersection);
                result = Math.Max(result,
                    GetHeight(inflectionLine, extraRyLeft, extraRyRight));
            }

            SlopeAnalysis layAnalysis = peakAnalysis.OffSet;
            if (layAnalysis != null)
            {

                Line inflectionLine = layAnalysis.Inflection;

                double extraLayLeft = Math.Min(inflectionLine.X0, layAnalysis.XBaselineIntersection);
                double extraLayRight = Math.Max(inflectionLine.X0, layAnalysis.XBaselineIntersection);

                result = Math.Max(result,
                    GetHeight(inflectionLine, extraLayLeft, extraLayRight));

            }

            return 0.1 * result;

        }

        /// <summary>
        /// Draws the baseline across the analysed range and each inflection line from its X0 to its
        /// baseline crossing. The onset line is extended further left and the offset line further
        /// right, each by an x distance that makes it rise by the extrapolation height. E.g. height
        /// 3 and slope 6 give an extension of 0.5. The same code drives both the live painters and
        /// the finished plot parts.
        /// </summary>
        void UpdateLines(PeakAnalysis peakAnalysis, LineManagerBase baselineLine, LineManagerBase onSetLine, LineManagerBase offSetLine)
        {
            double xLeft = peakAnalysis.Range.Min;
            double xRight = peakAnalysis.Range.Max;

            Line baseline = peakAnalysis.Baseline;
            SetLine(baselineLine, xLeft, xRight, baseline);

            double extrapolationHeight = GetExtrapolationHeight(peakAnalysis);

            SlopeAnalysis ryAnalysis = peakAnalysis.OnSet;
            if (ryAnalysis != null)
            {
                Line inflectionLine = ryAnalysis.Inflection;

                // Despite the names, rightRyop holds the smaller and leftRyop the larger of X0 and
                // the baseline crossing, so the segment runs left to right.
                double rightRyop = Math.Min(inflectionLine.X0, ryAnalysis.XBaselineIntersection);
                double leftRyop = Math.Max(inflectionLine.X0, ryAnalysis.XBaselineIntersection);

                double extraRyLeft = rightRyop - extrapolationHeight / Math.Abs(inflectionLine.DYDX);

                SetLine(onSetLine, extraRyLeft, leftRyop, inflectionLine);
            }
            else
            {
                // Without an onset analysis the line from an earlier range must be removed or it
                // would stay on screen.
                onSetLine.Remove();
            }

            SlopeAnalysis layAnalysis = peakAnalysis.OffSet;
            if (layAnalysis != null)
            {
                Line inflectionLine = layAnalysis.Inflection;

                double leftRyop = Math.Min(inflectionLine.X0, layAnalysis.XBaselineIntersection);
                double rightRyop = Math.Max(inflectionLine.X0, layAnalysis.XBaselineIntersection);

                double extraLayRight = rightRyop + extrapolationHeight / Math.Abs(inflectionLine.DYDX);

                SetLine(offSetLine, leftRyop, extraLayRight, inflectionLine);

            }
            else
            {
                offSetLine.Remove();
            }
        }

        private void HideInteractives()
        {
            interactiveAreaManager.Hide();
            baselinePainter.Hide();
            onSetPainter.Hide();
            offSetPainter.Hide();
            vLinePainter.Hide();
        }

        /// <summary>
        /// The shaded area is bounded by the plotted data on one side and by the baseline line on
        /// the other.
        /// </summary>
        AreaManagerBase.IAreaBoundary PositiveBoundary
        {
            get
            {
                return new AreaManagerBase.PlotDataAreaBoundary(dataArray);
            }
        }

        AreaManagerBase.IAreaBoundary GetNegativeBoundary(PeakAnalysis peakAnalysis)
        {
            Line baseline = peakAnalysis.Baseline;
            return new AreaManagerBase.LineAreaBoundary(baseline.X0, baseline.Y0, baseline.DYDX);
        }

        /// <summary>
        /// Only CalculationFailedException is caught; it hides the live graphics instead of leaving
        /// the previous range's graphics visible, and other exceptions propagate.
        /// </summary>
        void UpdateInteractiveAnalysis(double xLeft, double xRight)
        {
            try
            {
                PeakAnalysis peakAnalysis = PerformAnalysis(xLeft, xRight);

                Range areaRange = new Range(xLeft, xRight);

                AreaManagerBase.IAreaBoundary positiveBoundary = PositiveBoundary;
                AreaManagerBase.IAreaBoundary negativeBoundary = GetNegativeBoundary(peakAnalysis);

                interactiveAreaManager.SetArea(areaRange, positiveBoundary, negativeBoundary);

                UpdateLines(peakAnalysis, baselinePainter, onSetPainter, offSetPainter);
            }
            catch (StdMath.CalculationFailedException)
            {
                HideInteractives();
            }
        }

        /// <summary>
        /// Unlike the live update, a failed calculation here removes the finished plot parts.
        /// </summary>
        void AddPeakAnalysis(double xLeft, double xRight)
        {
            try
            {
                PeakAnalysis peakAnalyses = PerformAnalysis(xLeft, xRight);

                Range areaRange = new Range(xLeft, xRight);

                AreaManagerBase.IAreaBoundary positiveBoundary = PositiveBoundary;
                AreaManagerBase.IAreaBoundary negativeBoundary = GetNegativeBoundary(peakAnalyses);

                areaPlotPartManager.SetPlotPart(areaRange, positiveBoundary, negativeBoundary);

                UpdateLines(peakAnalyses, baselinePlotPartManager, onSetPlotPartManager, offSetPlotPartManager);
            }
            catch (StdMath.CalculationFailedException)
            {
                RemovePlotParts();
            }
        }

        /// <summary>
        /// Clears the live and finished graphics in every case. It returns true, releasing capture
        /// and notifying the listener, only if a drag was in progress.
        /// </summary>
        protected bool CancelPeakAnalysis()
        {
            HideInteractives();
            RemovePlotParts();
            if (isMarkingPeak)
            {
                plotContainer.setCapture(false);
                isMarkingPeak = false;
                listener.AnalysisCancelled();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A press already handled by another interactor is ignored.
        /// </summary>
        public override bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled)
        {
            if (handled)
                return false;

            lastMousePos.X = e.X;
            lastMousePos.Y = e.Y;

            if (e.Button == MouseButtons.Right)
            {
                return CancelPeakAnalysis();
            }
            else if (e.Button == MouseButtons.Left)
            {
                // Any left click discards the previous finished analysis, even one outside the
                // plot part area.
                RemovePlotParts();

                Plot plot = plotContainer.getPlot();
                PointF p = e.Location;
                if (((RectangleF)plot.PlotPartArea).Contains(p))
                {
                    fitStart = xAxisScaler.ScreenToPlot(e.X);
                    isMarkingPeak = true;
                    // Capture keeps mouse events coming while the pointer is outside the plot,
                    // which mouseMove needs to scroll.
                    plotContainer.setCapture(true);
                    listener.AnalysisStarted(fitStart);
                    return true;
                }
            }
            return false;
        }

        public override bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled)
        {
            lastMousePos.X = e.X;
            lastMousePos.Y = e.Y;
            if (isMarkingPeak)
            {
                HideInteractives();

                Plot plot = plotContainer.getPlot();
                RectangleF plotPartArea = plot.PlotPartArea;

                // Releasing left or right of the plot area ends the range at that edge; releasing
                // above or below it cancels.
                float ex = (float)DoubleUtilities.clamp(e.X, plotPartArea.Left, plotPartArea.Right);

                plotContainer.setCapture(false);

                if (e.Y >= plotPartArea.Top && e.Y < plotPartArea.Bottom)
                {
                    double xPos = xAxisScaler.ScreenToPlot(ex);

                    // A range of zero width is reported as cancelled instead of analysed.
                    if (xPos != fitStart)
                    {
                        Range fitRange = new Range(Math.Min(fitStart, xPos), Math.Max(fitStart, xPos));

                        AddPeakAnalysis(fitRange.Min, fitRange.Max);
                        listener.AnalysisDone(fitRange);
                    }
                    else
                    {
                        listener.AnalysisCancelled();
                    }
                }
                else
                {
                    listener.AnalysisCancelled();
                }
                isMarkingPeak = false;
                // Resets to zero any scrolling that mouseMove started while the pointer was past
                // an edge.
                plotContainer.ContinuousScroll(0, 0);
                return true;
            }
            return false;
        }

        public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled)
        {
            if (lastMousePos.X == e.X && lastMousePos.Y == e.Y)
                return false; // Ignore mouse move events without changes in location

            lastMousePos = new Point(e.X, e.Y);

            if (isMarkingPeak)
            {
                Plot plot = plotContainer.getPlot();
                RectangleF plotPartArea = plot.PlotPartArea;

                float dx = 0;
                float dy = 0;
                float ex = e.X;
                float ey = e.Y;

                // dx is how far the pointer lies beyond the plot area horizontally and drives
                // scrolling, while ex is clamped to the edge; e.g. right edge 500 and pointer at
                // 530 give dx = 30 and ex = 500.
                if (ex > plotPartArea.Right)
                {
                    dx = ex - plotPartArea.Right;
                    ex = plotPartArea.Right;
                }
                if (ex < plotPartArea.Left)
                {
                    dx = ex - plotPartArea.Left;
                    ex = plotPartArea.Left;
                }

                vLinePainter.SetLineScreen(ex);

                // Inside the vertical bounds the range is reanalysed and reported; outside them
                // scrolling stops, the live graphics are hidden and the listener is told the range
                // is invalid.
                if (ey >= plotPartArea.Top && ey < plotPartArea.Bottom)
                {
                    double xPos = xAxisScaler.ScreenToPlot(ex);

                    Range fitRange = new Range(Math.Min(fitStart, xPos), Math.Max(fitStart, xPos));

                    UpdateInteractiveAnalysis(fitRange.Min, fitRange.Max);
                    listener.RangeChanged(fitRange);
                }
                else
                {
                    dx = 0;
                    dy = 0;

                    HideInteractives();

                    listener.AnalysisInvalid();
                }
                plotContainer.ContinuousScroll(dx, dy);

                return true;
            }
            else
            {
                return false;
            }
        }

        public override bool mouseEnter(bool handled)
        {
            bool result = base.mouseEnter(handled);
            return result;
        }

        /// <summary>
        /// Live graphics are hidden when the pointer leaves, but a drag in progress is not ended.
        /// </summary>
        public override bool mouseLeave(bool handled)
        {
            bool result = base.mouseLeave(handled);

            HideInteractives();
            return result;
        }

        /// <summary>
        /// Scale changes are refused during a drag because fitStart is stored in plot coordinates.
        /// </summary>
        public override bool allowScaleChange()
        {
            return !isMarkingPeak;
        }

        public override void startScroll(AxisType axisType)
        {
            HideInteractives();
        }

        /// <summary>
        /// Feeds a synthetic move event at the last recorded position back into mouseMove.
        /// </summary>
        public override void endScroll(AxisType axisType)
        {
            mouseMove(new MouseEventArgs(MouseButtons.None, 0, lastMousePos.X, lastMousePos.Y, 0), Keys.None, false);
        }

        public override Cursor getCursor(int x, int y)
        {
            if (plotContainer.getPlot().PlotPartArea.Contains(x, y))
                return PeakCursor;
            else
                return null;
        }

        /// <summary>
        /// The live painters are drawn after the base content, so they appear on top of the plot.
        /// </summary>
        public override void Paint(HybridGraphics g, RectangleF paintRect)
        {
            base.Paint(g, paintRect);

            interactiveAreaManager.Paint(g);
            baselinePainter.Paint(g);
            onSetPainter.Paint(g);
            offSetPainter.Paint(g);
            vLinePainter.Paint(g);
        }
        #endregion
    }

    /// <summary>
    /// Shows one line segment as an XYCurve plot part, keeping at most one curve on the plot at a
    /// time; each SetLine replaces the previous one.
    /// </summary>
    public class LinePlotPartManager : LineManagerBase
    {
        LinePlotDataArray linePlotDataArray;
        XYCurve xyCurve;

        /// <summary>
        /// Tracks whether xyCurve is currently on the plot, so removal is done only once.
        /// </summary>
        bool isLineAdded = false;

        public LinePlotPartManager(IPlotContainer plotContainer,
            ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler)
            : base(plotContainer, xAxisScaler, yAxisScaler)
        {
            this.linePlotDataArray = new LinePlotDataArray();
            this.linePlotDataArray.RemoveLine();
        }

        #region Public properties

        /// <summary>
        /// Changing the colour also updates the pen of a curve that is already shown.
        /// </summary>
        public override Color Color
        {
            get { return base.Color; }
            set
            {
                base.Color = value;

                if (xyCurve != null)
                {
                    xyCurve.curveAppearance.curvePen = new PenDescr(value, 0f, GraphicsUnit.Point);
                }
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Removes the curve without redrawing; SetLine uses it because AddPlotPart redraws right
        /// after.
        /// </summary>
        void RemovePlotPartSilently()
        {
            if (isLineAdded)
            {
                PlotContainer.getPlot().removePlotPart(xyCurve);
                isLineAdded = false;
                xyCurve = null;
            }
        }

        /// <summary>
        /// Redraws only if a curve was actually removed.
        /// </summary>
        public void RemovePlotPart()
        {
            if (isLineAdded)
            {
                RemovePlotPartSilently();
                PlotContainer.Redraw();
            }
        }

        void AddPlotPart()
        {
            xyCurve = new XYCurve(XAxisScaler, YAxisScaler, linePlotDataArray);
            xyCurve.curveAppearance.curvePen = new PenDescr(Color, 0f, GraphicsUnit.Point);
            PlotContainer.getPlot().addPlotPart(xyCurve);

            PlotContainer.Redraw();

            isLineAdded = true;

        }
        #endregion
        #region LineManagerBase Members

        /// <summary>
        /// The old curve is removed before the shared data array is changed, then a new curve is
        /// added over it.
        /// </summary>
        public override void SetLine(PointD from, PointD to)
        {
            this.RemovePlotPartSilently();

            linePlotDataArray.SetLine(from.X, from.Y, to.X, to.Y);
            this.AddPlotPart();
        }

        public override void Remove()
        {
            RemovePlotPart();
        }
        #endregion

    }
}
