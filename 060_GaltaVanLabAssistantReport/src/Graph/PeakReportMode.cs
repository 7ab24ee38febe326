/*
 * Runs a report-editor mode that measures one peak of an XY curve. The user chooses the curve,
 * drags a range with a peak interactor, and the resulting analysis becomes an area plot, a
 * baseline, on-set and off-set tangent lines, and optionally an RTF label. onEnterMode builds the
 * tool form and uses the current selection if it yields a curve; otherwise a PickListener waits
 * for one, and StartInteracting then installs the interactor. Listener callbacks refresh the
 * form's preview and call NewPeak when a drag finishes. graphViewElement, plotContainer,
 * elementContainer and positiveXYCurve are set together and cleared together by onLeaveMode.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using GaltaVan;
using GaltaVan.DataSets;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Analysis;

namespace GaltaVan.LabAssistant.Report.Graph {

	internal class PeakReportMode : IReportPlotCalculatorMode {
		/// <summary>
		/// Passed to the RTF builder in StartInteracting as its peak limit.
		/// </summary>
		private const int MaxNumPeaks = 5;

		/// <summary>
		/// Tab position handed to BuildPeakReportRTF for every label and preview text.
		/// </summary>
		private const int RTFTabCoord = 1700;

		/// <summary>
		/// Codes stored in extractError by extractCurves; the return value, not this field, decides
		/// whether interaction starts.
		/// </summary>
		private const int ERROR_NONE = 0;
		private const int ERROR_TOO_MANY_CURVES = 1;
		private const int ERROR_NO_BASELINES = 2;
		private const int ERROR_NOT_XYCURVE = 3;
		private const int ERROR_NOT_SAME_AXIS = 4;
		
		private ReportEditor reportEditor;

		private GraphViewElement graphViewElement;
		private IPlotContainer plotContainer;
		private ElementContainer elementContainer;

		/// <summary>
		/// The single curve under analysis, null until one is accepted; UpdateInteractorCurves
		/// swaps it for the live part after every graph rebuild.
		/// </summary>
		private XYCurve positiveXYCurve;

		private GaltaVan.Util.StdMath.IntegralIntervalCounter intervalCounter = new GaltaVan.Util.StdMath.IntegralIntervalCounter (true);
		private ArrayList integrals = new ArrayList ();
		private int extractError;

		// Tool form on screen

		private PeakForm form;
		/// <summary>
		/// Created in StartInteracting; ActivateMode reinstalls it only when it exists.
		/// </summary>
		private PeakInteractor peakInteractor;
		/// <summary>
		/// Set by form_closed so that onLeaveMode does not close a form that is already closed;
		/// onLeaveMode resets it.
		/// </summary>
		private bool formClosed;

		// Note wantedUnit may be null
		private Unit wantedUnit;

		/// <summary>
		/// Ids of plots made by NewPeak while the label is not added to the report; RemovePlotParts
		/// deletes them when a new drag starts, the form closes or the mode is left.
		/// </summary>
		private ArrayList idAddedIntegralPlots = new ArrayList ();

		/// <summary>
		/// Created in StartInteracting; createIntegralText needs it, and it exists before any
		/// Listener callback can fire.
		/// </summary>
		private PeakRTFBuilder rtfBuilder;

		internal PeakReportMode (ReportEditor reportEditor) {
			this.reportEditor = reportEditor;
		}

		/// <summary>
		/// Shows the choose-curve prompt while no curve is held and hides the label otherwise.
		/// </summary>
		private void updateMsgLabel () {
			string msg = null;
			if (positiveXYCurve == null) {
				msg = LabAssistantResources.GetDefaultString ("pi_chooseCurve");
			}
			if (msg != null) {
				form.msgLabel.Text = msg;
			}
			form.msgLabel.Visible = (msg != null);
		}

		/// <summary>
		/// Keeps the first XYCurve that has a data array and returns true whenever a curve is held.
		/// A second usable part, or a curve already held on entry, returns true at once with
		/// ERROR_TOO_MANY_CURVES. Non-curve parts set ERROR_NOT_XYCURVE and the loop goes on.
		/// Example: [XYCurve with data, XYCurve] takes the first, then returns true with code 1 at
		/// i = 1. A null or empty array with no curve held gives false.
		/// </summary>
		private bool extractCurves (PlotPart[] plotParts) {
			this.extractError = ERROR_NONE;
			if (plotParts == null)
				return false;
			for (int i = 0; i < plotParts.Length; i++) {
				if (positiveXYCurve != null) {
					// We've already got an XYCurve
					extractError = ERROR_TOO_MANY_CURVES;
					return true;
				}
				PlotPart part = plotParts[i];
				if ((part is XYCurve) && ((XYCurve)part).getPlotDataArray () != null) {
					XYCurve curve = (XYCurve) part;
					positiveXYCurve = curve;
				} else {
					extractError = ERROR_NOT_XYCURVE;
				}
			}
			if (positiveXYCurve != null)
				return true;
			else
				return false;
		}

		/// <summary>
		/// x is the middle of the range; y is halfway between the lowest and highest of the two
		/// baseline end values and all peak heights. Example: range 10..20, baseline 1 and 3, one
		/// peak at y 9 gives (15, 5).
		/// </summary>
		private GaltaVan.Util.Point2d CalculateMidCoord (PeakAnalysis peakAnalysis) {
			Range range = peakAnalysis.Range;

			double min = double.PositiveInfinity;
			double max = double.NegativeInfinity;

			// Baseline
			{
				double yMin = peakAnalysis.Baseline.Evaluate (range.Min);
				min = Math.Min (min, yMin);
				max = Math.Max (max, yMin);
				double yMax = peakAnalysis.Baseline.Evaluate (range.Max);
				min = Math.Min (min, yMax);
				max = Math.Max (max, yMax);
			}
			// Peaks
			for (int i = 0; i < peakAnalysis.NumPeaks; i++) {
				SinglePeak peak = peakAnalysis.GetPeak (i);
				min = Math.Min (min, peak.PeakCoord.y);
				max = Math.Max (max, peak.PeakCoord.y);
			}
			return new GaltaVan.Util.Point2d ((range.Min + range.Max) / 2, (min + max) / 2);
		}

		private GaltaVan.Util.Point2d PickTextPlotCoord (PeakAnalysis peakAnalysis) {
			return CalculateMidCoord (peakAnalysis);
		}

		private void addRTFElement (string text) {
			elementContainer.getReportManipulator ().addRTFElement (text);
		}

		/// <summary>
		/// Adds an RTF label as a layout box centred on a plot coordinate, 50 by 10 mm, clipped to
		/// the plot area and bound to the curve's own axes. It depends on the graph and on each key
		/// area plot. After the box is added, trimmed and the graph rebuilt, each area plot's
		/// interactor is also made to depend on the label. Returns the unique "rtf" name.
		/// </summary>
		private HandledName AddRTFElement (string text, GaltaVan.Util.Point2d plotOrigin, string[] keyAreaPlots) {
			PlotSpaceLayoutBox loBox = new PlotSpaceLayoutBox ();
			loBox.middle = plotOrigin;
			loBox.hasPlotSpaceExtent = false;
			loBox.logicalExtent = new PointD (UnitUtil.fromMM (50.0), UnitUtil.fromMM (10.0));
			loBox.clipToPlotArea = true;
			loBox.plotName = graphViewElement.GraphName;
			loBox.AddExplicitDependency (graphViewElement.GraphName);
			for (int i = 0; i < keyAreaPlots.Length; i++)
				loBox.AddExplicitDependency (graphViewElement.GraphName, "plots." + keyAreaPlots[i]);

			ReportPlotData rpData = (ReportPlotData) positiveXYCurve.getCustomData ();
			DataSet plotData = rpData.getPlotData ();
			string xAxis = plotData.getString ("xAxis");
			string yAxis = plotData.getString ("yAxis");
			loBox.idXAxis = xAxis;
			loBox.idYAxis = yAxis;

			loBox.HandledKey = elementContainer.getLowLevelReportManager ().getNamingContext ().createUniqueName ("rtf");
			RTFLabelLayoutObjectInfo info = new RTFLabelLayoutObjectInfo ();
			info.defaultFont = new FontDescr (new Font ("Times New Roman", 12));
			info.rtfLabel = text;
			info.xTrim = true;
			loBox.SetInfo (info);
			
			BoxAppearance app = new BoxAppearance ();
			loBox.appearance = app;
			app.hasEdge = false;
			app.isOpaque = false;

			// The numeric id returned here is what TrimElement expects.
			int id = elementContainer.getLowLevelReportManager ().addLayoutObject (loBox);
			ReportEditor rEditor = elementContainer.getReportEditor ();
			rEditor.TrimElement (id);
			
			// We can't simply enable line and range adjust interactors, becaue we
			// recently did a buildGraph. We must force them to do an update.
			graphViewElement.buildGraph ();
			// This results in a call to GraphPlotLayoutInteractor.NotifyReportEdited
			
			for (int i = 0; i < keyAreaPlots.Length; i++) {
				// Interactor keys have the form graphName.plots.plotId, the same form AddLine
				// uses.
				string keyAreaPlot = graphViewElement.GraphName.Name + ".plots." + keyAreaPlots[i];
				GraphPlotLayoutInteractor lineA = elementContainer.getReportEditor ().FindInteractor (keyAreaPlot) as GraphPlotLayoutInteractor;
				if (lineA != null)
					lineA.AddExplicitDependency (loBox.HandledKey, null);
			}
			
			return loBox.HandledKey;
		}

		private HandledName AddRTFElement (string text, GaltaVan.Util.Point2d plotOrigin, string keyAreaPlot) {
			// A null plot id becomes an empty array, so the label depends only on the graph.
			string[] keys = keyAreaPlot != null ? new string[] {keyAreaPlot} : new string[0];
			return AddRTFElement (text, plotOrigin, keys);
		}

		/// <summary>
		/// Builds the label text and places it at the analysis midpoint, tied to the area plot
		/// given.
		/// </summary>
		private HandledName AddPeakRTF (PeakAnalysis peakAnalysis, string areaPlotId) {
			PeakData data = new PeakData (peakAnalysis, areaPlotId);
			string s = createIntegralText (data);
			GaltaVan.Util.Point2d origin = PickTextPlotCoord (peakAnalysis);
			HandledName plotId = AddRTFElement (s, origin, areaPlotId);

			return plotId;
		}

		// method from PlotDataBuilder
		private IDoubleVector AddDoubleColumn (TableValue lineTable, string key, ScalarAxis axis) {
			string axisType = axis.getTypeStr ();
			string axisUnit = axis.getUnitStr ();
			// Each column takes its type and unit strings from the curve's axis, so the line is
			// measured like the curve.
			IDoubleVector vector = lineTable.addDoubleColumn (key, null, axisType, axisUnit);
			return vector;
		}

		// method from PlotDataBuilder
		private TableValue CreateLineTable (GaltaVan.Util.Point2d start, GaltaVan.Util.Point2d end) {
			// Two-row table holding just the segment's endpoints; the columns are filled while the
			// table lock is held.
			TableValue result = new TableValue ();
			using (AcquiredLock tableLock = result.lockNonRecursive (3)) {
				ScalarAxis xAxis = positiveXYCurve.getXAxis ();
				ScalarAxis yAxis = positiveXYCurve.getYAxis ();

				IDoubleVector xvec = AddDoubleColumn (result, "x", xAxis);
				IDoubleVector yvec = AddDoubleColumn (result, "y", yAxis);

				xvec.Add (start.x);
				yvec.Add (start.y);
				xvec.Add (end.x);
				yvec.Add (end.y);
			}
			return result;
		}

		// method from PlotDataBuilder
		private string AddLine (string name, GaltaVan.Util.Point2d start, GaltaVan.Util.Point2d end, string xAxisId, string yAxisId, string idArea) {
			DataSet plotData = null;
			LineScatterPlotType lineScatterType = ReportPlotType.LINE_SCATTER;
			plotData = lineScatterType.CreatePlotData (plotData, xAxisId, yAxisId);

			plotData.setString ("name", name);
			plotData.setBoolean ("nameAssembly.showInLegend", false);
			plotData.setBoolean ("appearance.showLine", true);
			plotData.setBoolean ("symbol.show", false);
			
			TableValue table = CreateLineTable (start, end);
			ExternalValue tableValue = new ExternalValue (table);
			plotData.replaceValue (tableValue, "source");
			plotData.setString ("xColumn", "x");
			plotData.setString ("yColumn", "y");

			GraphManipulator graphManipulator = graphViewElement.getGraphManipulator ();
			string id = graphManipulator.addPlotData (plotData);
			graphManipulator.SetSpecifiedName (id, name);
			graphManipulator.SelectSpecifiedName (id);

			// Rebuilt before the interactor lookup below, which searches by the new plot id.
			graphViewElement.buildGraph ();

			// Add dependency.
			string lineAKey = graphViewElement.GraphName.Name + ".plots." + id;
			GraphPlotLayoutInteractor lineA = elementContainer.getReportEditor ().FindInteractor (lineAKey) as GraphPlotLayoutInteractor;
			if (lineA != null)
				lineA.AddExplicitDependency (graphViewElement.GraphName, "plots." + idArea);

			return id;
		}

		// method from PlotDataBuilder
		private string AddLine (string name, Line line, double xLeft, double xRight, string xAxisId, string yAxisId, string idArea) {
			// Both endpoints lie on the line. Example: y = 2x + 1 from 0 to 3 gives (0, 1) and (3,
			// 7).
			GaltaVan.Util.Point2d start = new GaltaVan.Util.Point2d (xLeft, line.Evaluate (xLeft));
			GaltaVan.Util.Point2d end = new GaltaVan.Util.Point2d  (xRight, line.Evaluate (xRight));
			return AddLine (name, start, end, xAxisId, yAxisId, idArea);
		}

		/// <summary>
		/// Adds the drawing for one finished analysis. The area plot spans the range over a clone
		/// of the curve's data, with its lower edge at the baseline's end values and colours and
		/// alpha taken from the form. It then adds baseline, on-set and off-set lines, each tied to
		/// the area plot. With Add to report checked, a label is added and the mode is left.
		/// Otherwise the ids are recorded so the next drag or closing removes them.
		/// </summary>
		private string NewPeak (PeakAnalysis peakAnalysis) {
			Range range = peakAnalysis.Range;

			ReportPlotData rpData = (ReportPlotData) positiveXYCurve.getCustomData ();
			DataSet plotData = rpData.getPlotData ();
			
			string xAxis = plotData.getString ("xAxis");
			string yAxis = plotData.getString ("yAxis");
			
			DataSet areaData = null;
			AreaCurveType curveType = AreaCurveType.Line;
			AreaPlotType areaPlotType = ReportPlotType.Area;
			areaData = areaPlotType.CreatePlotData (areaData, xAxis, yAxis, AreaCurveType.Table, curveType);

			areaData.setString ("name", "Integral");
			areaData.setFloat ("rangeStart", (double) range.Min);
			areaData.setFloat ("rangeEnd", (double) range.Max);
			areaData.setBoolean ("nameAssembly.showInLegend", false);

			// Here we must clone the source
			ExternalValue source = (ExternalValue) plotData.getValue ("source").Clone ();
			areaData.replaceValue (source, "curve.source");
			
			areaData.setString ("curve.xColumn", plotData.getString ("xColumn"));
			areaData.setString ("curve.yColumn", plotData.getString ("yColumn"));
			
			// Copies the curve's baseline subtraction setting so the filled area follows the curve
			// as it is drawn.
			areaData.setBoolean ("curve.baseline.subtract", plotData.getRawBoolean ("baseline.subtract"));

			areaData.setInteger ("appearance.color", form.positiveColor.Color.ToArgb ());
			areaData.setInteger ("appearance.negativeColor", form.negativeColor.Color.ToArgb ());
			areaData.setInteger ("appearance.alpha", form.alpha);

			Line baseLine = peakAnalysis.Baseline;
			areaData.setFloat ("negativeCurve.yLeft",  (double) baseLine.Evaluate (range.Min));
			areaData.setFloat ("negativeCurve.yRight", (double) baseLine.Evaluate (range.Max));

			StringVectorValue explicitDependencies = new StringVectorValue ();
			// Makes the area plot depend on the source curve's plot.
			explicitDependencies.Add ("@parent.plots." + rpData.PlotId);
			areaData.replaceValue (explicitDependencies, "explicitDependencies");

			GraphManipulator graphManipulator = graphViewElement.getGraphManipulator ();
			string id = graphManipulator.addPlotData (areaData);
			graphManipulator.SetSpecifiedName (id, "Peak Integral");

			// Baseline
			string idLine = AddLine ("Peak Baseline", peakAnalysis.Baseline, range.Min, range.Max, xAxis, yAxis, id);
			
			// On-set
			double extrapolationHeight = PeakInteractor.GetExtrapolationHeight (peakAnalysis);

			SlopeAnalysis onSetAnalysis = peakAnalysis.OnSet;
			string idLineA = null;
			if (onSetAnalysis != null) {
				Line onSetLine = onSetAnalysis.Inflection;
				double xA0 = Math.Min (onSetLine.X0, onSetAnalysis.XBaselineIntersection);
				double xA1 = Math.Max (onSetLine.X0, onSetAnalysis.XBaselineIntersection);

				// The tangent is drawn past its left end by extrapolationHeight / |slope| in x.
				// Example: height 2 and slope -0.5 start it 4 x-units left of the smaller of X0
				// and the baseline intersection.
				double xAStart = xA0 - extrapolationHeight / Math.Abs (onSetLine.DYDX);
				idLineA = AddLine ("Peak On-set", onSetLine, xAStart, xA1, xAxis, yAxis, id);
			}

			// Off-set
			SlopeAnalysis offSetAnalysis = peakAnalysis.OffSet;
			string idLineB = null;
			if (offSetAnalysis != null) {
				Line offSetLine = offSetAnalysis.Inflection;
				double xB0 = Math.Min (offSetLine.X0, offSetAnalysis.XBaselineIntersection);
				double xB1 = Math.Max (offSetLine.X0, offSetAnalysis.XBaselineIntersection);

				// Mirror of the on-set case: extended to the right of the larger x by the same
				// formula.
				double xBEnd = xB1 + extrapolationHeight / Math.Abs (offSetLine.DYDX);
				
				idLineB = AddLine ("Peak Off-set", offSetLine, xB0, xBEnd, xAxis, yAxis, id);
			}
			
			// We can't simply enable line and range adjust interactors, becaue we
			// recently did a buildGraph. We must force them to do an update.
			graphViewElement.buildGraph ();
			// This results in a call to GraphPlotLayoutInteractor.NotifyReportEdited

			if (form.addToReport.Checked) {
				// In this branch the ids are not recorded, so the RemovePlotParts call in
				// onLeaveMode leaves these plots in the graph.
				AddPeakRTF (peakAnalysis, id);
				elementContainer.getModeTracker ().leaveMode(true);
			} else {
				idAddedIntegralPlots.Add (id);
				if (idLine != null)
					idAddedIntegralPlots.Add (idLine);
				if (idLineA != null)
					idAddedIntegralPlots.Add (idLineA);
				if (idLineB != null)
					idAddedIntegralPlots.Add (idLineB);
			}

			return id;
		}

		/// <summary>
		/// The two checkbox states are read from the "GraphIntegrator" user settings; form_closed
		/// writes them back.
		/// </summary>
		private void InitToolForm () {
			// Report mode inits
			form = new PeakForm (this);
			form.addToReport.Checked = GetUserSettings().Get ("AddToReport", true);
			form.ShowSettings = GetUserSettings().Get ("ShowSettings", false);
			form.wantedUnit.Leave += new EventHandler(wantedUnit_leave);
			form.Closing += new CancelEventHandler(form_closing);
			form.Closed += new EventHandler (form_closed);
		}

		public bool canChangeMode () {
			return true;
		}

		/// <summary>
		/// RemovePlotParts runs before graphViewElement is cleared, because it removes plots
		/// through that element. The form is closed here only if the user has not already closed
		/// it.
		/// </summary>
		public void onLeaveMode (IUIMode newMode) {
			if (plotContainer != null) {
				plotContainer.SetInteractors (null);
			}
			RemovePlotParts ();

			if (!formClosed) {
				form.Close ();
			}
			form = null;
			formClosed = false;
			if (graphViewElement != null) {
				// Unsubscribing with a new delegate works because delegates compare equal by
				// target and method.
				graphViewElement.GraphRebuilt -= new EventHandler (graphViewElement_GraphRebuilt);
			}
			graphViewElement = null;
			plotContainer = null;
			elementContainer = null;
			positiveXYCurve = null;
		}

		/// <summary>
		/// Only a single selection is used. A graph plot interactor supplies both the graph and a
		/// plot part. A layout box supplies only the graph, so the user must still pick a curve.
		/// </summary>
		public void onEnterMode (IUIMode previousMode) {
			InitToolForm ();

			// Get graphViewElement etc.
			LayoutObjectInteractor[] li = reportEditor.GetSelectedInteractors();
			
			GaltaVan.UI.Plots.PlotPart[] plotParts = null;
			if (li.Length == 1) {
				GraphPlotLayoutInteractor gpi = li[0] as GraphPlotLayoutInteractor;
				if (gpi != null) {
					this.graphViewElement = gpi.getGraphViewElement ();
					plotParts = new GaltaVan.UI.Plots.PlotPart[] {gpi.PlotPart};
				} else {
					LayoutBoxInteractor lbi = li[0] as LayoutBoxInteractor;
					if (lbi != null)
						this.graphViewElement = lbi.ReportEditElement as GraphViewElement;
				}
			}
		
			if (graphViewElement != null) {
				this.plotContainer = graphViewElement.PlotContainer;
				this.elementContainer = graphViewElement.getElementContainer ();
				graphViewElement.GraphRebuilt += new EventHandler (graphViewElement_GraphRebuilt);
			}

			// Extract XY curves
			if (plotParts != null && extractCurves (plotParts)) {
				StartInteracting ();
				reportEditor.ShowToolForm (form);
			} else {
				updateMsgLabel ();
				reportEditor.ShowToolForm (form);
				reportEditor.PickObject (new PickListener (this));
			}
		}

		/// <summary>
		/// Allowed while no graph is bound, or for the graph already bound.
		/// </summary>
		public bool CanActivateMode (GraphViewElement graphViewElement) {
			return (this.graphViewElement == null || graphViewElement == this.graphViewElement);
		}

		public void ActivateMode (GraphViewElement graphViewElement) {
			if (peakInteractor != null)
				plotContainer.SetInteractors (new IPlotInteractor[] {peakInteractor});
		}

		/// <summary>
		/// An empty array removes the peak interactor until ActivateMode installs it again.
		/// </summary>
		public void DeactivateMode () {
			plotContainer.SetInteractors (new IPlotInteractor[0]);
		}

		// Event handlers
		private void RemovePlotParts () {
			for (int i = 0; i < idAddedIntegralPlots.Count; i++) {
				string id = (string) idAddedIntegralPlots[i];
				graphViewElement.RemovePlot (id);
			}
			// It is actually not necessary to clear this list explicitly here,
			// because it is disposed when the object is.
			idAddedIntegralPlots.Clear ();
		}

		private void wantedUnit_leave (System.Object source, System.EventArgs e) {
			UpdateUnit ();
		}

		// Note wantedUnit member may be null
		private void UpdateUnit () {
			string wantUnit = form.wantedUnit.Text;
			if (wantUnit != null && wantUnit.Length > 0)
				wantedUnit = Unit.Create (wantUnit);
			else
				wantedUnit = null;

			if (wantedUnit != null) {
				form.actualUnit.RTF = wantedUnit.GetRtfSymbolString (true);
			} else {
				form.actualUnit.RTF = "";
			}
			if (rtfBuilder != null)
				rtfBuilder.IntegralUnit = wantedUnit;
		}

		/// <summary>
		/// The text depends only on the analysis and the tab position.
		/// </summary>
		private string createIntegralText (PeakData data) {
			PeakAnalysis peakAnalysis = data.peakAnalysis;
			string s = rtfBuilder.BuildPeakReportRTF (peakAnalysis, RTFTabCoord);
			return s;
		}

		private GaltaVan.LabAssistant.Core.UserSettings GetUserSettings () {
			return LabAssistantSettings.GetUserSettings ("GraphIntegrator");
		}

		private class PeakData {
			public PeakAnalysis peakAnalysis;
			public string areaPlotId;
			public PeakData (PeakAnalysis peakAnalysis, string areaPlotId) {
				this.peakAnalysis = peakAnalysis;
				this.areaPlotId = areaPlotId;
			}
		}

		/// <summary>
		/// canChangeMode returns true, so closing is never cancelled.
		/// </summary>
		private void form_closing (System.Object source, System.ComponentModel.CancelEventArgs e) {
			if (!formClosed) {
				e.Cancel = !canChangeMode ();
			}
		}

		/// <summary>
		/// Removes unkept plots, saves the checkbox states, marks the form closed and leaves the
		/// mode.
		/// </summary>
		private void form_closed (System.Object source, System.EventArgs e) {
			RemovePlotParts ();

			GetUserSettings().Set ("AddToReport", form.addToReport.Checked);
			GetUserSettings().Set ("ShowSettings", form.ShowSettings);

			formClosed = true;
			reportEditor.ModeTracker.leaveMode (true);
		}

		// PickInteractor helpers
		private void UpdateInteractorCurves () {
			positiveXYCurve = (XYCurve) graphViewElement.GetLivePlotPart (positiveXYCurve);
			
			peakInteractor.SetPlotDataArray (positiveXYCurve.getPlotDataArray ());
		}

		/// <summary>
		/// The builder is created before UpdateUnit so the unit typed in the form reaches it.
		/// Existing interactors are cleared before the peak interactor is built, and its data is
		/// refreshed before it is installed.
		/// </summary>
		private void StartInteracting () {
			ScalarAxis xAxis = positiveXYCurve.getXAxis ();
			ScalarAxis yAxis = positiveXYCurve.getYAxis ();
			
			rtfBuilder = new PeakRTFBuilder (positiveXYCurve);
			rtfBuilder.MaxNumPeaks = MaxNumPeaks;
			if (wantedUnit != null)
				rtfBuilder.IntegralUnit = wantedUnit;
			UpdateUnit ();
			
			form.msgLabel.Visible = false;
			form.integralGroup.Visible = true;
			plotContainer.SetInteractors (null);
			peakInteractor = new PeakInteractor (plotContainer, positiveXYCurve.XAxisScaler, positiveXYCurve.YAxisScaler, positiveXYCurve.getPlotDataArray (), new Listener (this));
			UpdateInteractorCurves ();
			plotContainer.SetInteractors (new IPlotInteractor[] {peakInteractor});
		}

		/// <summary>
		/// Keeps the interactor on the current curve data whenever the graph is rebuilt.
		/// </summary>
		private void graphViewElement_GraphRebuilt (object sender, EventArgs e) {
			UpdateInteractorCurves ();
		}

		// Interactor PeakAnalysisListener
		private class Listener : IPeakAnalysisListener {
			private PeakReportMode owner;
			internal Listener (PeakReportMode owner) {
				this.owner = owner;
			}

			/// <summary>
			/// A new drag first discards the previous unkept peak plots, then sets the interactor's
			/// fill colours from the form with its alpha.
			/// </summary>
			public void AnalysisStarted (double origin) {
				owner.RemovePlotParts ();
				owner.peakInteractor.PositiveColor = GraphDataSetUtil.CreateAlphaColor (owner.form.positiveColor.Color, owner.form.alpha);
				owner.peakInteractor.NegativeColor = GraphDataSetUtil.CreateAlphaColor (owner.form.negativeColor.Color, owner.form.alpha);
				owner.peakInteractor.VLineColor = Color.Brown;
				owner.form.peakLabel.RTF = "";
			}

			/// <summary>
			/// Live preview: shows the measurement text for the range being dragged, or clears it
			/// when no analysis exists.
			/// </summary>
			public void RangeChanged (Range range) {
				// Show current integral
				PeakAnalysis pa = owner.peakInteractor.GetLastAnalysis ();
				if (pa != null) {
					string s = owner.createIntegralText (new PeakData (pa, null));
					owner.form.peakLabel.RTF = s;
				} else {
					owner.form.peakLabel.RTF = "";
				}
			}

			public void AnalysisInvalid () {
				owner.form.peakLabel.RTF = "";
			}

			/// <summary>
			/// A finished drag with a valid analysis is turned into plots by NewPeak.
			/// </summary>
			public void AnalysisDone (Range range) {
				// New peak found
				PeakAnalysis pa = owner.peakInteractor.GetLastAnalysis ();
				if (pa != null) {
					owner.NewPeak (pa);
				} else {
					owner.form.peakLabel.RTF = "";
				}
			}

			public void AnalysisCancelled () {
				owner.form.peakLabel.RTF = "";
			}
		}

		// PickInteractor

		private class PickListener : IPickListener {
			private PeakReportMode owner;
			internal PickListener (PeakReportMode owner) {
				this.owner = owner;
			}

			/// <summary>
			/// Finds the graph behind a legend entry or a graph plot; any other interactor gives
			/// null.
			/// </summary>
			private GraphViewElement GetGraphViewElement (LayoutObjectInteractor layoutObjectInteractor) {
				if (layoutObjectInteractor is LegendPlotLayoutInteractor) {
					LegendPlotLayoutInteractor legendInteractor = (LegendPlotLayoutInteractor) layoutObjectInteractor;
					LegendViewElement legendElement = legendInteractor.LegendViewElement;
					return legendElement.GraphViewElement;
				} else if (layoutObjectInteractor is GraphPlotLayoutInteractor) {
					GraphPlotLayoutInteractor graphInteractor = (GraphPlotLayoutInteractor) layoutObjectInteractor;
					return graphInteractor.getGraphViewElement ();
				} else 
					return null;
			}

			/// <summary>
			/// Once a graph is bound, parts from any other graph are rejected. A legend entry is
			/// resolved through its plot id.
			/// </summary>
			private PlotPart GetPlotPart (LayoutObjectInteractor layoutObjectInteractor) {
				GraphViewElement graphViewElem = GetGraphViewElement (layoutObjectInteractor);
				if (owner.graphViewElement != null && graphViewElem != owner.graphViewElement)
					return null;
				
				if (layoutObjectInteractor is LegendPlotLayoutInteractor) {
					LegendPlotLayoutInteractor legendInteractor = (LegendPlotLayoutInteractor) layoutObjectInteractor;
					string id = legendInteractor.PlotId;
					PlotPart plotPart = graphViewElem.GetPlotPart (id);
					return plotPart;
				} else if (layoutObjectInteractor is GraphPlotLayoutInteractor) {
					GraphPlotLayoutInteractor graphInteractor = (GraphPlotLayoutInteractor) layoutObjectInteractor;
					return graphInteractor.PlotPart;
				} else 
					return null;
			}

			/// <summary>
			/// Accepts only an XYCurve with a data array; when a curve is already held, both axes
			/// must be the same objects as that curve's.
			/// </summary>
			public bool CanPick (LayoutObjectInteractor layoutObjectInteractor) {
				XYCurve curve = GetPlotPart (layoutObjectInteractor) as XYCurve;
				if (curve != null && curve.getPlotDataArray () != null) {
					if (owner.positiveXYCurve != null) {
						if (curve.getXAxis () != owner.positiveXYCurve.getXAxis () || 
								curve.getYAxis () != owner.positiveXYCurve.getYAxis ())
							return false;
					}
					return true;
				} else {
					return false;
				}
			}

			/// <summary>
			/// Binds the mode to the picked graph. The rebuild handler is added only when no graph
			/// was bound before, because GetPlotPart has already ensured the graph is unchanged
			/// otherwise. If no curve can be extracted, the prompt is shown and picking starts
			/// again.
			/// </summary>
			public void Picked (LayoutObjectInteractor layoutObjectInteractor) {
				PlotPart plotPart = GetPlotPart (layoutObjectInteractor);
				if (plotPart != null) {
					GraphViewElement previousElement = owner.graphViewElement;
					owner.graphViewElement = GetGraphViewElement (layoutObjectInteractor);
					owner.plotContainer = owner.graphViewElement.PlotContainer;
					owner.elementContainer = owner.graphViewElement.getElementContainer ();
					if (previousElement == null)
						owner.graphViewElement.GraphRebuilt += new EventHandler (owner.graphViewElement_GraphRebuilt);

					if (owner.extractCurves (new PlotPart[] {plotPart})) {
						owner.StartInteracting ();
					} else {
						owner.updateMsgLabel ();
						owner.reportEditor.PickObject (this);
					}
				}
			}

			/// <summary>
			/// Cancelling the pick changes nothing; the mode stays as it was.
			/// </summary>
			public void Cancelled () {
			}
		}

	}

}
