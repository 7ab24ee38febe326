/*
 * Runs an interactive curve fit on a report graph as a UI mode. Entering the mode opens a tool
 * form and takes the curve from the current selection, or asks the user to pick one. Once a single
 * data curve is known, a fit interactor is attached to the graph's plot container and its events
 * fill the form's results. When a fit finishes, the fitted function can be added to the graph as a
 * new plot, and the parameter values can be added as an RTF label anchored in plot space.
 * Subclasses supply the interactor, function text, parameters, settings and category; leaving the
 * mode resets all session state.
 */
#region Using Directives

using GaltaVan.Diagnostics;
using System.Text;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.LabAssistant.Report;
using System;
using System.Drawing;
using System.Windows.Forms;
#endregion

namespace GaltaVan.LabAssistant.Report.Graph
{
    public abstract class InteractiveGraphFitterMode : IReportPlotCalculatorMode
    {
        /// <summary>
        /// RTF prefix that sets tab stops, the first one right-aligned, so name, value and error
        /// columns line up; it is written only before the first parameter line.
        /// </summary>
        private const string ParameterLineStart = @"\tqr\tx1250\tx1270 ";

        private readonly ReportEditor reportEditor;

        /// <summary>
        /// Dimensionless fallback returned by the unit properties when neither the curve nor its
        /// axis gives a parseable unit.
        /// </summary>
        private static readonly Unit NoUnit = Unit.Create("1");

        /// <summary>
        /// Session state below is set on entering the mode or on picking a curve, and cleared in
        /// onLeaveMode; graphViewElement also limits which graph the mode may activate on.
        /// </summary>
        private GraphViewElement graphViewElement;
        private IPlotContainer plotContainer;
        private ElementContainer elementContainer;
        private InteractiveFitInteractor fitInteractor;
        private InteractiveFitParameter[] fitParameters;
        /// <summary>
        /// Set by the form's Closed handler so that onLeaveMode does not close the form a second
        /// time.
        /// </summary>
        private bool formClosed = false;
        private XYCurve fitXyCurve;
        private InteractiveFitForm form;

        internal InteractiveGraphFitterMode(ReportEditor reportEditor)
        {
            this.reportEditor = reportEditor;
        }

        /// <summary>
        /// While no curve is chosen, shows the choose-a-curve prompt and hides the results and
        /// more/less controls; once a curve exists, the prompt is hidden and those controls are
        /// shown.
        /// </summary>
        private void UpdateMsgLabel()
        {
            string str = null;
            if(fitXyCurve == null)
                str = LabAssistantResources.GetDefaultString("pf_chooseCurve");

            if(str != null)
                form.msgLabel.Text = str;
            form.msgLabel.Visible = (str != null);
            
            form.resultsGroup.Visible = str == null;
            form.bnMoreLess.Visible = (str == null);
        }

        /// <summary>
        /// Builds the form with the subclass's settings control and current function data, and
        /// restores both add-to checkboxes from user settings, defaulting to true; this must run
        /// before any code touches form.
        /// </summary>
        private void InitToolForm()
        {
            Control settingsControl = CreateSettingsControl();
            form = new InteractiveFitForm(this, settingsControl);
            form.SetFunctionString(GetFunctionString());
            form.SetFunctionUnit(GetFunctionUnit());
            form.SetFitParameters(GetFitParameters());
            form.SetMoreParameters(GetMoreParameters());
            form.SetLessParameters(GetLessParameters());
            form.SetIncludedParameters(GetIncludedParameters());
            form.fitColorPicker.ColorChanged += fitCurve_ColorChanged;
            form.cbAddToReport.Checked = GetUserSettings().Get("AddToReport", true);
            form.cbAddToGraph.Checked = GetUserSettings().Get("AddToGraph", true);
            form.Closed += form_closed;
        }

