/*
 * Shows a report graph built from a graph DataSet and lets the user edit it. updateAll rebuilds it
 * in a fixed order: it reads the "data.axes" and "data.plots" subsets, turns each entry into an
 * Axis or PlotPart in a Plot, adds baseline curves, and recreates the sub-element interactors.
 * Drawing, mouse input, scrollers and most commands go through a PlotContainerHelper that wraps
 * the Plot. Coordinates map between logical layout units and pixels through the element
 * container's transform, once getEditElement has switched to pixel mode. Axis range changes raise
 * a flag, and retrieveRanges uses it to write the ranges back into the data before the data is
 * cloned, edited or replaced.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Symbolic;
using GaltaVan.Util.StdMath.Arithmetic;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.Util.StdMath.DataProcessing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Documents;
using GaltaVan.Combined;
using GaltaVan.Combined.Data;
using GaltaVan.DataSets;
using GaltaVan.Combined.Analysis;
using GaltaVan.WinInterop;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.Test;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.DataGridControls;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Report.Graph
{

    /// <summary>
    /// Is the drawable view of the graph and also its edit element. initialize must run before
    /// anything that reads BoxInteractor or the layout rectangle. getEditElement must run before
    /// any method that touches elementContainer, such as buildGraph, the edit dialogs and the
    /// screen interface.
    /// </summary>
    public class GraphViewElement : 
        ReportViewElement, Drawable, ReportEditElement, IDisposable, IUICommandListener
    {
        private LayoutBox layoutBox;
        private GraphLayoutObjectInfo graphInfo;
        private GraphManipulator graphManipulator;
        private PlotNameUpdater plotNameUpdater;
        /// <summary>
        /// Root of the graph data; axesData, plotsData and templateData are subsets taken from it
        /// by setGraphData, so all four are replaced together whenever new graph data is set.
        /// </summary>
        private DataSet graphData;
        private DataSet templateData;
        private DataSet axesData;
        private DataSet plotsData;
        private IPlotListener listener;
        private Plot plot;
        /// <summary>
        /// Owns the Plot's drawing, scrollers, selection, cursor and command handling; the mouse
        /// handlers, Draw and updatePlot all delegate to it.
        /// </summary>
        private PlotContainerHelper helper;
        /// <summary>
        /// Rebuilt by updateSubInteractors: first one interactor per plot part, then four per axis
        /// (three text interactors and one axis interactor), in the order the Plot returns its
        /// parts and axes.
        /// </summary>
        private GraphSubElementLayoutInteractor[] subElementInteractors;
        private ViewerContainer viewerContainer;
        private ElementContainer elementContainer;
        /// <summary>
        /// False until getEditElement sets it; while false, every pixel/logical conversion below
        /// returns its input unchanged (rounded where an int is needed).
        /// </summary>
        private bool usePixelCoordinates;
        private _PlotContainer plotContainer;
        private Color bkColor;
        private Brush bkBrush;
        /// <summary>
        /// Created in getEditElement; every tick calls updatePlot(false), so the plot layout is
        /// refreshed periodically even without an explicit change.
        /// </summary>
        private System.Windows.Forms.Timer updateTimer;
        private ModeTracker modeTracker;
        /// <summary>
        /// Mirrors the box interactor's active state; boxInteractor_ViewStateChanged compares
        /// against it so activate and deactivate only run on an actual change.
        /// </summary>
        private bool isActive;
        private ZoomInteractor zoomInteractor;
        private DataReaderInteractor dataReaderInteractor;
        /// <summary>
        /// Last transform passed to updateTransform; TransformRect and extractUnitInfo read it.
        /// </summary>
        private TransformXY currentTransform;
        /// <summary>
        /// Scale values cached from the last transform that reset the plot's graphics scale, so
        /// updateTransform can skip that work when only the offset changes.
        /// </summary>
        private double currentTransformScaleX;
        private double currentTransformScaleY;
        /// <summary>
        /// Cleared by getEditElement so that the next updateTransform always recomputes the scale,
        /// even if the scale values happen to match the cached ones.
        /// </summary>
        private bool currentTransformValid;
        /// <summary>
        /// Token passed to NotifyChange when an axis range changes; IsAxisChange compares with
        /// object.Equals, so any equal string matches, not only this instance.
        /// </summary>
        private static readonly string AxisChange = "axisChange";
        /// <summary>
        /// Maps an axis key from axesData to its Axis, rebuilt by updateAxes. A Hashtable returns
        /// null for a missing key, which the coordinate conversions turn into an Undefined result.
        /// </summary>
        private IDictionary axesDictionary;
        /// <summary>
        /// Set by Listener.axisRangeChanged and cleared by retrieveRanges, so ranges are only
        /// written back to the data after they have changed.
        /// </summary>
        private bool shouldRetrieveRange;
        private EventHandler graphRebuilt;

        public event EventHandler GraphRebuilt
        {
            add { graphRebuilt += value; }
            remove { graphRebuilt -= value; }
        }

        /// <summary>
        /// Raised after a full rebuild, both from buildGraph and after the graph info reports a
        /// data update.
        /// </summary>
        protected virtual void OnGraphRebuilt(EventArgs e)
        {
            if (graphRebuilt != null)
            {
                graphRebuilt(this, e);
            }
        }

        /// <summary>
        /// Re-raised with this element as sender whenever the box interactor's view state changes.
        /// </summary>
        private EventHandler interactorViewStateChanged;

        internal event EventHandler InteractorViewStateChanged
        {
            add { interactorViewStateChanged += value; }
            remove { interactorViewStateChanged -= value; }
        }

        /// <summary>
        /// The order matters: the Plot needs the listener, the helper wraps the Plot, and the
        /// container adapter wraps the helper.
        /// </summary>
        void init()
        {
            listener = new Listener(this);

            plot = new Plot(listener);
            helper = new PlotContainerHelper(plot);
            plotContainer = new _PlotContainer(helper, this);

            helper.Active = true;
        }

        /// <summary>
        /// Lets a receiver of a change notification tell an axis range change (the AxisChange
        /// token) apart from other changes such as the null passed by updateAll.
        /// </summary>
        internal bool IsAxisChange(object change)
        {
            return object.Equals(change, AxisChange);
        }

        /// <summary>
        /// Runs before initialize and getEditElement, so in updateAll elementContainer and
        /// viewerContainer are still null. The notifications and sub-interactors are skipped, and
        /// updatePlot returns early because no metrics graphics can be created; only appearance,
        /// axes and curves get built here.
        /// </summary>
        public GraphViewElement(LayoutBox layoutBox)
        {
            this.layoutBox = layoutBox;

            init();

            graphInfo = (GraphLayoutObjectInfo)layoutBox.Info;
            // The graph info raises these around external graph data changes: before, pending
            // ranges are saved; after, the graph is rebuilt.
            graphInfo.BeforeGraphDataUpdate += graphInfo_BeforeGraphDataUpdate;
            graphInfo.AfterGraphDataUpdate += graphInfo_AfterGraphDataUpdate;

            // Passing the info's data through setGraphData also writes it back to the info and
            // derives the subsets and manipulators from it.
            setGraphData(graphInfo.getGraphData());

            plot.setOptimizeDrawing(false);
            // Physical scale of one millimetre while not in pixel mode; updateTransform replaces
            // it with a pixel-based scale once pixel coordinates are in use.
            plot.GraphicsScale = GraphicsScale.FromPhysical(1.0f, GraphicsUnit.Millimeter);

            updateAll(false);
        }

        /// <summary>
        /// Installs a new graph data tree. A DataSetException while fetching a subset is reported
        /// through Unexpected.exception and execution continues, so any subset not yet fetched
        /// keeps its previous value. The manipulator and name updater are then created fresh for
        /// the new data.
        /// </summary>
        private void setGraphData(DataSet graphData)
        {
            this.graphData = graphData;
            graphInfo.setGraphData(graphData);
            try
            {
                axesData = graphData.getDataSet("data.axes");
                plotsData = graphData.getDataSet("data.plots");
                templateData = graphData.getDataSet("template");
            }
            catch (DataSetException exc)
            {
                Unexpected.exception(exc);
            }

            graphManipulator = new GraphManipulator(graphData);
            plotNameUpdater = new PlotNameUpdater(graphManipulator);
        }

        internal HandledName GraphName => layoutBox.HandledKey;

        internal DataSet PlotsData
        {
            get
            {
                return plotsData;
            }
        }

        void boxInteractor_ViewStateChanged(object sender, EventArgs e)
        {
            // Copies the delegate to a local before the null check, so a handler removed between
            // the check and the call cannot cause a null invocation.
            EventHandler handler = interactorViewStateChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            // Only reacts when the interactor's active state differs from isActive, so repeated
            // notifications with the same state do not toggle the scrollers again.
            if (BoxInteractor.IsActive != isActive)
            {
                if (BoxInteractor.IsActive)
                {
                    activate();
                }
                else
                {
                    deactivate();
                }
            }
        }

        /// <summary>
        /// Needs the Plot's parts and axes already rebuilt, so updateAll calls it after updateAxes
        /// and updateCurves. The new interactors are handed to the element container before the old
        /// ones are disposed.
        /// </summary>
        private void updateSubInteractors()
        {
            GraphSubElementLayoutInteractor[] oldInteractors = subElementInteractors;

            if (elementContainer != null)
            {
                int pos = 0;
                PlotPart[] plotParts = plot.getPlotParts();
                // The array size is parts plus four per axis; for example, 2 plot parts and 3 axes
                // give 2 + 3*4 = 14 entries.
                pos += plotParts.Length;
                Axis[] axes = plot.getAxes();
                pos += axes.Length*4;
                subElementInteractors = new GraphSubElementLayoutInteractor[pos];
                pos = 0;
                for (int i = 0; i < plotParts.Length; i++)
                {
                    // Baseline parts also carry a ReportPlotData (created in CreateBaselinePlot),
                    // so this cast holds for them too, and IsBaseline tells the two kinds apart.
                    ReportPlotData plotData = (ReportPlotData)plotParts[i].getCustomData();
                    subElementInteractors[pos++] =
                        new GraphPlotLayoutInteractor(this, plotParts[i], plotData.PlotId, plotData.IsBaseline);
                }
                for (int i = 0; i < axes.Length; i++)
                {
                    string axisId = ((ReportAxisData)axes[i].getCustomData()).getAxisId();
                    // The last argument chooses which of an axis's three text elements the
                    // interactor handles (0, 1 or 2).
                    subElementInteractors[pos++] = new GraphTextLayoutInteractor(this, axes[i], axisId, 0);
                    subElementInteractors[pos++] = new GraphTextLayoutInteractor(this, axes[i], axisId, 1);
                    subElementInteractors[pos++] = new GraphTextLayoutInteractor(this, axes[i], axisId, 2);
                    subElementInteractors[pos++] = new GraphAxisLayoutInteractor(this, axes[i], axisId);
                }
                // Skipped when no element container exists, which is the case before
                // getEditElement.
                elementContainer.setSubInteractors(subElementInteractors);
            }
            if (oldInteractors != null)
            {
                for (int i = 0; i < oldInteractors.Length; i++)
                {
                    oldInteractors[i].Dispose();
                }
            }
        }

        /// <summary>
        /// The order is required: axes must exist in axesDictionary before the curves look them up,
        /// sub-interactors are built from the finished Plot, and layout runs last. The
        /// pending/changed notification pair brackets the whole rebuild for the container.
        /// </summary>
        private void updateAll(bool invalidateAll)
        {
            if (elementContainer != null)
            {
                elementContainer.NotifyPendingChange(null);
            }
            updateAppearance();
            updateAxes();
            updateCurves();
            updateSubInteractors();
            updatePlot(invalidateAll);
            if (elementContainer != null)
            {
                elementContainer.NotifyChange(null);
            }
        }

        /// <summary>
        /// The element background follows the layout box: its fill color when opaque, otherwise
        /// transparent. The plot-area color comes from the graph's "appearance" subset.
        /// </summary>
        private void updateAppearance()
        {
            try
            {
                DataSet appearance = graphData.getDataSet("appearance");
                bkColor = layoutBox.appearance.isOpaque ? layoutBox.appearance.fillColor : Color.Transparent;
                plot.setBkColor(bkColor);
                // No brush is created for a transparent background, so code using bkBrush must
                // allow for null.
                bkBrush = !bkColor.Equals(Color.Transparent) ? new SolidBrush(bkColor) : null;
                plot.setPlotPartBkColor(
                    ReportDataSetUtil.parseColor(appearance.getValue("plotAreaFillColor"), false));
            }
            catch (DataSetException exc)
            {
                Unexpected.exception(exc);
            }
        }

        private void updateAxes()
        {
            // Plot parts are removed along with the axes because they are bound to axis objects;
            // updateCurves recreates them against the new axes.
            plot.removeAllPlotParts();
            plot.removeAllAxes(AxisType.X_AXIS);
            plot.removeAllAxes(AxisType.Y_AXIS);

            // Replaced rather than cleared, so any reference taken from the old dictionary still
            // sees the old axes.
            axesDictionary = new Hashtable(11);

            // The read lock is held for the whole enumeration, and the finally block releases the
            // enumerator and the lock even when reading an axis throws.
            AcquiredLock l = axesData.Lock(LockType.READ);
            KeyEnumerator enumerator = axesData.enumerateKeys();
            try
            {
                try
                {
                    while (enumerator.hasMoreKeys())
                    {
                        string key = enumerator.nextKey();
                        ReportAxisData axisData = new ReportAxisData(key, axesData.getDataSet(key));
                        ReportAxisType axisType = graphManipulator.getAxisType(key);
                        // The axis type decides how to build the axis; when it returns null the
                        // key is skipped and stays absent from axesDictionary, so plots and
                        // conversions that name it get nothing.
                        Axis axis = axisType.createAxis(axisData);
                        if (axis != null)
                        {
                            plot.addAxis(axis);
                            axesDictionary[key] = axis;
                        }
                    }
                }
                catch (DataSetException exc)
                {
                    Unexpected.exception(exc);
                }
            }
            finally
            {
                enumerator.Dispose();
                l.Unlock();
            }
        }

        /// <summary>
        /// Reverse lookup of axesDictionary by reference identity; returns null for an axis not
        /// created by the last updateAxes, such as one from an earlier rebuild.
        /// </summary>
        public string GetAxisId(Axis axis)
        {
            foreach (string id in axesDictionary.Keys)
            {
                Axis currentAxis = (Axis)axesDictionary[id];
                if (currentAxis == axis)
                {
                    return id;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for a part whose custom data is not a ReportPlotData.
        /// </summary>
        public string GetPlotId(PlotPart plotPart)
        {
            ReportPlotData plotData = plotPart.getCustomData() as ReportPlotData;
            if (plotData != null)
            {
                return plotData.getPlotId();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a data point to paper coordinates: each value goes through its axis to a screen
        /// position, then back through the container transform to logical units. With checkBounds,
        /// a value outside the axis range (ends included) gives Undefined, as does an unknown axis
        /// id or a non-scalar axis.
        /// </summary>
        internal PointDEx CalculatePlotCoordToPaperCoord(Point2d plotCoord, string xAxisId, string yAxisId, bool checkBounds)
        {
            ScalarAxis xAxis = axesDictionary[xAxisId] as ScalarAxis;
            ScalarAxis yAxis = axesDictionary[yAxisId] as ScalarAxis;
            if (xAxis == null || yAxis == null)
            {
                return PointDEx.Undefined;
            }
            else
            {
                if (checkBounds)
                {
                    Range xAxisRange = xAxis.AxisRange;
                    if (plotCoord.x < xAxisRange.Min || plotCoord.x > xAxisRange.Max)
                    {
                        return PointDEx.Undefined;
                    }
                    Range yAxisRange = yAxis.AxisRange;
                    if (plotCoord.y < yAxisRange.Min || plotCoord.y > yAxisRange.Max)
                    {
                        return PointDEx.Undefined;
                    }
                }
                double x = xAxis.AxisToScreenDouble(plotCoord.x);
                double y = yAxis.AxisToScreenDouble(plotCoord.y);
                double xTwip = xToTwip(x);
                double yTwip = yToTwip(y);
                return new PointDEx(xTwip, yTwip);
            }
        }

        /// <summary>
        /// Inverse of the X mapping: the logical coordinate is converted to pixels, then the axis
        /// turns the pixel into a data value. With checkBounds, a value outside [Min, Max] gives
        /// Undefined.
        /// </summary>
        internal DoubleEx CalculatePaperXCoordToPlotCoord(double logCoord, string idXAxis, bool checkBounds)
        {
            ScalarAxis axis = axesDictionary[idXAxis] as ScalarAxis;
            if (axis == null)
            {
                return DoubleEx.Undefined;
            }
            double xPixel = xToPixelDouble(logCoord);
            double val = axis.ScreenToAxis(xPixel);
            if (checkBounds)
            {
                Range axisRange = axis.AxisRange;
                if (val < axisRange.Min || val > axisRange.Max)
                {
                    return DoubleEx.Undefined;
                }
            }
            return val;
        }

        /// <summary>
        /// Same as the X variant, using the Y transform and a Y axis.
        /// </summary>
        internal DoubleEx CalculatePaperYCoordToPlotCoord(double logCoord, string idYAxis, bool checkBounds)
        {
            ScalarAxis axis = axesDictionary[idYAxis] as ScalarAxis;
            if (axis == null)
            {
                return DoubleEx.Undefined;
            }
            double yPixel = yToPixelDouble(logCoord);
            double val = axis.ScreenToAxis(yPixel);
            if (checkBounds)
            {
                Range axisRange = axis.AxisRange;
                if (val < axisRange.Min || val > axisRange.Max)
                {
                    return DoubleEx.Undefined;
                }
            }
            return val;
        }

        /// <summary>
        /// Using the axes to determine the direction, returns 1 if values increases in positive
        /// direction, 0 if the coordinates are the same, and -1 if the direction is negative.
        /// </summary>
        /// <param name="axis"></param>
        /// <returns></returns>
        private int GetSign(ScalarAxis axis)
        {
            Range range = axis.AxisRange;
            // Uses whole-pixel screen positions, so an axis range narrower than one pixel gives
            // equal coordinates and a sign of 0.
            int minCoord = axis.AxisToScreen(range.Min);
            int maxCoord = axis.AxisToScreen(range.Max);

            if (maxCoord > minCoord)
            {
                return 1;
            }
            else if (minCoord > maxCoord)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Moves a logical X coordinate that lies outside the axis range to one pixel inside the
        /// nearest end. For example, with Min at pixel 100 and Max at pixel 500, GetSign gives 1
        /// and a point below Min moves to pixel 101. A reversed axis gives -1, so the step still
        /// goes inward. Returns null if the result is still invalid, for instance when the axis id
        /// is unknown.
        /// </summary>
        internal double? GetClampedPaperXCoord(double logCoord, string idXAxis)
        {
            // A coordinate already in range is returned unchanged, without any pixel rounding.
            double? plotXCoord = CalculatePaperXCoordToPlotCoord(logCoord, idXAxis, true).ToNullable();
            if (plotXCoord != null)
            {
                return logCoord;
            }

            ScalarAxis xAxis = axesDictionary[idXAxis] as ScalarAxis;
            if (xAxis == null)
            {
                return null;
            }
            double xPixel = xToPixelDouble(logCoord);
            double val = xAxis.ScreenToAxis(xPixel);

            Range axisRange = xAxis.AxisRange;
            if (val < axisRange.Min)
            {
                int minx = xAxis.AxisToScreen(axisRange.Min);
                int sign = GetSign(xAxis);
                logCoord = xToTwip(minx +sign);
            }

            if (val > axisRange.Max)
            {
                int maxx = xAxis.AxisToScreen(axisRange.Max);
                int sign = GetSign(xAxis);
                logCoord = xToTwip(maxx - sign);
            }

            // The clamped position is checked again because a zero sign or pixel rounding can
            // still leave it outside the range.
            if (!CalculatePaperXCoordToPlotCoord(logCoord, idXAxis, true).Valid)
            {
                return null;
            }

            return logCoord;
        }

        /// <summary>
        /// Returns the logCoord clamped within the bounds of the axis. Returns
        /// undefined if the value cannot be clamped valid to the bounds of the axis.
        /// </summary>
        /// <param name="logCoord"></param>
        /// <param name="idYAxis"></param>
        /// <returns></returns>
        internal double? GetClampedPaperYCoord(double logCoord, string idYAxis)
        {
            double? plotYCoord = CalculatePaperYCoordToPlotCoord(logCoord, idYAxis, true).ToNullable();
            if (plotYCoord != null)
            {
                return logCoord;
            }

            ScalarAxis yAxis = axesDictionary[idYAxis] as ScalarAxis;
            if (yAxis == null)
            {
                return null;
            }
            double yPixel = yToPixelDouble(logCoord);
            double val = yAxis.ScreenToAxis(yPixel);

            Range axisRange = yAxis.AxisRange;
            // Same clamping as the X case: one pixel inward from the crossed end, in the direction
            // given by GetSign.
            if (val < axisRange.Min)
            {
                int miny = yAxis.AxisToScreen(axisRange.Min);
                int sign = GetSign(yAxis);
                logCoord = yToTwip(miny + sign);
            }

            if (val > axisRange.Max)
            {
                int maxy = yAxis.AxisToScreen(axisRange.Max);
                int sign = GetSign(yAxis);
                logCoord = yToTwip(maxy - sign);
            }

            if (!CalculatePaperYCoordToPlotCoord(logCoord, idYAxis, true).Valid)
            {
                return null;
            }

            return logCoord;
        }

        /// <summary>
        /// Builds an extra curve that shows the baseline of an XY curve. Returns null unless the
        /// plot's "source" refers to a table, the part is an XYCurve, "baseline.show" is set, and a
        /// baseline function with content exists for at least one axis that is not logarithmic.
        /// </summary>
        private PlotPart CreateBaselinePlot(ReportPlotData reportPlotData, PlotPart plotPart)
        {
            // Check if we should add a baseline curve
            DataSet plotDataSet = reportPlotData.getPlotData();
            ExternalValue dataSource = (ExternalValue)plotDataSet.getValueWeak("source");
            if (dataSource == null)
            {
                return null;
            }

            TableValue table = dataSource.GetReferencedValue(false) as TableValue;
            if (table != null && plotPart is XYCurve)
            {
                XYCurve xyCurve = (XYCurve)plotPart;
                ScalarAxis xaxis = xyCurve.getXAxis();
                ScalarAxis yaxis = xyCurve.getYAxis();

                string yProp = plotDataSet.getString("yColumn");
                string xProp = plotDataSet.getString("xColumn");

                // Both flags are false when their keys are missing, so older plot data without
                // baseline settings gets no baseline curve.
                bool showBaseline = plotDataSet.exists("baseline.show") && plotDataSet.getRawBoolean("baseline.show");
                bool subtract = plotDataSet.exists("baseline.subtract") && plotDataSet.getRawBoolean("baseline.subtract");

                if (showBaseline)
                {
                    CombinedBaselineFunctions xBaselineFun = null;
                    CombinedBaselineFunctions yBaselineFun = null;

                    // The Y block runs first while getTime is still false, so only the X lookup
                    // and the subtract function can be told the column holds date/time values.
                    bool getTime = false;

                    // Y baseline.
                    if (yaxis.UnitType != AxisUnitType.LogValue)
                    {
                        table.getColumnType(yProp);

                        SimpleFunction func = CombinedBaselineFunctions.CreateBaselineFunctionIfExists(table, yProp, getTime);
                        yBaselineFun = func as CombinedBaselineFunctions;
                        // A combined function without any baseline functions counts as no baseline
                        // at all.
                        if (yBaselineFun != null && !yBaselineFun.hasBaselineFunctions())
                        {
                            yBaselineFun = null;
                        }
                    }

                    // X Baseline.
                    if (xaxis.UnitType != AxisUnitType.LogValue)
                    {
                        //Check if this is a time
                        if (table.getColumnType(xProp).Type == ColumnType.TYPE.COUNT_DATETIME)
                        {
                            getTime = true;
                        }

                        SimpleFunction func = CombinedBaselineFunctions.CreateBaselineFunctionIfExists(table, xProp, getTime);
                        xBaselineFun = func as CombinedBaselineFunctions;
                        if (xBaselineFun != null && !xBaselineFun.hasBaselineFunctions())
                        {
                            xBaselineFun = null;
                        }
                    }

                    // If both axes are logarithmic or neither column has a baseline, no baseline
                    // curve is added.
                    bool haveBaselineFunctions = (xBaselineFun != null || yBaselineFun != null);

                    if (!haveBaselineFunctions)
                    {
                        return null;
                    }

                    TablePlotDataArray plotData = xyCurve.getPlotDataArray() as TablePlotDataArray;

                    BaselineFunctionBase function;

                    // When the baseline is subtracted, the curve is drawn from a
                    // NullBaselineFunction over the Y column; otherwise the X baseline is
                    // preferred and the Y baseline is used only when there is no X baseline.
                    if (subtract)
                    {
                        function = new NullBaselineFunction(table, yProp, getTime);
                    }
                    else
                    {
                        function = xBaselineFun != null ? xBaselineFun : yBaselineFun;
                    }

                    XYCurve hp = new XYCurve(xaxis, yaxis, function);

                    // Default baseline color, used when the plot data has no "baseline.color"
                    // value.
                    Color color = Color.FromArgb(0, 128, 0);
                    Value colorVal = plotDataSet.getValueWeak("baseline.color");
                    if (colorVal != null)
                    {
                        color = GraphDataSetUtil.parseColor(colorVal, false);
                    }
                    hp.setCurveLinePenColor(color);

                    // Need to set ReportPlotData. Ignore type and use fact that all plots have a plotId.
                    ReportPlotData rcpd = new ReportPlotData(reportPlotData.PlotId, null, true);
                    hp.setCustomData(rcpd);

                    // Copy the time origins to the new SimpleFunction
                    if (plotData != null)
                    {
                        function.TimeOriginX = plotData.TimeOriginX;
                        function.TimeOriginY = plotData.TimeOriginY;
                    }
                    return hp;
                }
            }
            return null;
        }

        /// <summary>
        /// Rebuilds the plot entries from plotsData. Every plot id gets an entry, even when hidden
        /// or when its type creates no part, but only shown non-null parts are added to the Plot.
        /// Each part's baseline curve follows it directly. A DataSetException stops the loop and
        /// keeps the entries added so far.
        /// </summary>
        private void updateCurves()
        {
            try
            {
                KeyEnumerator enumerator = plotsData.enumerateKeys();
                m_plotEntryHash.Clear();
                while (enumerator.hasMoreKeys())
                {
                    string plotId = enumerator.nextKey();
					
                    DataSet plotData = plotsData.getDataSet(plotId);
                    ReportPlotData reportPlotData = new ReportPlotData(plotId, plotData, false);
                    ReportPlotType plotType = graphManipulator.getPlotType(plotId);
                    PlotPart plotPart = plotType.createPlot(reportPlotData, axesDictionary);
                    // "show" defaults to true when it is not defined.
                    bool show = !plotData.isDefined("show") || plotData.getRawBoolean("show");
                    PlotEntry plotEntry = new PlotEntry(plotPart, show);
                    m_plotEntryHash.Add(plotId, plotEntry);

                    if (show && plotPart != null)
                    {
                        plot.addPlotPart(plotPart);

                        // Finally, handle baselines
                        PlotPart baselineRepQp = CreateBaselinePlot(reportPlotData, plotPart);

                        if (baselineRepQp != null)
                        {
                            plot.addPlotPart(baselineRepQp);
                        }
                    }
                }
            }
            catch (DataSetException exc)
            {
                Unexpected.exception(exc);
            }
        }

        /// <summary>
        /// Remembers the part created for a plot id and whether it was shown; a hidden plot's part
        /// is kept here but is not in the Plot.
        /// </summary>
        class PlotEntry
        {
            internal PlotPart PlotPart;
            internal readonly bool IsShown;

            internal PlotEntry(PlotPart plotPart, bool isShown)
            {
                PlotPart = plotPart;
                IsShown = isShown;
            }
        }

        /// <summary>
        /// Keyed by plot id and cleared at the start of each updateCurves; baseline parts are not
        /// stored here.
        /// </summary>
        Dictionary<string, PlotEntry> m_plotEntryHash = new Dictionary<string, PlotEntry>();

        private PlotEntry GetPlotEntry(string plotId)
        {
            if (m_plotEntryHash.ContainsKey(plotId))
            {
                return m_plotEntryHash[plotId];
            }
            else
            {
                return null;
            }
        }

        internal PlotPart GetPlotPart(string plotId)
        {
            PlotEntry plotEntry = GetPlotEntry(plotId);
            if (plotEntry != null)
            {
                return plotEntry.PlotPart;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the custom data of the plot's main part, never its baseline; null for an unknown
        /// id or a plot type that created no part.
        /// </summary>
        internal ReportPlotData GetReportPlotData(string plotId)
        {
            PlotPart plotPart = GetPlotPart(plotId);
            if (plotPart != null)
            {
                return (ReportPlotData)plotPart.getCustomData();
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Unknown plot ids count as not shown.
        /// </summary>
        internal bool IsCurveShown(string plotId)
        {
            PlotEntry plotEntry = GetPlotEntry(plotId);
            if (plotEntry != null)
            {
                return plotEntry.IsShown;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Writes each scalar report axis's current scaling back to its data: the auto-scale
        /// setting, the range ends and length, and the time origin. The time origin is the earliest
        /// valid origin that any scalar plot part reports for this axis's type, or null when none
        /// is valid. Does nothing unless a range changed since the last call.
        /// </summary>
        protected void retrieveRanges()
        {
            if (!shouldRetrieveRange)
            {
                return;
            }
            Axis[] axes = plot.getAxes();
            PlotPart[] plotParts = plot.getPlotParts();
            for (int i = 0; i < axes.Length; i++)
            {
                if (axes[i] is ScalarAxis && axes[i].getCustomData() is ReportAxisData)
                {
                    ScalarAxis axis = (ScalarAxis)axes[i];
                    DataSet axisData = ((ReportAxisData)axes[i].getCustomData()).getAxisData();
                    // Stores the auto-scale enum value shifted down by one, which is the offset
                    // this data field uses.
                    axisData.setInteger("scaling.rescale", (int)axis.getStandardAutoScale() - 1);
                    axisData.setFloat("scaling.rangeFrom", axis.AxisRange.From);
                    axisData.setFloat("scaling.rangeTo", axis.AxisRange.To);
                    axisData.setFloat("scaling.rangeLength", axis.AxisRange.Length);

                    AbsTime timeOrigin = AbsTime.Undefined;
                    for (int j = 0; j < plotParts.Length; j++)
                    {
                        ScalarPlotPart scalarPlotPart = plotParts[j] as ScalarPlotPart;
                        if (scalarPlotPart != null)
	                    {
		                    AbsTime part = scalarPlotPart.GetTimeOrigin(axis.AxisType);
                            if (part.Valid)
                            {
                                if (!timeOrigin.Valid || timeOrigin > part)
                                {
                                    timeOrigin = part;
                                }
                            }
	                    }
                    }

                    if (timeOrigin.Valid)
                    {
                        axisData.setTime("scaling.timeOrigin", timeOrigin.ToDouble());
                    }
                    else
                    {
                        axisData.setTime("scaling.timeOrigin", null);
                    }
                }
            }
            // Cleared only after all axes are written, so an exception in between leaves the flag
            // set for a later retry.
            shouldRetrieveRange = false;
        }

        internal Plot Plot
        {
            get
            {
                return plot;
            }
        }

        internal IPlotContainer PlotContainer => plotContainer;

        internal ElementContainer getElementContainer()
        {
            return elementContainer;
        }

        internal LayoutBox LayoutBox => layoutBox;

        /// <summary>
        /// Valid only after initialize has stored the viewer container, and only when its viewer is
        /// a LayoutBoxInteractor, since the cast throws otherwise.
        /// </summary>
        internal LayoutBoxInteractor BoxInteractor
        {
            get
            {
                LayoutBoxInteractor interactor =
                    (LayoutBoxInteractor)viewerContainer.getLayoutObjectViewer();
                return interactor;
            }
        }

        /// <summary>
        /// The box rectangle in logical coordinates; it can be undefined, in which case updatePlot
        /// skips layout.
        /// </summary>
        private RectangleDEx getRectangle()
        {
            LayoutObjectViewer viewer = viewerContainer.getLayoutObjectViewer();
            LayoutBoxInteractor interactor = (LayoutBoxInteractor)viewer;
            RectangleDEx rect = interactor.getElementRectangle();
            return rect;
        }

        /// <summary>
        /// Scales a logical distance to pixels without an offset. Outside pixel mode the value is
        /// only rounded, for example 12.6 becomes 13.
        /// </summary>
        private int dxTodPixel(double dxLogical)
        {
            if (!usePixelCoordinates || elementContainer == null)
            {
                return (int)Math.Round(dxLogical);
            }
            TransformXY transform = elementContainer.getTransform();
            int dxPixel = (int)Math.Round(transform.ScaleX(dxLogical));
            return dxPixel;
        }

        private int dyTodPixel(double dyLogical)
        {
            if (!usePixelCoordinates || elementContainer == null)
            {
                return (int)Math.Round(dyLogical);
            }
            TransformXY transform = elementContainer.getTransform();
            int dyPixel = (int)Math.Round(transform.ScaleY(dyLogical));
            return dyPixel;
        }

        /// <summary>
        /// Converts a logical position to the nearest whole pixel through the container transform,
        /// offset included.
        /// </summary>
        private int xToPixel(double xLogical)
        {
            if (!usePixelCoordinates || elementContainer == null)
            {
                return (int)Math.Round(xLogical);
            }
            TransformXY transform = elementContainer.getTransform();
            double xPixelExact = transform.TransformX(xLogical);
            int xPixel = (int)Math.Round(xPixelExact);
            return xPixel;
        }

        /// <summary>
        /// Unrounded form of xToPixel, used where sub-pixel precision matters, such as converting
        /// to axis values.
        /// </summary>
        private double xToPixelDouble(double xLogical)
        {
            if (!usePixelCoordinates || elementContainer == null)
            {
                return xLogical;
            }
            TransformXY transform = elementContainer.getTransform();
            double xPixelExact = transform.TransformX(xLogical);
            return xPixelExact;
        }

        private int yToPixel(double yLogical)
        {
            if (!usePixelCoordinates || elementContainer == null)
            {
                return (int)Math.Round(yLogical);
            }
            TransformXY transform = elementContainer.getTransform();
            double yPixelExact = transform.TransformY(yLogical);
            int yPixel = (int)Math.Round(yPixelExact);
            return yPixel;
        }

        private double yToPixelDouble(double yLogical)
        {
            if (!usePixelCoordinates || elementContainer == null)
            {
                return yLogical;
            }
            TransformXY transform = elementContainer.getTransform();
            double yPixelExact = transform.TransformY(yLogical);
            return yPixelExact;
        }

        /// <summary>
        /// Inverse of xToPixelDouble: turns a pixel position back into logical coordinates, so
        /// xToTwip(xToPixelDouble(v)) returns v.
        /// </summary>
        private double xToTwip(double xPixel)
        {
            if (!usePixelCoordinates || elementContainer == null)
            {
                return xPixel;
            }
            TransformXY transform = elementContainer.getTransform();
            double xLogical = transform.InverseTransformX(xPixel);
            return xLogical;
        }

        private double yToTwip(double yPixel)
        {
            if (!usePixelCoordinates || elementContainer == null)
            {
                return yPixel;
            }
            TransformXY transform = elementContainer.getTransform();
            double yLogical = transform.InverseTransformY(yPixel);
            return yLogical;
        }

        /// <summary>
        /// Returns null when there is no element container or it yields no graphics. In pixel mode
        /// the transform is reset so drawing coordinates are device pixels.
        /// </summary>
        public HybridGraphics CreateTransformedGraphics()
        {
            HybridGraphics g = elementContainer != null ?
                elementContainer.CreateGraphics() : null;
            if (g == null)
            {
                return null;
            }
            if (usePixelCoordinates)
            {
                setPixelTransform(g);
            }
            return g;
        }

        /// <summary>
        /// Graphics used only for measuring layout; null before initialize, which is what lets the
        /// constructor's updatePlot return early.
        /// </summary>
        public HybridGraphics CreateTransformedMetricsGraphics()
        {
            HybridGraphics g = viewerContainer != null ?
                viewerContainer.CreateMetricsGraphics() : null;
            if (g == null)
            {
                return null;
            }
            if (usePixelCoordinates)
            {
                setPixelTransform(g);
            }
            return g;
        }

        /// <summary>
        /// The device's logical pixels per inch are queried once and cached; the other values are
        /// recomputed on each call.
        /// </summary>
        private bool hasLogPerPhysInch = false;
        private double logPerPhysInch;
        private double logPerDocInch;
        private double graphicsUnitsPerDocInch;

        /// <summary>
        /// Reads LOGPIXELSY from the device context and relates it to the current transform's
        /// scale. For example, with 96 logical pixels per inch and a transform mapping one document
        /// inch to 192 units, physPerDocInch is 2 and logPerDocInch is 192. Requires
        /// currentTransform to be set.
        /// </summary>
        private void extractUnitInfo(HybridGraphics g)
        {
            if (!hasLogPerPhysInch)
            {
                IntPtr dc = g.GetHdc();
                logPerPhysInch = Gdi.GetDeviceCaps(dc, (int)DeviceCap.LOGPIXELSY);
                g.ReleaseHdc(dc);
                hasLogPerPhysInch = true;
            }
            double graphicsUnitsPerPhysInch = logPerPhysInch;
            graphicsUnitsPerDocInch = currentTransform.scaleX * UnitUtil.fromInch(1);

            double physPerDocInch = graphicsUnitsPerDocInch / graphicsUnitsPerPhysInch;
            logPerDocInch = physPerDocInch * logPerPhysInch;
        }

        private GaltaVan.UI.ScaleXY tmpScaleXY = new ScaleXY();

        /// <summary>
        /// Recomputes the plot layout for the box rectangle, converted to pixels only when pixel
        /// mode is on and a transform has arrived. If the rectangle is undefined, nothing is laid
        /// out.
        /// </summary>
        private void updatePlot(HybridGraphics g, bool invalidateAll)
        {
            RectangleDEx valRect = getRectangle();
            if (!valRect.Valid)
            {
                return;
            }
            RectangleF paintRect;
            if (usePixelCoordinates && currentTransform != null)
            {
                paintRect = TransformRect((RectangleD)valRect);
            }
            else
            {
                paintRect = ((RectangleD)valRect).ToRectangleF();
            }
            helper.updatePlot(g, invalidateAll, paintRect);
        }

        private void updatePlot(bool invalidateAll)
        {
            // The graphics object is disposed when layout finishes; without a viewer container no
            // graphics exists and layout is skipped.
            using (HybridGraphics g = CreateTransformedMetricsGraphics())
            {
                if (g == null)
                {
                    return;
                }
                updatePlot(g, invalidateAll);
            }
        }

        /// <summary>
        /// Finds the part now in the Plot that shares the same plot DataSet instance as the given
        /// part. After a rebuild has replaced the part objects, this maps an old part to its
        /// current counterpart. Returns null if none matches.
        /// </summary>
        internal PlotPart GetLivePlotPart(PlotPart plotPart)
        {
            if (plotPart == null)
            {
                return null;
            }
            ReportPlotData plotData = plotPart.getCustomData() as ReportPlotData;
            if (plotData == null)
            {
                return null;
            }
            DataSet data = plotData.getPlotData();
            PlotPart[] plotParts = plot.getPlotParts();
            foreach (PlotPart currentPlotPart in plotParts)
            {
                ReportPlotData currentPlotData =
                    currentPlotPart.getCustomData() as ReportPlotData;
                if (currentPlotData != null &&
                    object.ReferenceEquals(currentPlotData.getPlotData(), data))
                {
                    return currentPlotPart;
                }
            }
            return null;
        }

        /// <summary>
        /// Full rebuild that also invalidates everything, then checks the report's dependencies. It
        /// needs an element container, because that call has no null check.
        /// </summary>
        internal void buildGraph()
        {
            updateAll(true);
            elementContainer.getReportManipulator().verifyDependencies();
            OnGraphRebuilt(EventArgs.Empty);
        }

        /// <summary>
        /// Returns the offset of the box viewer window in the element container.
        /// </summary>
        /// <returns></returns>
        internal Point getBoxOffset()
        {
            // Always the origin, so callers treat the box viewer as starting at the container's
            // top-left corner.
            return new Point(0, 0);
        }

        /// <summary>
        /// Resets the matrix to identity and sets the page unit to pixels at scale 1, so
        /// coordinates passed to the graphics are device pixels. The reset matrix is then assigned
        /// back to the graphics.
        /// </summary>
        internal void setPixelTransform(HybridGraphics g)
        {
            System.Drawing.Drawing2D.Matrix m = g.Transform;
            m.Reset();
            g.PageUnit = GraphicsUnit.Pixel;
            g.PageScale = 1;
            g.Transform = m;
        }

        private void drawAbsRect(Graphics g, int left, int top, int right, int bottom, Brush brush)
        {
            g.FillRectangle(brush, left, top, right - left, bottom - top);
        }

        private RectangleF TransformRect(RectangleD rectIn)
        {
            // Preferably, use a transformation matrix that would work directly, working
            // on ints. However, it seems impossible to create an int based
            // transformation matrix :(
            TransformXY xform = currentTransform;
            // Transforms only two corners, which is enough for a scale-and-offset transform.
            // FromLTRB keeps the result consistent even if the transform flips an axis order.
            RectangleF rectOut = RectangleF.FromLTRB(
                (float)xform.TransformX(rectIn.Left),
                (float)xform.TransformY(rectIn.Top),
                (float)xform.TransformX(rectIn.Right),
                (float)xform.TransformY(rectIn.Bottom));
            return rectOut;
        }

        private int Round(double val)
        {
            return (int)Math.Round(val);
        }

        private int Floor(double val)
        {
            return (int)Math.Floor(val);
        }

        private int Ceil(double val)
        {
            return (int)Math.Ceiling(val);
        }

        /// <summary>
        /// Expresses each scale as an integer ratio in which the larger term is fixed at 65536. For
        /// example, a scale of 2.0 gives 65536/32768, 0.25 gives 16384/65536, and exactly 1.0 takes
        /// the second branch and gives 65536/65536.
        /// </summary>
        private ScaleXY ToScaleXY(double xScale, double yScale)
        {
            int xNum;
            int xDenom;
            if (xScale > 1.0)
            {
                xNum = 65536;
                xDenom = Round(65536.0 / xScale);
            }
            else
            {
                xNum = Round(65536.0 * xScale);
                xDenom = 65536;
            }
            int yNum;
            int yDenom;
            if (yScale > 1.0)
            {
                yNum = 65536;
                yDenom = Round(65536.0 / yScale);
            }
            else
            {
                yNum = Round(65536.0 * yScale);
                yDenom = 65536;
            }
            ScaleXY scale = new ScaleXY(xNum, xDenom, yNum, yDenom);
            return scale;
        }

        /// <summary>
        /// The paint rectangle arrives in logical units; in pixel mode the graphics is reset to
        /// pixels and the rectangle converted with the current transform before the helper draws.
        /// </summary>
        public void Draw(HybridGraphics g, RectangleD paintRect)
        {
            RectangleF paintRectF;
            if (usePixelCoordinates)
            {
                setPixelTransform(g);
                paintRectF = TransformRect(paintRect);
            }
            else
            {
                paintRectF = paintRect.ToRectangleF();
            }
            helper.draw(g, paintRectF);
        }

        internal DrawnPlotText[] GetPlotTexts()
        {
            return plot.getDrawnPlotTexts();
        }

        /// <summary>
        /// Called with the viewer container; subscribing here is what keeps isActive and the
        /// scrollers in step with the box's activation.
        /// </summary>
        public bool initialize(ViewerContainer viewerContainer)
        {
            this.viewerContainer = viewerContainer;

            LayoutBoxInteractor boxInteractor = BoxInteractor;
            boxInteractor.ViewStateChanged += boxInteractor_ViewStateChanged;

            return true;
        }

        /// <summary>
        /// A layout change re-runs plot layout and then tells the container the object has
        /// reshaped, if a container exists.
        /// </summary>
        public void updateLayout(LayoutObject layout)
        {
            updatePlot(false);
            if (elementContainer != null)
            {
                elementContainer.objectHasReshaped();
            }
        }

        /// <summary>
        /// The transform is always stored, but the plot's scale is only recomputed when the scale
        /// changes or after getEditElement reset the valid flag. In pixel mode the scale becomes
        /// the number of pixels in one inch, for example 96 if an inch maps to 96 pixels. Otherwise
        /// DeviceUnitSize is set to the logical size of one device unit.
        /// </summary>
        public void updateTransform(TransformXY transform)
        {
            currentTransform = transform;
            if (!currentTransformValid ||
                transform.scaleX != currentTransformScaleX ||
                transform.scaleY != currentTransformScaleY)
            {
                currentTransformScaleX = transform.scaleX;
                currentTransformScaleY = transform.scaleY;
                currentTransformValid = true;
                if (usePixelCoordinates)
                {
                    double pixelPerInch = transform.ScaleX(UnitUtil.fromInch(1.0));
                    plot.GraphicsScale = GraphicsScale.FromPixel((float)pixelPerInch);
                }
                else
                {
                    plot.DeviceUnitSize = currentTransform.InverseScaleX(1);
                }
            }
            updatePlot(false);
        }

        /// <summary>
        /// Turns the view element into an edit element. It wires the screen interface and mode
        /// tracker, creates the zoom and data-reader interactors, switches to pixel coordinates and
        /// starts the 500 ms refresh timer. It returns this same object.
        /// </summary>
        public ReportEditElement getEditElement(ElementContainer elementContainer)
        {
            this.elementContainer = elementContainer;
            helper.setScreenInterface(new ScrIface(this));
            ModeTracker mt = elementContainer.getModeTracker();
            if (mt != null)
            {
                // The container's mode tracker replaces the helper's own when one is given; the
                // field then reads back whichever tracker the helper ended up with.
                helper.setModeTracker(mt);
            }
            modeTracker = helper.getModeTracker();

            plotContainer.setControl(elementContainer.getControl());

            zoomInteractor = new ZoomInteractor(plotContainer);
            dataReaderInteractor = new DataReaderInteractor(plotContainer,
                elementContainer.getControl(), true);
            dataReaderInteractor.setCurveHightLightColor(Color.Black);

            plot.setOptimizeDrawing(false);
            // In pixel mode one device unit is one pixel; currentTransformValid is cleared so the
            // next updateTransform sets the pixel-based graphics scale.
            plot.DeviceUnitSize = 1;
            usePixelCoordinates = true;
            currentTransformValid = false;

            updateTimer = new System.Windows.Forms.Timer();
            updateTimer.Interval = 500;
            updateTimer.Enabled = true;
            updateTimer.Tick += updateTimer_timer;

            updateSubInteractors();

            return this;
        }

        public void addOnPlotChanged(EventHandler e)
        {
            helper.PlotChanged += e;
        }

        public void removeOnPlotChanged(EventHandler e)
        {
            helper.PlotChanged -= e;
        }

        public bool needClearBackground()
        {
            return false;
        }

        public RectangleDEx getBoundingRectangle()
        {
            return RectangleDEx.Undefined;
        }

        public void commit()
        {
        }

        public bool canBeActivated()
        {
            return true;
        }

        /// <summary>
        /// Adds or removes the scroller only when the requested state differs. The helper's
        /// HorizontalScroller being non-null is what counts as having one, so the flag is set
        /// before adding and the control is removed before the flag is cleared. Layout is redone
        /// either way.
        /// </summary>
        private void setHasHorizontalScroller(bool value)
        {
            bool hasScroller = helper.HorizontalScroller != null;
            if (value != hasScroller)
            {
                if (value)
                {
                    helper.HasHorizontalScroller = true;
                    elementContainer.Add(helper.HorizontalScroller, DockStyle.Bottom);
                }
                else
                {
                    elementContainer.Remove(helper.HorizontalScroller);
                    helper.HasHorizontalScroller = false;
                }
            }
            updatePlot(true);
        }

        private void setHasVerticalScroller(bool value)
        {
            bool hasScroller = helper.VerticalScroller != null;
            if (value != hasScroller)
            {
                if (value)
                {
                    helper.HasVerticalScroller = true;
                    elementContainer.Add(helper.VerticalScroller, DockStyle.Right);
                }
                else
                {
                    elementContainer.Remove(helper.VerticalScroller);
                    helper.HasVerticalScroller = false;
                }
            }
            updatePlot(true);
        }

        /// <summary>
        /// Scrollers appear only while the box is active; the plot is laid out again after each one
        /// is added.
        /// </summary>
        public void activate()
        {
            isActive = true;
            helper.OnGotFocus();
            setHasVerticalScroller(true);
            setHasHorizontalScroller(true);
        }

        /// <summary>
        /// Steps run in reverse order of activate, with focus loss reported after the scrollers are
        /// gone.
        /// </summary>
        public void deactivate()
        {
            setHasVerticalScroller(false);
            setHasHorizontalScroller(false);
            helper.OnLostFocus();
            isActive = false;
        }

        public bool IsActive
        {
            get
            {
                return isActive;
            }
        }

        /// <summary>
        /// Expects a key of the form "type.key", for example "plots.p1" gives type "plots" and id
        /// "p1". Only plot interactors are looked up. A curve's interactor comes before its
        /// baseline's in the array, so the main curve is returned when both share the id.
        /// </summary>
        public LayoutObjectInteractor GetSubInteractor(string keySubInteractor)
        {
            int pos = keySubInteractor.IndexOf('.');
            string type = keySubInteractor.Substring(0, pos);
            string key = keySubInteractor.Substring(pos + 1);
            if (type.Equals("plots"))
            {
                string plotId = key;
                for (int i = 0; i < subElementInteractors.Length; i++)
                {
                    GraphPlotLayoutInteractor plotInteractor = subElementInteractors[i] as GraphPlotLayoutInteractor;
                    if (plotInteractor != null && plotId.Equals(plotInteractor.PlotId))
                    {
                        return plotInteractor;
                    }
                }
                return null;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Checks only that the plot id exists in the plot data, whether or not the plot is shown
        /// or drawn; any type other than "plots" is reported as missing.
        /// </summary>
        public bool VerifyDependency(string keySubElement)
        {
            int pos = keySubElement.IndexOf('.');
            string type = keySubElement.Substring(0, pos);
            string key = keySubElement.Substring(pos + 1);
            if (type.Equals("plots"))
            {
                string plotId = key;
                string[] keys = plotsData.getKeys();
                foreach (string name in keys)
                {
                    if (name == plotId)
                    {
                        return true;
                    }
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Flushes pending axis ranges first so that the manipulator sees the ranges currently on
        /// screen.
        /// </summary>
        public GraphManipulator getGraphManipulator()
        {
            retrieveRanges();
            return graphManipulator;
        }

        public GraphLayoutObjectInfo GraphInfo => graphInfo;

        /// <summary>
        /// Flushes axis ranges, then clones under a read lock released when the using block ends,
        /// so edits to the copy do not touch the live data.
        /// </summary>
        internal DataSet GetClonedGraphData()
        {
            retrieveRanges();
            using (graphData.Lock(LockType.READ))
            {
                return (DataSet)graphData.Clone();
            }
        }

        internal void SetGraphDataAndBuild(DataSet newGraphData)
        {
            setGraphData(newGraphData);
            buildGraph();
        }

        /// <summary>
        /// Edits a clone of the data together with a copy of the layout box properties. Only when
        /// the dialog returns OK are both applied and the graph rebuilt; on cancel the live graph
        /// is untouched. The name updater lives only as long as the dialog.
        /// </summary>
        internal void editAxes(string[] axisIds, int axisSubProperties)
        {
            DataSet newGraphData = GetClonedGraphData();
            DataSet newLayoutBoxData = BoxPropertiesControl.GetLayoutBoxData(layoutBox);
            GraphManipulator newGraphManipulator = new GraphManipulator(newGraphData);
            using (new PlotNameUpdater(newGraphManipulator))
            {
                using (GraphPropertiesForm form =
                    new GraphPropertiesForm(newLayoutBoxData, newGraphManipulator,
                    elementContainer.getInternalRootReference()))
                {
						
                    form.setSelectedAxes(axisIds);
                    form.showAxisSubProperties(axisSubProperties);
                    if (BaseUIProvider.ShowDialog(form) == DialogResult.OK)
                    {
                        BoxPropertiesControl.UpdateLayoutBox(layoutBox, newLayoutBoxData);
                        SetGraphDataAndBuild(newGraphData);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike editAxes and edit, the graph data comes from the caller; the layout box
        /// properties can be hidden from the form.
        /// </summary>
        internal void editPlots(DataSet newGraphData, string[] plotIds, int plotSubProperties,
            bool includeLayoutBoxProperties)
        {
            DataSet newLayoutBoxData = BoxPropertiesControl.GetLayoutBoxData(layoutBox);

            GraphManipulator newGraphManipulator = new GraphManipulator(newGraphData);
            using (new PlotNameUpdater(newGraphManipulator))
            {
                using (GraphPropertiesForm form =
                    new GraphPropertiesForm(newLayoutBoxData, newGraphManipulator,
                    elementContainer.getInternalRootReference()))
                {
                    form.setSelectedPlots(plotIds);
                    if (!includeLayoutBoxProperties)
                    {
                        form.HideLayoutBoxProperties();
                    }
                    form.showPlotSubProperties(plotSubProperties);
                    if (BaseUIProvider.ShowDialog(form) == DialogResult.OK)
                    {
                        BoxPropertiesControl.UpdateLayoutBox(layoutBox, newLayoutBoxData);
                        SetGraphDataAndBuild(newGraphData);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the full properties dialog on cloned data without preselecting axes or plots.
        /// </summary>
        internal void edit(bool includeLayoutBoxProperties)
        {
            DataSet newGraphData = GetClonedGraphData();
            DataSet newLayoutBoxData = BoxPropertiesControl.GetLayoutBoxData(layoutBox);

            GraphManipulator newGraphManipulator = new GraphManipulator(newGraphData);
            using (new PlotNameUpdater(newGraphManipulator))
            {
                using (GraphPropertiesForm form =
                    new GraphPropertiesForm(newLayoutBoxData, newGraphManipulator,
                    elementContainer.getInternalRootReference()))
                {
                    if (!includeLayoutBoxProperties)
                    {
                        form.HideLayoutBoxProperties();
                    }
                    if (BaseUIProvider.ShowDialog(form) == DialogResult.OK)
                    {
                        BoxPropertiesControl.UpdateLayoutBox(layoutBox, newLayoutBoxData);
                        SetGraphDataAndBuild(newGraphData);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the plot through the graph info, then rebuilds.
        /// </summary>
        internal void RemovePlot(string plotId)
        {
            GraphInfo.RemovePlot(plotId);
            buildGraph();
        }

        /// <summary>
        /// Plot calculator modes decide for themselves whether they fit this graph; any other mode
        /// is refused.
        /// </summary>
        public bool CanActivateMode(IUIMode mode)
        {
            if (mode is PlotModes.PlotMode)
            {
                return true; // We can always activate zoom and datareaderinteractor
            }
            else if (mode is IReportPlotCalculatorMode)
            {
                return ((IReportPlotCalculatorMode)mode).CanActivateMode(this);
            }
            return false;
        }

        /// <summary>
        /// Zoom and data-reader modes each install their single interactor. A calculator mode
        /// activates itself. Anything else, including any other plot mode, leaves the plot with no
        /// interactors.
        /// </summary>
        public void ActivateMode(IUIMode mode)
        {
            if (mode is PlotModes.PlotMode)
            {
                if (mode == PlotModes.modeZoom)
                {
                    plotContainer.SetInteractors(new IPlotInteractor[] { zoomInteractor });
                    return;
                }
                else if (mode == PlotModes.modeDataReader)
                {
                    plotContainer.SetInteractors(new IPlotInteractor[] { dataReaderInteractor });
                    return;
                }
            }
            else if (mode is IReportPlotCalculatorMode)
            {
                ((IReportPlotCalculatorMode)mode).ActivateMode(this);
                return;
            }
            plotContainer.SetInteractors(new IPlotInteractor[0]);
        }

        /// <summary>
        /// Deactivating any plot mode removes all interactors; calculator modes clean up on their
        /// own.
        /// </summary>
        public void DeactivateMode(IUIMode mode)
        {
            if (mode is PlotModes.PlotMode)
            {
                plotContainer.SetInteractors(new IPlotInteractor[0]);
                return;
            }
            else if (mode is IReportPlotCalculatorMode)
            {
                ((IReportPlotCalculatorMode)mode).DeactivateMode();
            }
        }

        /// <summary>
        /// Rebuilds a WinForms mouse event from the native coordinate and passes the modifier keys
        /// to the helper separately; the helper's result tells whether the event was handled.
        /// </summary>
        public bool OnMouseWheel(ViewMouseEvent e)
        {
            System.Drawing.Point np = e.getNativeCoordinate();
            System.Windows.Forms.MouseEventArgs ev =
                new System.Windows.Forms.MouseEventArgs(
                    e.button, e.clicks, np.X, np.Y, e.delta);
            return helper.OnMouseWheel(ev, e.modifiers);
        }

        public bool OnMouseMove(ViewMouseEvent e)
		{
			Point np = e.getNativeCoordinate();
			MouseEventArgs ev =
				new System.Windows.Forms.MouseEventArgs(
				e.button, e.clicks, np.X, np.Y, e.delta);
			return helper.OnMouseMove(ev, e.modifiers);
		}

        public bool OnMouseDown(ViewMouseEvent e)
		{
			Point np=e.getNativeCoordinate();
			MouseEventArgs ev =
				new System.Windows.Forms.MouseEventArgs(
				e.button, e.clicks, np.X, np.Y, e.delta);
			return helper.OnMouseDown(ev, e.modifiers);
		}

        public bool OnMouseUp(ViewMouseEvent e)
		{
			Point np=e.getNativeCoordinate();
			MouseEventArgs ev =
				new System.Windows.Forms.MouseEventArgs(
				e.button, e.clicks, np.X, np.Y, e.delta);
			return helper.OnMouseUp(ev, e.modifiers);
		}

		/// <summary>
		/// Key events are never handled here; returning false leaves them to the caller.
		/// </summary>
		public bool OnKeyPress(KeyPressEventArgs keyPressEvent)
		{
			return false;
		}

		public bool OnKeyDown(KeyEventArgs keyEvent)
		{
			return false;
		}

		public bool OnKeyUp(KeyEventArgs keyEvent)
		{
			return false;
		}

		public bool OnKeyMessage(Message msg)
		{
			return false;
		}

		public void OnFocus(bool focus)
		{
		}

        /// <summary>
        /// Only a PlotPartsData payload is accepted; it is added through the graph info, and any
        /// other drop is reported as not handled.
        /// </summary>
        public bool OnDragDrop(DragEventArgs e)
        {
            PlotPartsData plotPartData = (PlotPartsData)e.Data.GetData(typeof(PlotPartsData));
            if (plotPartData != null)
            {
                addPlotParts(plotPartData);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The position arrives in logical coordinates and is converted to whole pixels before the
        /// helper picks a cursor.
        /// </summary>
        public System.Windows.Forms.Cursor chooseCursor(double x, double y)
        {
            int xPixel = xToPixel(x);
            int yPixel = yToPixel(y);

            return helper.getCursor(xPixel, yPixel);
        }

        /// <summary>
        /// Stops the refresh timer first so that no tick reaches the plot while the manipulator,
        /// name updater and helper are being disposed.
        /// </summary>
        public void Dispose()
        {
            if (updateTimer != null)
            {
                updateTimer.Enabled = false;
            }
            if (graphManipulator != null)
            {
                graphManipulator.Dispose();
            }
            if (plotNameUpdater != null)
            {
                plotNameUpdater.Dispose();
            }
            helper.Dispose();
        }

        /// <summary>
        /// Adapter that hands the helper to the base container class; the owning element is passed
        /// in but not kept.
        /// </summary>
        class _PlotContainer : PlotContainerHelper.ContainerAdapter
        {
            internal _PlotContainer(PlotContainerHelper helper, GraphViewElement plotViewElement)
                : base(helper)
            {
            }
        }

        /// <summary>
        /// Forwards the helper's screen requests to the element container, which must be set, so it
        /// is only created from getEditElement.
        /// </summary>
        class ScrIface : IScreenInterface
        {
            private GraphViewElement owner;

            internal ScrIface(GraphViewElement owner)
            {
                this.owner = owner;
            }

            public void Invalidate()
            {
                owner.elementContainer.Invalidate(false);
            }

            /// <summary>
            /// The float rectangle is truncated to ints; the offset is always zero, matching
            /// getBoxOffset.
            /// </summary>
            public void Invalidate(float left, float top, float width, float height)
            {
                Point pp = new Point(0, 0);
                owner.elementContainer.Invalidate(new Rectangle(
                    (int)left + pp.X, (int)top + pp.Y, (int)width, (int)height));
            }

            public void Update()
            {
                owner.elementContainer.Update();
            }

            public void scroll(int dx, int dy, GaltaVan.Util.Rect scrollRect, GaltaVan.Util.Rect clipRect)
            {
                Rectangle scrollRectangle = new Rectangle(
                    scrollRect.left, scrollRect.top,
                    scrollRect.Width, scrollRect.Height);
                    
                // A null clip rectangle means the clip equals the scrolled area.
                Rectangle clipRectangle = scrollRectangle;
                if (clipRect != null)
                {
                    clipRectangle = new Rectangle(
                        clipRect.left, clipRect.top,
                        clipRect.Width, clipRect.Height);
                }

                owner.elementContainer.scroll(
                    dx, dy, scrollRectangle, clipRectangle);
            }

            /// <summary>
            /// Graphics come back already set to pixel mode, so the helper draws in device pixels.
            /// </summary>
            public HybridGraphics CreateGraphics()
            {
                return owner.CreateTransformedGraphics();
            }

            public HybridGraphics CreateMetricsGraphics()
            {
                return owner.CreateTransformedMetricsGraphics();
            }

            public bool isInitialized()
            {
                return true;
            }
        }

        class Listener : IPlotListener, IModeListener
        {
            private GraphViewElement owner;

            internal Listener(GraphViewElement owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Marks the ranges for writing back by retrieveRanges and tells the container an axis
            /// changed, using the AxisChange token, when a container exists.
            /// </summary>
            public void axisRangeChanged(Axis axis, Range range)
            {
                owner.shouldRetrieveRange = true;
                if (owner.elementContainer != null)
                {
                    owner.elementContainer.NotifyChange(AxisChange);
                }
            }

            public void axisRangeSet(Axis axis, Range range)
            {
            }

            public void modeChanged(IUIMode fromMode, IUIMode toMode)
            {
            }
        }

        /// <summary>
        /// Returns the first plot part whose custom data is the very same object as data, compared
        /// by reference.
        /// </summary>
        private PlotPart getPlotPartWithData(DataSet data)
        {
            PlotPart[] plotParts = plot.getPlotParts();
            for (int i = 0; i < plotParts.Length; i++)
            {
                if (plotParts[i].getCustomData() == data)
                {
                    return plotParts[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Every title passed to the graph info is the literal "???", and one array of null axis
        /// descriptions is passed for both axis arguments.
        /// </summary>
        protected void addPlotParts(PlotPartsData ppd)
        {
            PlotPartInfo[] plotPartInfos = ppd.getPlotPartInfos();

            string[] plotTitles = new string[plotPartInfos.Length];
            string[] axisDescriptions = new string[plotPartInfos.Length];
            for (int i = 0; i < plotTitles.Length; i++)
            {
                plotTitles[i] = "???";
            }
            graphInfo.AddPlotParts(plotPartInfos, plotTitles, axisDescriptions, axisDescriptions);
        }

        /// <summary>
        /// The properties command opens the full dialog including layout box properties; any other
        /// command goes to the helper.
        /// </summary>
        public bool processCommand(UICommand cmd, CommandState cmdState)
        {
            if (cmd == ReportCommand.PROPERTIES)
            {
                edit(true); // Include LayoutBox properties
                return true;
            }

            if (helper.processCommand(cmd, cmdState))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Properties is always enabled. Otherwise the helper decides first, and when plot parts
        /// are selected the line, scatter, line-scatter and paste commands are enabled too.
        /// </summary>
        public bool updateCommand(UICommand cmd, CommandUpdater cu)
        {
            if (cmd == ReportCommand.PROPERTIES)
            {
                cu.Enabled = true;
                return true;
            }

            if (helper.updateCommand(cmd, cu))
            {
                return true;
            }

            if (cu.getCommand() == ReportCommand.PROPERTIES)
            {
                cu.Enabled = true;
                return true;
            }

            if (helper.getSelectedPlotParts().Length > 0)
            {
                if (cmd == PredefinedPlotCommand.LINE ||
                    cmd == PredefinedPlotCommand.SCATTER ||
                    cmd == PredefinedPlotCommand.LINE_SCATTER)
                {
                    cu.enable();
                    return true;
                }

                if (cmd == UICommand.PASTE)
                {
                    cu.enable();
                    return true;
                }
            }
            return false;
        }

        public CommandSet getContextMenu()
        {
            return null;
        }

        public UICommand getDefaultCommand()
        {
            return null;
        }

        /// <summary>
        /// Periodic refresh that only re-runs layout, without a full invalidation.
        /// </summary>
        private void updateTimer_timer(Object Sender, EventArgs e)
        {
            updatePlot(false);
        }

        /// <summary>
        /// Saves the on-screen axis ranges into the data before the graph info replaces or changes
        /// it, so ranges the user changed are not lost.
        /// </summary>
        private void graphInfo_BeforeGraphDataUpdate(object source, EventArgs e)
        {
            retrieveRanges();
        }

        /// <summary>
        /// Rebuilds everything from the updated data, then raises GraphRebuilt, without the
        /// dependency check that buildGraph runs.
        /// </summary>
        private void graphInfo_AfterGraphDataUpdate(object source, EventArgs e)
        {
            updateAll(true);
            OnGraphRebuilt(EventArgs.Empty);
        }
    }
}
