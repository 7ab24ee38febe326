/*
 * Lets the user drag across a plot to pick an x range and shows the area between an upper and a
 * lower boundary. A left press inside the plot area stores the origin in plot coordinates and
 * captures the mouse. Moves redraw a live preview through interactiveAreaManager and report
 * integralChanged or integralInvalid to the listener. A release commits the area through
 * areaPlotPartManager and reports integrationDone, or integrationCancelled. The lower boundary is
 * the negative curve or, when none is set, the line from the press point to the pointer. While a
 * negative curve is set, a vertical XOR line follows the pointer.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI.Plots;
using GaltaVan.Drawing;
using GaltaVan.WinInterop;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;

namespace GaltaVan.LabAssistant.UI.Plots {
public class IntegralInteractor : GaltaVan.UI.Plots.PlotInteractorAdapter {
    /// <summary>
    /// XOR drawing lets the cursor line be erased by drawing it again at the same x.
    /// </summary>
    private const RasterOP RopXOR = RasterOP.R2_XORPEN;
    static readonly Cursor IntegrateCursor = new Cursor(typeof(IntegralInteractor), "integrate.cur");

    protected IPlotContainer plotContainer;
    protected PlotDataArray positiveArray;
    protected SimpleFunction positiveFunction;

    // SetNegativeCurveInvalid: ignore negative curve in integration.
    protected PlotDataArray negativeArray;
    protected SimpleFunction negativeFunction;
    /// <summary>
    /// When true, GetNegativeBoundary returns null and no area is shown or committed; setting
    /// either negative curve clears it.
    /// </summary>
    bool m_isNegativeCurveInvalid;

    protected ScalarAxisScaler xAxisScaler, yAxisScaler;

    protected IIntegralListener listener;

    private InteractiveAreaManager interactiveAreaManager;
    private AreaPlotPartManager areaPlotPartManager;

    protected bool integralDrawn;
    /// <summary>
    /// Set by a left press inside the plot and reset to null on release or cancel; non-null means a
    /// drag is in progress.
    /// </summary>
    protected Point2d integralOrigin;
    /// <summary>
    /// The last pointer position in screen pixels. The cursor line is erased by redrawing it at
    /// this X, so it must follow every draw.
    /// </summary>
    protected Point lastMousePos = new Point();
    /// <summary>
    /// Whether the XOR cursor line is currently on screen.
    /// </summary>
    protected bool vLineCursorDrawn;
    private bool started;

    public IntegralInteractor(IPlotContainer plotContainer, ScalarAxisScaler xAxisScaler,
        ScalarAxisScaler yAxisScaler, PlotDataArray plotDataArray,
        IIntegralListener listener) {
            this.plotContainer = plotContainer;
        this.xAxisScaler = xAxisScaler;
        this.yAxisScaler = yAxisScaler;
        this.positiveArray = plotDataArray;
        this.interactiveAreaManager = new InteractiveAreaManager(plotContainer, xAxisScaler, yAxisScaler);
        this.areaPlotPartManager = new AreaPlotPartManager(plotContainer, xAxisScaler, yAxisScaler);
        this.listener = listener;
    }

    /// <summary>
    /// Only sets started; Stop clears the preview and the committed area only when started is set.
    /// </summary>
    public override void Start() {
        if (!started) {
            started = true;
        }
    }

    public override void Stop() {
        if (started) {
            interactiveAreaManager.Hide();
            areaPlotPartManager.RemovePlotPart();
            started = false;
        }
    }

    /// <summary>
    /// The data array takes precedence over the function; the result is null when no positive curve
    /// is set.
    /// </summary>
    AreaManagerBase.IAreaBoundary PositiveBoundary {
        get {
            if (positiveArray != null)
                return new AreaManagerBase.PlotDataAreaBoundary(positiveArray);
            if (positiveFunction != null)
                return new AreaManagerBase.FunctionAreaBoundary(positiveFunction);
            return null;
        }
    }

    /// <summary>
    /// The order is: the invalid flag gives null, then the data array, then the function, and last
    /// a straight line between the two end points.
    /// </summary>
    AreaManagerBase.IAreaBoundary GetNegativeBoundary(Point2d integralStart, Point2d integralEnd) {
        if (m_isNegativeCurveInvalid)
            return null;

        if (negativeArray != null)
            return new AreaManagerBase.PlotDataAreaBoundary(negativeArray);
        if (negativeFunction != null)
            return new AreaManagerBase.FunctionAreaBoundary(negativeFunction);
        
        return new AreaManagerBase.LineAreaBoundary(integralStart.x, integralStart.y, 
                                                        integralEnd.x, integralEnd.y);
    }

    /// <summary>
    /// When the negative curve is marked invalid, any committed area is removed instead of being
    /// replaced.
    /// </summary>
    private void AddIntegral(Point2d integralStart, Point2d integralEnd) {
        AreaManagerBase.IAreaBoundary positiveBoundary = PositiveBoundary;
        AreaManagerBase.IAreaBoundary negativeBoundary = GetNegativeBoundary(integralStart, integralEnd);
        if (negativeBoundary == null) {
            areaPlotPartManager.RemovePlotPart();
            return;
        }
        Range range = new Range(integralStart.x, integralEnd.x);
        areaPlotPartManager.SetPlotPart(range, positiveBoundary, negativeBoundary);
    }

    private void ClearIntegral() {
        areaPlotPartManager.RemovePlotPart();
    }

    /// <summary>
    /// Each positive and negative setter clears the other form, so only one source per curve is
    /// active.
    /// </summary>
    public void setPositiveCurve(PlotDataArray positiveCurve) {
        this.positiveArray = positiveCurve;
        positiveFunction = null;
    }

    public void setPositiveCurve(SimpleFunction positiveCurve) {
        this.positiveFunction = positiveCurve;
        positiveArray = null;
    }

    public void setNegativeCurve(PlotDataArray negativeCurve) {
        this.negativeArray = negativeCurve;
        negativeFunction = null;
        m_isNegativeCurveInvalid = false;
    }

    public void setNegativeCurve(SimpleFunction negativeCurve) {
        this.negativeFunction = negativeCurve;
        negativeArray = null;
        m_isNegativeCurveInvalid = false;
    }

    public void SetNegativeCurveInvalid() {
        negativeFunction = null;
        negativeArray = null;
        m_isNegativeCurveInvalid = true;
    }

    /// <summary>
    /// Colours go to both managers so the live preview and the committed area match.
    /// </summary>
    public void setPositiveColor(Color color) {
        areaPlotPartManager.PositiveColor = color;
        interactiveAreaManager.PositiveColor = color;
    }

    public void setNegativeColor(Color color) {
        areaPlotPartManager.NegativeColor = color;
        interactiveAreaManager.NegativeColor = color;
    }

    /// <summary>
    /// Draws the stock white pen in XOR mode over the plot area's full height. It then restores the
    /// previous pen and raster mode before releasing the device context.
    /// </summary>
    void drawVLineCursor(HybridGraphics g, float pos) {
        Plot plot = plotContainer.getPlot();
        IntPtr hdc = g.GetHdc();
        IntPtr hOldObject = Gdi.SelectObject(hdc, Gdi.GetStockObject(StockObject.WHITE_PEN));
        RectangleF plotClipArea = plot.PlotPartArea;
        RasterOP oldRopMode = Gdi.SetROP2(hdc, RopXOR);
        Gdi.MoveToEx(hdc, (int) pos, (int) plotClipArea.Top, null);
        Gdi.LineTo(hdc, (int) pos, (int) plotClipArea.Bottom + 1);
        Gdi.SetROP2(hdc, oldRopMode);
        Gdi.SelectObject(hdc, hOldObject);
        g.ReleaseHdc(hdc);
    }

    /// <summary>
    /// The preview and the committed area are always removed. The listener and capture are only
    /// touched when a drag was active, and the return value tells whether one was cancelled.
    /// </summary>
    protected bool CancelIntegration() {
        interactiveAreaManager.Hide();
        areaPlotPartManager.RemovePlotPart();
        if (integralOrigin != null) {
            integralOrigin = null;
            listener.integrationCancelled();
            plotContainer.setCapture(false);
            return true;
        }
        return false;
    }

    public override bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled) {
        // An event already handled elsewhere is ignored, and its position is not recorded.
        if (handled) {
            return false;
        }

        lastMousePos.X = e.X;
        lastMousePos.Y = e.Y;

        if ((e.Button == MouseButtons.Right)) {
            return CancelIntegration();
        } else if ((e.Button == MouseButtons.Left)) {
            // Any left press discards the committed area, even a press outside the plot area,
            // which starts no drag.
            ClearIntegral();

            Plot plot = plotContainer.getPlot();
            PointF convertedPt = new PointF(e.X, e.Y);
            if (((RectangleF)plot.PlotPartArea).Contains(convertedPt)) {
                integralOrigin = new Point2d(xAxisScaler.ScreenToPlot(convertedPt.X),
                    yAxisScaler.ScreenToPlot(convertedPt.Y));
                plotContainer.setCapture(true);
                listener.integrationStarted(integralOrigin);
                return true;
            }
        }
        return false;
    }

    public override bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled) {
        lastMousePos.X = e.X;
        lastMousePos.Y = e.Y;

        if (integralOrigin != null) {
            interactiveAreaManager.Hide();

            Plot plot = plotContainer.getPlot();
            RectangleF plotClipArea = plot.PlotPartArea;
            float mouseX = e.X, mouseY = e.Y;
            // x is clamped so a release past a side edge ends at that edge.
            if (mouseX > plotClipArea.Right) mouseX = plotClipArea.Right;
            else if (mouseX < plotClipArea.Left) mouseX = plotClipArea.Left;

            // y is clamped only when the lower boundary is the press-to-pointer line, which needs
            // the end point's y. With a negative curve set, a release above or below the plot area
            // cancels.
            if (negativeArray == null && negativeFunction == null) {
                if (mouseY > plotClipArea.Bottom) mouseY = plotClipArea.Bottom;
                else if (mouseY < plotClipArea.Top) mouseY = plotClipArea.Top;
            }

            plotContainer.setCapture(false);
            if (plotClipArea.Contains(mouseX, mouseY)) {
                Point2d integralEnd = new Point2d(xAxisScaler.ScreenToPlot(mouseX),
                    yAxisScaler.ScreenToPlot(mouseY));

                // A release at the origin's x would give an empty range, so it counts as a cancel.
                if (integralEnd.x == integralOrigin.x) {
                    listener.integrationCancelled();
                } else {
                    AddIntegral(integralOrigin, integralEnd);
                    listener.integrationDone(integralOrigin, integralEnd);
                }
            } else {
                listener.integrationCancelled();
            }
            integralOrigin = null;
            // Passes zero offsets to ContinuousScroll, as mouseMove does while the pointer is
            // inside the plot area.
            plotContainer.ContinuousScroll(0, 0);
            return true;
        }
        return false;
    }

    public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled) {
        // There is nothing to draw or track unless a cursor line is showing, a negative curve is
        // set, or a drag is active.
        if (vLineCursorDrawn || negativeArray != null || negativeFunction != null || integralOrigin != null) {
            using (HybridGraphics g = plotContainer.CreateGraphics()) {
                if (g == null) return false;

                float xOffset = 0, yOffset = 0;

                try {
                    Plot plot = plotContainer.getPlot();
                    RectangleF plotClipArea = plot.PlotPartArea;

                    // The old line is erased first by XOR-redrawing it at the last recorded X.
                    if (vLineCursorDrawn) {
                        drawVLineCursor(g, lastMousePos.X);
                        vLineCursorDrawn = false;
                    }

                    // A new line is drawn only when the event is unhandled and a negative curve
                    // exists.
                    if (!handled) {
                        if (negativeArray != null || negativeFunction != null) {
                            drawVLineCursor(g, e.X);
                            vLineCursorDrawn = true;
                        }
                    }

                    if (integralOrigin != null) {
                        float mouseX = e.X, mouseY = e.Y;
                        // The offsets measure how far the pointer is past an edge and go to
                        // ContinuousScroll. With Right = 500 and pointer x = 530, xOffset is 30
                        // and mouseX is clamped to 500. The y offset is the edge minus the
                        // pointer, so Bottom = 300 and pointer y = 320 give yOffset −20.
                        if (mouseX > plotClipArea.Right) {
                            xOffset = mouseX - plotClipArea.Right;
                            mouseX = plotClipArea.Right;
                        } else if (mouseX < plotClipArea.Left) {
                            xOffset = mouseX - plotClipArea.Left;
                            mouseX = plotClipArea.Left;
                        }

                        if (negativeArray == null && negativeFunction == null) {
                            if (e.Y > plotClipArea.Bottom) {
                                yOffset = plotClipArea.Bottom - e.Y;
                                mouseY = plotClipArea.Bottom;
                            } else if (mouseY < plotClipArea.Top) {
                                yOffset = plotClipArea.Top - mouseY;
                                mouseY = plotClipArea.Top;
                            }
                        }

                        if (plotClipArea.Contains(mouseX, mouseY)) {
                            double plotX = xAxisScaler.ScreenToPlot(mouseX),
                                plotY = yAxisScaler.ScreenToPlot(mouseY);

                            Point2d start, end;
                            // start and end are ordered by x, so the listener and the range always
                            // get start.x ≤ end.x.
                            if (plotX > integralOrigin.x) {
                                start = integralOrigin;
                                end = new Point2d(plotX, plotY);
                            } else {
                                start = new Point2d(plotX, plotY);
                                end = integralOrigin;
                            }

                            listener.integralChanged(start, end);

                            Range range = new Range(start.x, end.x);
                            AreaManagerBase.IAreaBoundary positiveBoundary = PositiveBoundary;
                            AreaManagerBase.IAreaBoundary negativeBoundary = GetNegativeBoundary(start, end);
                            if (negativeBoundary != null) {
                                interactiveAreaManager.SetArea(range, positiveBoundary, negativeBoundary);
                            } else {
                                interactiveAreaManager.Hide();
                            }
                        } else {
                            // Outside the area, no scrolling is requested, the listener is told
                            // the range is invalid and the preview is hidden.
                            xOffset = yOffset = 0;
                            listener.integralInvalid();
                            interactiveAreaManager.Hide();
                        }

                        plotContainer.ContinuousScroll(xOffset, yOffset);
                        return true;
                    } // if (integralOrigin != null)
                } finally { // using g
                    // Runs on every exit from the try, including the return in the drag branch,
                    // keeping lastMousePos in step with the drawn line.
                    lastMousePos.X = e.X;
                    lastMousePos.Y = e.Y;
                }
            }
        }
        return false;
    }

    public override bool mouseEnter(bool handled) {
        return false;
    }

    /// <summary>
    /// Erases the cursor line when the pointer leaves, since no later move would remove it.
    /// </summary>
    public override bool mouseLeave(bool handled) {
        if (vLineCursorDrawn) {
            using (HybridGraphics g = plotContainer.CreateGraphics()) {
                if (g != null) {
                    drawVLineCursor(g, lastMousePos.X);
                }
            } // using g
            vLineCursorDrawn = false;
        }
        return false;
    }

    public override Cursor getCursor(int x, int y) { 
        Plot plot = plotContainer.getPlot();
        RectangleF plotClipArea = plot.PlotPartArea;
        if (plotClipArea.Contains(x, y)) {
            return IntegrateCursor;
        } else {
            return null; 
        }
    }

    public override bool allowScaleChange() {
        return integralOrigin == null;
    }

    /// <summary>
    /// The preview is hidden while scrolling. endScroll rebuilds it by replaying an unhandled move
    /// at the last pointer position under the new scale.
    /// </summary>
    public override void startScroll(AxisType axisType) {
        interactiveAreaManager.Hide();
    }

    public override void endScroll(AxisType axisType) {
        mouseMove(new MouseEventArgs(MouseButtons.None, 0, lastMousePos.X, lastMousePos.Y, 0),
            Keys.None, false);
    }

    /// <summary>
    /// After a repaint the cursor line is drawn again, so it matches vLineCursorDrawn and the next
    /// XOR pass erases it.
    /// </summary>
    public override void Paint(HybridGraphics g, RectangleF paintRect) {
        interactiveAreaManager.Paint(g);
        if (vLineCursorDrawn) {
            drawVLineCursor(g, lastMousePos.X);
        }
    }
}
}