        /// <summary>
        /// Requires form and plotContainer to be set. Replaces every interactor on the plot
        /// container with this single fit interactor, so other plot interaction stops while
        /// fitting.
        /// </summary>
        private void InitFitInteractor()
        {
            fitInteractor = CreateFitInteractor();
            fitInteractor.FitCurveColor = form.FittedColor;
            fitInteractor.FitStarted += fitInteractor_FitStarted;
            fitInteractor.FitChanged += fitInteractor_FitChanged;
            fitInteractor.FitFinished += fitInteractor_FitFinished;
            plotContainer.SetInteractors(new IPlotInteractor[] { fitInteractor });
        }

        protected IPlotContainer PlotContainer
        {
            get { return plotContainer; }
        }

        protected XYCurve FitXyCurve
        {
            get { return fitXyCurve; }
        }

        /// <summary>
        /// A difference of Celsius values is expressed in Kelvin; every other unit is its own delta
        /// unit. For example, a Celsius x axis yields Kelvin for FitCurveXDeltaUnit.
        /// </summary>
        protected Unit GetDeltaUnit(Unit unit)
        {
            if(object.Equals(unit, Unit.CELCIUS))
                return Unit.KELVIN;

            return unit;
        }

        /// <summary>
        /// Returns null for null, empty or unparseable strings; any exception from Unit.Create is
        /// swallowed so that callers fall back instead of failing.
        /// </summary>
        private Unit ParseUnitStr(string unitStr)
        {
            if((unitStr == null) || (unitStr.Length == 0))
                return null;

            try
            {
                return Unit.Create(unitStr);
            } catch(Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Logarithmic Planck and time axes count as seconds whatever their label says; otherwise
        /// the axis unit string is parsed.
        /// </summary>
        private Unit GetAxisUnit(ScalarAxis axis)
        {
            if((axis.UnitType == AxisUnitType.LOG_PLANCK) || (axis.UnitType == AxisUnitType.LOG_TIME))
                return Unit.SECOND;

            string unitStr = axis.getUnitStr();
            return ParseUnitStr(unitStr);
        }

        /// <summary>
        /// Resolution order: the curve's own Y unit, then the Y axis unit, then NoUnit.
        /// </summary>
        protected Unit FitCurveYUnit
        {
            get
            {
                XYCurve curve = FitXyCurve;
                if(curve != null)
                {
                    Unit unit = ParseUnitStr(curve.UnitY);
                    if(unit != null)
                        return unit;

                    ScalarAxis axis = curve.getYAxis();
                    Unit axisUnit = GetAxisUnit(axis);
                    if(axisUnit != null)
                        return axisUnit;
                }
                return NoUnit;
            }
        }

        protected Unit FitCurveYDeltaUnit
        {
            get { return GetDeltaUnit(FitCurveYUnit); }
        }

        /// <summary>
        /// Uses the same fallback chain as FitCurveYUnit, applied to the curve's X unit and X axis.
        /// </summary>
        protected Unit FitCurveXUnit
        {
            get
            {
                XYCurve curve = FitXyCurve;
                if(curve != null)
                {
                    Unit unit = ParseUnitStr(curve.UnitX);
                    if(unit != null)
                        return unit;

                    ScalarAxis axis = curve.getXAxis();
                    Unit axisUnit = GetAxisUnit(axis);
                    if(axisUnit != null)
                        return axisUnit;
                }
                return NoUnit;
            }
        }

        protected Unit FitCurveXDeltaUnit
        {
            get { return GetDeltaUnit(FitCurveXUnit); }
        }

        /// <summary>
        /// Refreshes the form after the subclass changes its fit function. A running interactor is
        /// detached, stopped and unsubscribed first so it cannot report results for old parameters,
        /// then it is recreated. If none was running, only the form is updated. Does nothing before
        /// the form exists.
        /// </summary>
        protected void FitFunctionChanged()
        {
            if(form != null)
            {
                bool hasInteractor = fitInteractor != null;

                if(hasInteractor)
                {
                    plotContainer.SetInteractors(new IPlotInteractor[] { });
                    fitInteractor.Stop();
                    fitInteractor.FitStarted -= fitInteractor_FitStarted;
                    fitInteractor.FitChanged -= fitInteractor_FitChanged;
                    fitInteractor.FitFinished -= fitInteractor_FitFinished;
                    fitInteractor = null;
                }
                // fitParameters is refreshed here; AddResultsToReport later iterates it to build
                // the result lines.
                fitParameters = GetFitParameters();
                form.SetFunctionString(GetFunctionString());
                form.SetFitParameters(fitParameters);
                form.SetMoreParameters(GetMoreParameters());
                form.SetLessParameters(GetLessParameters());
                form.SetIncludedParameters(GetIncludedParameters());

                if(hasInteractor)
                    InitFitInteractor();
            }
        }

        /// <summary>
        /// Called once a curve has been extracted. FitFunctionChanged creates no interactor when
        /// none exists yet, so InitFitInteractor must follow it.
        /// </summary>
        private void StartFitting()
        {
            form.msgLabel.Visible = false;
            form.bnMoreLess.Visible = true;
            form.resultsGroup.Visible = true;
            FitFunctionChanged();
            InitFitInteractor();
        }

        private void fitCurve_ColorChanged(object source, EventArgs e)
        {
            if(fitInteractor != null)
                fitInteractor.FitCurveColor = form.FittedColor;
        }

        /// <summary>
        /// Saves the checkbox choices and leaves the mode; formClosed keeps onLeaveMode from
        /// closing the already closed form.
        /// </summary>
        private void form_closed(object source, EventArgs e)
        {
            GetUserSettings().Set("AddToReport", form.cbAddToReport.Checked);
            GetUserSettings().Set("AddToGraph", form.cbAddToGraph.Checked);
            formClosed = true;
            reportEditor.ModeTracker.leaveMode(true);
        }

        /// <summary>
        /// Accepts exactly one XYCurve with plot data among the parts. Non-curves and curves
        /// without data are skipped. A second match clears fitXyCurve and returns false; for
        /// example, parts [curveA, curveB] both with data store A, then B clears it. fitXyCurve
        /// must be null on entry, because a curve already held counts as the first match.
        /// </summary>
        private bool ExtractCurve(PlotPart[] plotParts)
        {
            if(plotParts == null)
                return false;

            for(int i = 0; i < plotParts.Length; i++)
            {
                XYCurve xyCurve = plotParts[i] as XYCurve;
                if((xyCurve != null) && (xyCurve.getPlotDataArray() != null))
                {
                    if(fitXyCurve != null)
                    {
                        fitXyCurve = null;
                        return false;
                    }
                    fitXyCurve = xyCurve;
                }
            }
            return fitXyCurve != null;
        }

        /// <summary>
        /// Builds one RTF line: the optional tab-stop header, the parameter's RTF name, a tab, then
        /// the value, a tab, plus or minus the error, and the unit. With null results or an invalid
        /// value, only the name part is emitted.
        /// </summary>
        internal string CreateParameterResult(InteractiveFitResults results,
            InteractiveFitParameter fitParameter, bool includeErrors, bool includeRtfHeader)
        {
            StringBuilder sb = new StringBuilder();
            
            if(includeRtfHeader)
                sb.Append(ParameterLineStart);

            sb.Append(fitParameter.Name.Rtf);
            sb.Append(@":\tab ");

            if(results != null)
            {
                InteractiveFitResults.ParameterResults parRes = results.Parameters[fitParameter.Id];
                if(parRes.Value.Valid)
                {
                    string valueStr = null;
                    string errorStr = null;
                    string unitStr = null;

                    Unit unit = fitParameter.Unit;
                    if(unit != null)
                    {
                        // With a unit, a prefix is chosen from the value and the same multiplier
                        // is applied to value and error, so both share the prefixed unit. If no
                        // prefix fits, the plain symbol is used and the value falls through to the
                        // block below.
                        Prefix prefix = Prefix.CalcPrefix(parRes.Value.Value, unit);

                        if(prefix != Prefix.ERROR)
                        {
                            valueStr = NumberConvert.DoubleToString(parRes.Value.Value*Prefix.GetMultiplier(prefix), "000###.");
                            if(parRes.Error.Valid)
                                errorStr = NumberConvert.DoubleToString(parRes.Error.Value*Prefix.GetMultiplier(prefix), "0#.");
                            unitStr = " " + Prefix.GetStr(prefix) + unit.GetRtfSymbolString(false);
                        }
                        else                        
                            unitStr = unit.GetRtfSymbolString(true);
                    }
                    // Reached when there is no unit or no prefix could be chosen; the value and
                    // error are formatted with the second pair of patterns and no multiplier.
                    if(valueStr == null)
                    {
                        valueStr = NumberConvert.DoubleToString(parRes.Value.Value, "000###e");
                        if(parRes.Error.Valid)
                            errorStr = NumberConvert.DoubleToString(parRes.Error.Value, "0#e");
                    }
                    sb.Append(valueStr);
                    sb.Append(@"\tab ");
                    if(errorStr != null)
                    {
                        sb.Append(@"±");
                        sb.Append(errorStr);
                    }
                    if(unitStr != null)
                        sb.Append(unitStr);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds the fitted function as a plot named Fit on the source curve's axes, drawn in the
        /// form's fit colour, and returns the new plot's key.
        /// </summary>
        private string AddToGraph(SimpleFunction fitFunc)
        {
            string xAxisId = graphViewElement.GetAxisId(fitXyCurve.getXAxis());
            string yAxisId = graphViewElement.GetAxisId(fitXyCurve.getYAxis());
            string plotName = "Fit";

            ReportPlotData plotData = ReportPlotType.Function.CreatePlotData(xAxisId, yAxisId, plotName,
                form.FittedColor, fitFunc);

            // The source curve's key is read before AddPlot, and fitXyCurve is looked up again by
            // that key afterwards so it refers to the part the graph holds after the addition;
            // AddRTFElement later reads its custom data.
            string xyCurveKey = graphViewElement.GetPlotId(fitXyCurve);

            string fitPlotKey = graphViewElement.GraphInfo.AddPlot(plotData);
            fitXyCurve = (XYCurve) graphViewElement.GetPlotPart(xyCurveKey);

            // Stores a dependency of the fit plot on the source curve, as the path
            // @parent.plots.<key>, in the new plot's data.
            GaltaVan.DataSets.StringVectorValue explicitDependencies = new GaltaVan.DataSets.StringVectorValue();
            explicitDependencies.Add("@parent.plots." + xyCurveKey);
            plotData.getPlotData().replaceValue(explicitDependencies, "explicitDependencies");
            GraphManipulator graphManip = graphViewElement.getGraphManipulator();
            graphManip.SetSpecifiedName(fitPlotKey, plotName);

            return fitPlotKey;
        }

        /// <summary>
        /// Creates a borderless, transparent RTF label in plot space, centred at plotOrigin,
        /// clipped to the plot area, with a logical extent of 50 mm by 10 mm. The label depends on
        /// the graph and, when a fit plot was added, on that plot. After insertion it is passed to
        /// the editor's TrimElement by index. Returns its unique handled key, made with the prefix
        /// rtf.
        /// </summary>
        private HandledName AddRTFElement(string text, Point2d plotOrigin, string keyFitPlot)
        {
            PlotSpaceLayoutBox plotSpaceLayoutBox = new PlotSpaceLayoutBox();
            plotSpaceLayoutBox.middle = plotOrigin;
            plotSpaceLayoutBox.hasPlotSpaceExtent = false;
            
            PointD logicalExtent = new PointD(UnitUtil.fromMM(50), UnitUtil.fromMM(10));
            plotSpaceLayoutBox.logicalExtent = logicalExtent;
            plotSpaceLayoutBox.clipToPlotArea = true;
            plotSpaceLayoutBox.plotName = graphViewElement.GraphName;
            plotSpaceLayoutBox.AddExplicitDependency(graphViewElement.GraphName);
            
            if(keyFitPlot != null)
                plotSpaceLayoutBox.AddExplicitDependency(graphViewElement.GraphName, "plots." + keyFitPlot);
            
            // Requires fitXyCurve to carry ReportPlotData as custom data, or the cast throws; its
            // xAxis and yAxis keys put the label on the curve's axes.
            ReportPlotData fitPlotData = (ReportPlotData) fitXyCurve.getCustomData();
            GaltaVan.DataSets.DataSet plotDataSet = fitPlotData.getPlotData();
            string xAxisKey = plotDataSet.getString("xAxis");
            string yAxisKey = plotDataSet.getString("yAxis");
            plotSpaceLayoutBox.idXAxis = xAxisKey;
            plotSpaceLayoutBox.idYAxis = yAxisKey;
            plotSpaceLayoutBox.HandledKey = elementContainer.getLowLevelReportManager().getNamingContext().createUniqueName("rtf");

            RTFLabelLayoutObjectInfo rtfInfo = new RTFLabelLayoutObjectInfo();
            rtfInfo.defaultFont = new FontDescr(new Font("Times New Roman", 12F));
            rtfInfo.rtfLabel = text;
            rtfInfo.xTrim = true;

            plotSpaceLayoutBox.SetInfo(rtfInfo);

            BoxAppearance appearance = new BoxAppearance();
            plotSpaceLayoutBox.appearance = appearance;
            appearance.hasEdge = false;
            appearance.isOpaque = false;

            int index = elementContainer.getLowLevelReportManager().addLayoutObject(plotSpaceLayoutBox);
            ReportEditor reportEditor = elementContainer.getReportEditor();
            reportEditor.TrimElement(index);
            return plotSpaceLayoutBox.HandledKey;
        }

        /// <summary>
        /// Joins the lines of every parameter the form marks as included, each ending in an RTF
        /// line break; only the first line gets the tab-stop header. The label is centred between
        /// the fit's start and end points, so start (1,2) and end (3,6) give (2,4).
        /// </summary>
        private void AddResultsToReport(InteractiveFitResults results, PointD start, PointD end, string keyFitPlot, SimpleFunction fitFunc)
        {
            StringBuilder sb = new StringBuilder();

            bool includeErrors = true;
            for(int i = 0; i < fitParameters.Length; i++)
                if(form.IncludeParameter(fitParameters[i].Id))
                {
                    sb.Append(CreateParameterResult(results, fitParameters[i], includeErrors, sb.Length == 0));
                    sb.Append(@"\line ");
                }

            double offsetX = (start.X + end.X)*0.5;
            double offsetY = (start.Y + end.Y)*0.5;
            HandledName rtfHandledName = AddRTFElement(sb.ToString(), new Point2d(offsetX, offsetY), keyFitPlot);
            // When a fit plot exists, its layout interactor is also made to depend on the new
            // label, so the plot and its result text reference each other.
            if(keyFitPlot != null)
            {
                string plotKey = graphViewElement.GraphName.Name + ".plots." + keyFitPlot;
                GraphPlotLayoutInteractor plotInteractor = elementContainer.getReportEditor().FindInteractor(plotKey) as GraphPlotLayoutInteractor;
                if(plotInteractor != null)
                    plotInteractor.AddExplicitDependency(rtfHandledName, null);
            }
        }

        #region IReportPlotCalculatorMode Members

        /// <summary>
        /// The mode can activate on any graph until a graph is bound, and after that only on the
        /// same graph.
        /// </summary>
        public bool CanActivateMode(GraphViewElement graphViewElement)
        {
            return (this.graphViewElement == null) || (graphViewElement == this.graphViewElement);
        }

        /// <summary>
        /// Restores the fit interactor only once fitting has started.
        /// </summary>
        public void ActivateMode(GraphViewElement graphViewElement)
        {
            if(fitInteractor != null)
                plotContainer.SetInteractors(new IPlotInteractor[] { fitInteractor });
        }

        /// <summary>
        /// Clears the plot container's interactors; plotContainer must already be set.
        /// </summary>
        public void DeactivateMode()
        {
            plotContainer.SetInteractors(new IPlotInteractor[] { });
        }

        #endregion

        #region IUIMode Members

        /// <summary>
        /// The selection is used only when exactly one interactor is selected. A selected plot
        /// binds its graph and supplies the curve; a selected graph box binds the graph but
        /// supplies no curve. With a usable curve, fitting starts at once; otherwise the prompt is
        /// shown and a PickListener waits for the user to pick a curve.
        /// </summary>
        public void onEnterMode(IUIMode previousMode)
        {
            InitToolForm();
            LayoutObjectInteractor[] selectedInteractors = reportEditor.GetSelectedInteractors();

            PlotPart[] plotParts = null;
            if(selectedInteractors.Length == 1)
            {
                if(selectedInteractors[0] is GraphPlotLayoutInteractor)
                {
                    GraphPlotLayoutInteractor plotLayoutInteractor = (GraphPlotLayoutInteractor) selectedInteractors[0];
                    graphViewElement = plotLayoutInteractor.getGraphViewElement();
                    plotContainer = graphViewElement.PlotContainer;
                    elementContainer = graphViewElement.getElementContainer();
                    plotParts = new PlotPart[] { plotLayoutInteractor.PlotPart };
                }
                else if(selectedInteractors[0] is LayoutBoxInteractor)
                {
                    LayoutBoxInteractor layoutBoxInteractor = (LayoutBoxInteractor) selectedInteractors[0];
                    graphViewElement = layoutBoxInteractor.ReportEditElement as GraphViewElement;
                    if(graphViewElement != null)
                    {
                        plotContainer = graphViewElement.PlotContainer;
                        elementContainer = graphViewElement.getElementContainer();
                    }
                }
            }
            if((plotParts != null) && ExtractCurve(plotParts))
            {
                StartFitting();
                reportEditor.ShowToolForm(form);
                return;
            }
           
            UpdateMsgLabel();
            reportEditor.ShowToolForm(form);
            reportEditor.PickObject(new PickListener(this));
        }

        public bool canChangeMode()
        {
            return true;
        }

        /// <summary>
        /// Tears the session down so the next entry starts fresh: interactors are removed, the form
        /// is closed unless the user already closed it, all references are dropped and the
        /// interactor is stopped.
        /// </summary>
        public void onLeaveMode(IUIMode newMode)
        {
            if(plotContainer != null)
                plotContainer.SetInteractors(null);

            if(!formClosed)
                form.Close();

            form = null;
            formClosed = false;
            graphViewElement = null;
            plotContainer = null;
            elementContainer = null;
            fitXyCurve = null;
            if(fitInteractor != null)
            {
                fitInteractor.Stop();
                fitInteractor = null;
            }
        }

        /// <summary>
        /// Passes the subclass's category to the calculations manager.
        /// </summary>
        public void OnSelected(UICommand cmd)
        {
            ReportPlotCalculationsManager.ModeWasSelected(this.Category, this, cmd);
        }

        #endregion

        #region subclass responsibilities

        /// <summary>
        /// Subclass hooks. The interactor and settings control are built on entry. The parameter
        /// getters feed the form on entry and after FitFunctionChanged. SetIncludedParameters
        /// receives the form's choice after a fit when that choice changed.
        /// </summary>
        protected abstract InteractiveFitInteractor CreateFitInteractor();
        protected abstract System.Windows.Forms.Control CreateSettingsControl();

        protected abstract Unit GetFunctionUnit();
        protected abstract UserSettings GetUserSettings();

        protected abstract RichTextString GetFunctionString();
        protected abstract InteractiveFitParameter[] GetFitParameters();
        protected abstract string[] GetMoreParameters();
        protected abstract string[] GetLessParameters();

        protected abstract string[] GetIncludedParameters();
        protected abstract void  SetIncludedParameters(string[] includedParameters);
        protected abstract string Category
        {
            get;
        }

        #endregion subclass responsibilities

        #region PickListener nested class

        /// <summary>
        /// Receives the user's pick while no curve is chosen, and limits picks to data curves on
        /// the bound graph, if one is bound.
        /// </summary>
        private sealed class PickListener : IPickListener
        {
            private readonly InteractiveGraphFitterMode owner;

            internal PickListener(InteractiveGraphFitterMode owner)
            {
                this.owner = owner;
            }

            #region IPickListener Members

            /// <summary>
            /// True only for a plot interactor whose part is an XYCurve with plot data and, when a
            /// graph is already bound, whose graph is that same graph.
            /// </summary>
            public bool CanPick(LayoutObjectInteractor layoutObjectInteractor)
            {
                GraphPlotLayoutInteractor plotLayoutInteractor = layoutObjectInteractor as GraphPlotLayoutInteractor;
                if(plotLayoutInteractor != null)
                {
                    if(owner.graphViewElement != null)
                        if(plotLayoutInteractor.getGraphViewElement() != owner.graphViewElement)
                            return false;

                    XYCurve xyCurve = plotLayoutInteractor.PlotPart as XYCurve;
                    if((xyCurve != null) && (xyCurve.getPlotDataArray() != null))
                        return true;
                }
                return false;
            }

            /// <summary>
            /// Binds the picked plot's graph and tries to extract its curve. On failure it shows
            /// the prompt again and registers itself again, so picking continues.
            /// </summary>
            public void Picked(LayoutObjectInteractor layoutObjectInteractor)
            {
                GraphPlotLayoutInteractor plotLayoutInteractor = layoutObjectInteractor as GraphPlotLayoutInteractor;
                if(plotLayoutInteractor != null)
                {
                    owner.graphViewElement = plotLayoutInteractor.getGraphViewElement();
                    owner.plotContainer = owner.graphViewElement.PlotContainer;
                    owner.elementContainer = owner.graphViewElement.getElementContainer();
                    if(owner.ExtractCurve(new PlotPart[] { plotLayoutInteractor.PlotPart }))
                        owner.StartFitting();
                    else
                    {
                        owner.UpdateMsgLabel();
                        owner.reportEditor.PickObject(this); // pick a new object
                    }
                }
            }

            public void Cancelled()
            {
            }

            #endregion
        }

        #endregion PickListener nested class

        #region Event Handlers

        private void fitInteractor_FitStarted(object source, EventArgs e)
        {
            if(form != null)
                form.SetFitResults(null);
        }

        private void fitInteractor_FitChanged(object source, InteractiveFitEventArgs e)
        {
            if(form != null)
                form.SetFitResults(e.Results);
        }

        /// <summary>
        /// Final results go to the form, then a fit function is built over the fitted x range. The
        /// graph plot is added before the report label so the label can depend on the new plot's
        /// key. With graph output off, the key stays null and the label has no plot dependency.
        /// </summary>
        private void fitInteractor_FitFinished(object source, InteractiveFitEventArgs e)
        {
            if(form != null)
                form.SetFitResults(e.Results);
            
            string fitPlotKey = null;
            SimpleFunction fitFunc = fitInteractor.CreateFitFunction(e.XMin, e.XMax, e.Results);

            if(form.cbAddToGraph.Checked)
                fitPlotKey = AddToGraph(fitFunc);

            if(form.cbAddToReport.Checked)
                AddResultsToReport(e.Results, e.Start, e.End, fitPlotKey, fitFunc);

            if(form.IncludedParametersChanged)
                SetIncludedParameters(form.GetIncludedParameters());
        }

        #endregion Event Handlers
    }
}
