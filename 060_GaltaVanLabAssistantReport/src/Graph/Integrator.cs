/*
 * Runs an interactive report-editor mode in which the user picks one curve, or two curves for
 * double integration, on a graph, then drags out an x range to get the area between that curve and
 * a reference: a straight chord, the curve's baseline function, or the second curve. onEnterMode
 * builds the tool form and either uses the selected plot at once or starts picking through
 * PickListener. extractCurves fills positiveXYCurve and negativeXYCurve, and startIntegrating
 * installs an IntegralInteractor. Its Listener callbacks show live values from calculateIntegral
 * and commit each finished range through newIntegral, which adds an area plot and can add a text
 * label. The integrals and idAddedIntegralPlots lists track added plots until Done, Cancel or
 * leaving the mode decides whether they stay.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.Util.StdMath;
using GaltaVan.Drawing;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.UI.Graph;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Report.Graph {
	/// <summary>
	/// Integrates an XY curve
	/// </summary>
	internal class Integrator : IReportPlotCalculatorMode, GaltaVan.UI.IUIMode {
		/// <summary>
		/// Reasons recorded in extractError by extractCurves when a selection is refused; each call
		/// to extractCurves starts again from ERROR_NONE.
		/// </summary>
		private const int ERROR_NONE					= 0;
		private const int ERROR_TOO_MANY_CURVES			= 1;
		private const int ERROR_NO_BASELINES			= 2;
		private const int ERROR_NOT_XYCURVE				= 3;
		private const int ERROR_NOT_SAME_AXIS			= 4;

		private ReportEditor reportEditor;
		private GraphViewElement graphViewElement;
		private IPlotContainer plotContainer;
		private ElementContainer elementContainer;

		/// <summary>
		/// Reused by every calculateIntegral call: beginCount, addCurve or addInterval, and
		/// endCount build the list of x sub-intervals over which the curves are integrated.
		/// </summary>
		private IntegralIntervalCounter intervalCounter	= new IntegralIntervalCounter(true);

		private IntegrationType integrationType;

		/// <summary>
		/// The integrated curve and, in Double mode only, the curve subtracted from it. Both are
		/// swapped for their live instances after each graph rebuild by UpdateInteractorCurves.
		/// </summary>
		private XYCurve positiveXYCurve;
		private XYCurve negativeXYCurve;
		private int extractError; 
		/// <summary>
		/// Set only in BaselinedSingle mode; calculateIntegral casts it to IIntegratableFunction
		/// and subtracts its integral over each sub-interval.
		/// </summary>
		private SimpleFunction baselineFunction;
		/// <summary>
		/// One finished or previewed integral: its value, its endpoints, and the id of the area
		/// plot drawn for it, which is null for the live preview.
		/// </summary>
		private class IntegralData {
			public IntegralData(double integral, Point2d start, Point2d end, string areaPlotId) {
				this.integral = integral;
				this.start = new Point2d(start);
				this.end = new Point2d(end);
				this.areaPlotId = areaPlotId;
			}

			public double integral;
			public Point2d start;
			public Point2d end;

			public string areaPlotId;
		}
		/// <summary>
		/// integrals feeds the form's list while "perform multiple" is on; idAddedIntegralPlots
		/// holds area plot ids that removeIntegrals(true) deletes from the graph, so a plot left
		/// out of it survives leaving the mode.
		/// </summary>
		private ArrayList integrals			= new ArrayList();
		private ArrayList idAddedIntegralPlots = new ArrayList();

		private IntegrateForm form;
		private IntegralInteractor integralInteractor;
		/// <summary>
		/// Set by form_closed so onLeaveMode does not close the form a second time.
		/// </summary>
		private bool formClosed;

		/// <summary>
		/// integralUnit is the positive curve's y unit times its x unit, wantedUnit is the unit
		/// shown, and unitMultiplier converts from the first to the second; updateUnit sets all
		/// three.
		/// </summary>
		private Unit integralUnit;
		private Unit wantedUnit;
		private double unitMultiplier;

		internal Integrator(ReportEditor reportEditor, IntegrationType integrationType) {
			this.reportEditor = reportEditor;
			this.integrationType = integrationType;
		}

		/// <summary>
		/// Prompts for the next curve to pick: Double mode needs the positive curve first and then
		/// the negative one, the other modes need one curve. Once every required curve is set, msg
		/// stays null and the label is hidden.
		/// </summary>
		private void updateMsgLabel() {
			string msg = null;
			if (integrationType == IntegrationType.Double) {
				if (positiveXYCurve == null) {
					msg = LabAssistantResources.GetDefaultString("pi_choosePositiveCurve");
				} else if (negativeXYCurve == null) {
					msg = LabAssistantResources.GetDefaultString("pi_chooseNegativeCurve");
				}
			} else {
				if (positiveXYCurve == null) {
					msg = LabAssistantResources.GetDefaultString("pi_chooseCurve");
				}
			}

			if (msg != null) {
				form.msgLabel.Text = msg;
			}

			form.msgLabel.Visible = msg != null;
		}

		/// <summary>
		/// Both time axis types report "s"; any other axis gives its own unit string, which may be
		/// null, and startIntegrating then builds no integral unit.
		/// </summary>
		private string getCurveXUnit(XYCurve curve) {
			string unitStr = null;
			if (unitStr == null || unitStr.Length == 0) {
				ScalarAxis axis = curve.getXAxis();
				if (axis.UnitType == AxisUnitType.TIME_SECS || axis.UnitType == AxisUnitType.TIME_MSECS) {
					return "s";
				}
				unitStr = curve.getXAxis().getUnitStr();
			}
			return unitStr;
		}

		private string getCurveYUnit(XYCurve curve) {
			string unitStr = null;
			if (unitStr == null || unitStr.Length == 0) {
				unitStr = curve.getYAxis().getUnitStr();
			}
			return unitStr;
		}

		/// <summary>
		/// Returns true once enough curves are held: one for Single and BaselinedSingle, two for
		/// Double. PickListener calls it with one part per click, so the fields build up across
		/// calls. In Double mode the first click sets the positive curve and the second sets the
		/// negative one. Picking the same curve twice leaves the negative curve null, so the call
		/// returns false and picking goes on. A null array returns false.
		/// </summary>
		private bool extractCurves(PlotPart[] plotParts) {
			extractError = ERROR_NONE;
			if (plotParts == null) {
				return false;
			}

			// When the required curves are already set and parts remain, the rest are ignored and
			// the call still returns true, with ERROR_TOO_MANY_CURVES recorded.
			for (int i = 0; i < plotParts.Length; ++i) {
				if (positiveXYCurve != null) {
					if (integrationType != IntegrationType.Double
						|| negativeXYCurve != null) {
						extractError = ERROR_TOO_MANY_CURVES;
						return true;
					}
				}

				PlotPart plotPart = plotParts[i];

				// Parts that are not XY curves, or that have no data array, record
				// ERROR_NOT_XYCURVE and are skipped without ending the loop.
				if (plotPart is XYCurve && ((XYCurve)plotPart).getPlotDataArray() != null) {
					XYCurve xyCurve = (XYCurve)plotPart;
					if (integrationType == IntegrationType.BaselinedSingle) {
						PlotDataArray pda = xyCurve.getPlotDataArray();
						if (pda is TablePlotDataArray) {
							TablePlotDataArray tablePlotDataArray = (TablePlotDataArray)pda;
							// baselineFunctionBase keeps the object that
							// CreateBaselineFunctionIfExists returned, even when the local
							// function is replaced by a NullBaselineFunction below. The
							// time-origin flags and the hasBaselineFunctions test therefore apply
							// to that first object. With no baselines found, the field becomes a
							// NullFunction.
							SimpleFunction baselineFunction = CombinedBaselineFunctions.
								CreateBaselineFunctionIfExists(tablePlotDataArray.getTable(), tablePlotDataArray.getYColumnName(),
								tablePlotDataArray.GetSubtractTimeOriginX());
							BaselineFunctionBase baselineFunctionBase = baselineFunction as BaselineFunctionBase;
							if (tablePlotDataArray.SubtractFunctionY != null) {
								bool subtractX = tablePlotDataArray.GetSubtractTimeOriginX();
								baselineFunction = new NullBaselineFunction(tablePlotDataArray.getTable(), subtractX);
							}

							if (baselineFunctionBase != null) {
								baselineFunctionBase.SubtractTimeOriginX = tablePlotDataArray.GetSubtractTimeOriginX();
								baselineFunctionBase.SubtractTimeOriginY = tablePlotDataArray.GetSubtractTimeOriginY();
							}

							this.baselineFunction = baselineFunction;
							if (baselineFunctionBase == null || !baselineFunctionBase.hasBaselineFunctions()) {
								// The user has included Subtract Baseline in the y-axis name although 
								// there are no baselines for the curve.
								this.baselineFunction = new NullFunction();
							}
						}
						positiveXYCurve = xyCurve;
					} else if (integrationType == IntegrationType.Double) {
						if (positiveXYCurve == null) {
							positiveXYCurve = xyCurve;
						} else if (positiveXYCurve != xyCurve) {
							// The axes are compared by reference, so the second curve must be
							// plotted on the very same axis objects. Otherwise the call returns
							// false with ERROR_NOT_SAME_AXIS, and the positive curve stays chosen.
							if (positiveXYCurve.getXAxis() == xyCurve.getXAxis()
								&& positiveXYCurve.getYAxis() == xyCurve.getYAxis()) {
								negativeXYCurve = xyCurve;
							} else {
								extractError = ERROR_NOT_SAME_AXIS;
								return false;
							}
						}
					} else {
						positiveXYCurve = xyCurve;
					}
				} else {
					extractError = ERROR_NOT_XYCURVE;
				}
			}

			if (positiveXYCurve != null) {
				if (integrationType != IntegrationType.Double
					|| negativeXYCurve != null) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the y of the straight line through two points at a given x; for example, the
		/// line from (0,0) to (2,4) gives y = 2 at x = 1.
		/// </summary>
		private static double calculateIntersectionY(
			Point2d startPt, Point2d endPt, double x) {

			double coeff = (endPt.y - startPt.y) / (endPt.x - startPt.x);
			return startPt.y + coeff * (x - startPt.x);
		}

		/// <summary>
		/// Locks the data arrays and finds the first X and Y columns. The interval counter then
		/// splits the range from start.x to end.x into sub-intervals. On each one the positive
		/// curve is integrated and the reference is subtracted, and the sum is scaled by
		/// unitMultiplier. Missing columns or a CalculationFailedException give 0.0, and the
		/// finally block unlocks every array that was locked.
		/// </summary>
		private double calculateIntegral(Point2d start, Point2d end) {
			PlotDataArray positivePda = positiveXYCurve.getPlotDataArray();
			PlotDataArray negativePda = null;
			try {
				// The lock is taken inside the try, so the finally block releases it on every
				// return; negativePda is unlocked only once it has been assigned.
				positivePda.Lock();
				PlotDataType[] dataTypes = positivePda.getDataTypes();
				IDoubleVector xVector = null, yVector = null;
				IBoolVector displayYVector = new PlotDataConnectVector(positivePda);
				for (int i = 0; i < dataTypes.Length; ++i) {
					if (dataTypes[i] == PlotDataType.X && xVector == null) {
						xVector = new PlotDataDoubleVector(positivePda, i);
					} else if (dataTypes[i] == PlotDataType.Y && yVector == null) {
						yVector = new PlotDataDoubleVector(positivePda, i);
					}
				}
				if (xVector == null || yVector == null) {
					return 0.0;
				}

				IDoubleVector negXVector = null, negYVector = null;
				IBoolVector negDisplayYVector = null;
				if (negativeXYCurve != null) {
					negativePda = negativeXYCurve.getPlotDataArray();
					negativePda.Lock();
					negDisplayYVector = new PlotDataConnectVector(negativePda);
					for (int i = 0; i < dataTypes.Length; ++i) {
						if (dataTypes[i] == PlotDataType.X && negXVector == null) {
							negXVector = new PlotDataDoubleVector(negativePda, i);
						} else if (dataTypes[i] == PlotDataType.Y && negYVector == null) {
							negYVector = new PlotDataDoubleVector(negativePda, i);
						}
					}
					if (negXVector == null || negYVector == null) {
						return 0.0;
					}
				}

				// Single mode adds the whole dragged range as an explicit interval.
				// BaselinedSingle adds the baseline function, and Double adds the second curve's x
				// values and display flags.
				intervalCounter.beginCount(start.x, end.x);
				intervalCounter.addCurve(xVector, false, null, displayYVector, true);
				switch (integrationType) {
					case IntegrationType.BaselinedSingle:
						intervalCounter.addCurve(baselineFunction, true);
						break;
					case IntegrationType.Double:
						intervalCounter.addCurve(negXVector, true, null, negDisplayYVector, true);
						break;
					case IntegrationType.Single:
						intervalCounter.addInterval(Math.Min(start.x, end.x), Math.Max(start.x, end.x), true);
						break;
				}
				intervalCounter.endCount();
				
				// In Single mode the trapezoid under the chord is subtracted. For a chord from
				// (0,1) to (4,3) over the interval 0 to 4, startY is 1 and endY is 3, so (1+3)*4/2
				// = 8 comes off the curve's area.
				double integral = 0.0;
				for (int i = 0; i < intervalCounter.getNumIntervals(); ++i) {
					double startX = intervalCounter.getIntervalStart(i);
					double endX = intervalCounter.getIntervalEnd(i);
					integral += DoubleVectorIntegrator.integrate(startX, endX, xVector, yVector, true, true);
					switch (integrationType) {
						case IntegrationType.Single:
							double startY = calculateIntersectionY(start, end, startX);
							double endY = calculateIntersectionY(start, end, endX);

							integral -= (startY + endY)*(endX - startX)/2.0;

							break;
						case IntegrationType.BaselinedSingle:
							integral -= ((IIntegratableFunction)baselineFunction).integrate(startX, endX, true);
							break;
						case IntegrationType.Double:
							integral -= DoubleVectorIntegrator.integrate(startX, endX, negXVector, negYVector, true, true);
							break;
					}
				}
				// unitMultiplier is 1.0 unless updateUnit found a conversion; with a multiplier of
				// 1000, an area of 0.002 reads as 2.
				integral *= unitMultiplier;
				return integral;
			} catch (CalculationFailedException) {
			} finally {
				positivePda.Unlock();
				if (negativePda != null) {
					negativePda.Unlock();
				}
			}
			return 0.0;
		}

		/// <summary>
		/// Places the label at the midpoint of the two endpoints; for example, (2,10) and (6,20)
		/// give (4,15).
		/// </summary>
		private Point2d PickIntegralTextPlotCoord(Point2d start, Point2d end) {
			return new Point2d((start.x + end.x)*0.5, (start.y + end.y)*0.5);
		}

		private void addRTFElement(string text) {
			elementContainer.getReportManipulator().addRTFElement(text);
		}

		/// <summary>
		/// Adds a borderless, transparent RTF text box anchored at a plot coordinate with a fixed
		/// 50 by 10 mm extent and clipped to the plot area. It uses the positive curve's axis ids
		/// from its plot data. The box is made to depend on the graph and on each listed area plot,
		/// and each area plot's interactor that can be found is given a dependency on the box. It
		/// returns the box's unique key, made from the "rtf" prefix.
		/// </summary>
		private HandledName AddRTFElement(string text, Point2d plotOrigin, string[] keyAreaPlots) {
			PlotSpaceLayoutBox plotSpaceLayoutBox = new PlotSpaceLayoutBox();
			plotSpaceLayoutBox.middle = plotOrigin;
			plotSpaceLayoutBox.hasPlotSpaceExtent = false;

			PointD area = new PointD(UnitUtil.fromMM(50), UnitUtil.fromMM(10));
			plotSpaceLayoutBox.logicalExtent = area;
			plotSpaceLayoutBox.clipToPlotArea = true;
			plotSpaceLayoutBox.plotName = graphViewElement.GraphName;
			plotSpaceLayoutBox.AddExplicitDependency(graphViewElement.GraphName);
			for (int i = 0; i < keyAreaPlots.Length; ++i) {
				plotSpaceLayoutBox.AddExplicitDependency(graphViewElement.GraphName,
					"plots." + keyAreaPlots[i]);
			}
			ReportPlotData integralData = (ReportPlotData)
				positiveXYCurve.getCustomData();
			DataSet plotValues = integralData.getPlotData();
			string idXAxis = plotValues.getString("xAxis");
			string idYAxis = plotValues.getString("yAxis");
			plotSpaceLayoutBox.idXAxis = idXAxis;
			plotSpaceLayoutBox.idYAxis = idYAxis;

			plotSpaceLayoutBox.HandledKey = elementContainer.getLowLevelReportManager().
				getNamingContext().createUniqueName("rtf");

			RTFLabelLayoutObjectInfo rtfLabelInfo = new RTFLabelLayoutObjectInfo();
			rtfLabelInfo.defaultFont = new FontDescr(new Font("Times New Roman", 12));
			rtfLabelInfo.rtfLabel = text;
			rtfLabelInfo.xTrim = true;
			plotSpaceLayoutBox.SetInfo(rtfLabelInfo);

			BoxAppearance appearance = new BoxAppearance();
			plotSpaceLayoutBox.appearance = appearance;
			appearance.hasEdge = false;
			appearance.isOpaque = false;

			int layoutObjectId = elementContainer.getLowLevelReportManager().addLayoutObject(plotSpaceLayoutBox);
			ReportEditor reportEditor = elementContainer.getReportEditor();

			reportEditor.TrimElement(layoutObjectId);

			// Interactors are looked up by the full name "<graph>.plots.<id>"; ids with no plot
			// interactor are skipped.
			for (int i = 0; i < keyAreaPlots.Length; ++i) {
				string fqKeyAreaPlot = graphViewElement.GraphName.Name + ".plots." + keyAreaPlots[i];
				GraphPlotLayoutInteractor plotInteractor = elementContainer.getReportEditor().
					FindInteractor(fqKeyAreaPlot) as GraphPlotLayoutInteractor;
				if (plotInteractor != null) {
					plotInteractor.AddExplicitDependency(plotSpaceLayoutBox.HandledKey, null);
				}
			}

			return plotSpaceLayoutBox.HandledKey;
		}
		/// <summary>
		/// Wraps a single area plot id; a null id gives an empty array, so the box depends on the
		/// graph alone.
		/// </summary>
		private HandledName AddRTFElement(string text, Point2d plotOrigin, string keyAreaPlot) {
			string[] arr;
			if (keyAreaPlot == null) {
				arr = new string[] {};
			} else {
				arr = new string[] { keyAreaPlot };
			}
			return AddRTFElement(text, plotOrigin, arr);
		}

		/// <summary>
		/// Formats the value with the current wanted unit and anchors the label at the midpoint of
		/// the integral's endpoints.
		/// </summary>
		private void AddIntegralRTF(double integral, Point2d start, Point2d end, string areaPlotId) {
			IntegralData data = new IntegralData(integral, start, end, areaPlotId);
			string textToAdd = createIntegralText(data);

			Point2d plotCoord = PickIntegralTextPlotCoord(start, end);

			AddRTFElement(textToAdd, plotCoord, areaPlotId);
		}

		/// <summary>
		/// Commits a dragged range by building an Area plot on the positive curve's axes. Its
		/// positive side reads the same source and columns as the picked curve. Its negative side
		/// is a straight line between the endpoints' y values in Single mode, the same source with
		/// the baseline flag in BaselinedSingle mode, or the second curve's source in Double mode.
		/// Returns the new plot id.
		/// </summary>
		private string newIntegral(Point2d start, Point2d end) {
			double integral = calculateIntegral(start, end);

			AreaCurveType curveType = AreaCurveType.Table; // Set to eliminate compiler warning
			switch (integrationType) {
				case IntegrationType.Single:
					curveType = AreaCurveType.Line;
					break;
				case IntegrationType.BaselinedSingle:
					curveType = AreaCurveType.Baseline;
					break;
				case IntegrationType.Double:
					curveType = AreaCurveType.Table;
					break;
			}

			ReportPlotData integralData = (ReportPlotData)positiveXYCurve.getCustomData();
			DataSet plotValues = integralData.getPlotData();
			string idXAxis = plotValues.getString("xAxis");
			string idYAxis = plotValues.getString("yAxis");

			DataSet integralPlotData = ReportPlotType.Area.CreatePlotData(null, idXAxis, idYAxis,
				AreaCurveType.Table, curveType);
			integralPlotData.setString("name", "Integral");
			integralPlotData.setFloat("rangeStart", start.x);
			integralPlotData.setFloat("rangeEnd", end.x);
			integralPlotData.setBoolean("nameAssembly.showInLegend", false);

			// Set up positive curve from the calculated curve
			ExternalValue source = (ExternalValue)plotValues.getValue("source").Clone();
			integralPlotData.replaceValue(source, "curve.source");
			integralPlotData.setString("curve.xColumn", plotValues.getString("xColumn"));
			integralPlotData.setString("curve.yColumn", plotValues.getString("yColumn"));
			integralPlotData.setBoolean("curve.baseline.subtract",
				plotValues.getRawBoolean("baseline.subtract"));

			// Set the colors from the tool form
			integralPlotData.setInteger("appearance.color", form.positiveColor.Color.ToArgb());
			integralPlotData.setInteger("appearance.negativeColor", form.negativeColor.Color.ToArgb());
			integralPlotData.setInteger("appearance.alpha", form.alpha);

			// Set-up negative curve dependent on the type of integration
			switch (integrationType) {
				case IntegrationType.Single:
					integralPlotData.setFloat("negativeCurve.yLeft", start.y);
					integralPlotData.setFloat("negativeCurve.yRight", end.y);
					break;

				case IntegrationType.BaselinedSingle:
					// Subtracted baseline curve will be used as negative curve
					integralPlotData.replaceValue(plotValues.getValue("source"),
						"negativeCurve.source");
					integralPlotData.setString("negativeCurve.xColumn", plotValues.getString("xColumn"));
					integralPlotData.setString("negativeCurve.yColumn", plotValues.getString("yColumn"));
					integralPlotData.setBoolean("negativeCurve.baseline.subtract", plotValues.getRawBoolean("baseline.subtract"));
					break;
				case IntegrationType.Double:
					// Source curve will be used as negative curve
					ReportPlotData plotDataRefPlot = (ReportPlotData)negativeXYCurve.getCustomData();
					DataSet plotDataRef = plotDataRefPlot.getPlotData();
					integralPlotData.replaceValue(plotDataRef.getValue("source"),
						"negativeCurve.source");
					integralPlotData.setString("negativeCurve.xColumn", plotDataRef.getString("xColumn"));
					integralPlotData.setString("negativeCurve.yColumn", plotDataRef.getString("yColumn"));
					integralPlotData.setBoolean("negativeCurve.baseline.subtract", plotDataRef.getRawBoolean("baseline.subtract"));
					break;
			}
				
			// The "@parent.plots." prefix ties the area plot to the curve it was computed from.
			StringVectorValue idVectorValue = new StringVectorValue();
			idVectorValue.Add("@parent.plots." + integralData.PlotId);
			integralPlotData.replaceValue(idVectorValue, "explicitDependencies");

			GraphManipulator graphManipulator = graphViewElement.getGraphManipulator();
			string id = graphManipulator.addPlotData(integralPlotData);
			graphManipulator.SetSpecifiedName(id, "Integral");

			graphViewElement.buildGraph();
			// With multiple integrals on, the plot is listed and stays removable until Done. With
			// add-to-report on, a label is added and the mode ends; the id was never tracked, so
			// onLeaveMode keeps the plot. Otherwise the plot is a preview that is removed on the
			// next drag or when the mode ends.
			if (form.performMultiple.Checked) {
				idAddedIntegralPlots.Add(id);
				IntegralData integralRecord = new IntegralData(integral, start, end, id);
				integrals.Add(integralRecord);
				string text = createIntegralText(integralRecord);
				form.integralList.Items.Add(text);
			} else if (form.addToReport.Checked) {
				AddIntegralRTF(integral, start, end, id);
				elementContainer.getModeTracker().leaveMode(true);
			} else {
				idAddedIntegralPlots.Add(id);
			}
			
			return id;
		}

		/// <summary>
		/// A new form is built on each entry into the mode; its four options are restored from the
		/// "GraphIntegrator" user settings, with the defaults shown, and form_closed writes them
		/// back.
		/// </summary>
		private void InitToolForm() {
			form = new IntegrateForm(this);
			form.addToReport.Checked = GetUserSettings().Get("AddToReport", true);
			form.performMultiple.Checked = GetUserSettings().Get("PerformMultiple", false);
			form.combineIntegrals.Checked = GetUserSettings().Get("CombineIntegrals", false);
			form.ShowSettings = GetUserSettings().Get("ShowSettings", false);
			form.updateMultiple();
			form.doneButton.Click += new EventHandler(doneButton_click);
			form.cancelButton.Click += new EventHandler(cancelButton_click);
			form.performMultiple.CheckedChanged += new EventHandler(performMultiple_changed);
			form.wantedUnit.Leave += new EventHandler(wantedUnit_leave);
			form.Closing += new CancelEventHandler(form_closing);
			form.Closed += new EventHandler(form_closed);
		}

		#region GaltaVan.UI.IUIMode Members

		/// <summary>
		/// Asks for confirmation only while listed integrals are pending; any answer but Yes keeps
		/// the mode and the list.
		/// </summary>
		public bool canChangeMode() {
			if (integrals.Count > 0) {
				DialogResult answer = MessageBox.Show(BaseUIProvider.MainForm, 
					LabAssistantResources.GetDefaultString("pi_ConfirmPrompt"), 
					LabAssistantCore.ApplicationName, 
					MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
				if (answer != DialogResult.Yes) {
					return false;
				}
			}
			return true;
		}

		#endregion

		/// <summary>
		/// Unsubscribes from the old graph before switching, so only the chosen graph's rebuilds
		/// drive UpdateInteractorCurves. Passing null only drops the subscription, which is why
		/// onLeaveMode clears the containers itself.
		/// </summary>
		private void SetGraphViewElement(GraphViewElement graphViewElement) {
			if (this.graphViewElement != null) {
				this.graphViewElement.GraphRebuilt -= new EventHandler(graphViewElement_GraphRebuilt);
			}
			this.graphViewElement = graphViewElement;
			if (this.graphViewElement != null) {
				plotContainer = graphViewElement.PlotContainer;
				elementContainer = graphViewElement.getElementContainer();
				this.graphViewElement.GraphRebuilt += new EventHandler(graphViewElement_GraphRebuilt);
			}
		}

		/// <summary>
		/// removeIntegrals runs while graphViewElement and form are still set, because it uses
		/// both; only then are the graph and the curves cleared, so the next entry starts with no
		/// curves.
		/// </summary>
		public void onLeaveMode(IUIMode newMode) {
			if (plotContainer != null) {
				plotContainer.SetInteractors(null);
			}

			removeIntegrals(true);
			if (!formClosed) {
				form.Close();
			}
			form = null;
			formClosed = false;

			SetGraphViewElement(null);
			plotContainer = null;
			elementContainer = null;

			positiveXYCurve = null;
			negativeXYCurve = null;
		}

		/// <summary>
		/// A single selected plot is used directly. A selected layout box only fixes the graph, and
		/// picking then accepts curves from that graph alone. Any other selection starts picking on
		/// any graph.
		/// </summary>
		public void onEnterMode(IUIMode previousMode) {
			InitToolForm();

			LayoutObjectInteractor[] interactors = reportEditor.GetSelectedInteractors();
			PlotPart[] plotParts = null;

			// If there is a graph selected, then start using that graph immediately
			if (interactors.Length == 1) {
				GraphPlotLayoutInteractor plotInteractor = interactors[0]
					as GraphPlotLayoutInteractor;
				if (plotInteractor != null) {
					SetGraphViewElement(plotInteractor.getGraphViewElement());
					plotParts = new PlotPart[] { plotInteractor.PlotPart };
				} else {
					LayoutBoxInteractor layoutBoxInteractor = interactors[0] as LayoutBoxInteractor;
					if (layoutBoxInteractor != null) {
						SetGraphViewElement(layoutBoxInteractor.ReportEditElement as GraphViewElement);
					}
				}
			}
			if (plotParts != null && extractCurves(plotParts)) {
				startIntegrating();
				reportEditor.ShowToolForm(form);
			} else {
				updateMsgLabel();
				reportEditor.ShowToolForm(form);
				reportEditor.PickObject(new PickListener(this));
			}
		}

		#region GaltaVan.LabAssistant.UI.Plots.IReportPlotCalculatorMode Members

		/// <summary>
		/// Any graph is accepted until one is chosen, and after that only the same graph.
		/// </summary>
		public bool CanActivateMode(GraphViewElement graphViewElement) {
			return this.graphViewElement == null || graphViewElement == this.graphViewElement;
		}

		/// <summary>
		/// Before startIntegrating has created the interactor, nothing is installed.
		/// </summary>
		public void ActivateMode(GraphViewElement graphViewElement) {
			if (integralInteractor != null) {
				plotContainer.SetInteractors(new IPlotInteractor[] { integralInteractor });
			}
		}

		public void DeactivateMode() {
			plotContainer.SetInteractors(new IPlotInteractor[0]);
		}

		#endregion

		/// <summary>
		/// removeFromPlot false, used by Done, forgets the tracked ids but leaves their plots on
		/// the graph; the id list is emptied in both cases.
		/// </summary>
		private void removeIntegrals(bool removeFromPlot) {
			if (integrals.Count > 0) {
				form.integralList.Items.Clear();
				integrals.Clear();
			}
			if (removeFromPlot) {
				for (int i = 0; i < idAddedIntegralPlots.Count; ++i) {
					string id = (string)idAddedIntegralPlots[i];
					graphViewElement.RemovePlot(id);
				}
			}
			idAddedIntegralPlots.Clear();
		}

		/// <summary>
		/// With a unit, the value is formatted with the "00000. p" pattern and followed by the
		/// unit's RTF symbol; without one, it uses the "00000e" pattern.
		/// </summary>
		private void appendIntegralText(IntegralData data, System.Text.StringBuilder buff) {
			if (wantedUnit != null) {
				NumberConvert.DoubleToString(data.integral, "00000. p", buff);
				buff.Append(wantedUnit.GetRtfSymbolString(false));
			} else {
				NumberConvert.DoubleToString(data.integral, "00000e", buff);
			}
		}

		private string createIntegralText(IntegralData data) {
			System.Text.StringBuilder buff = new System.Text.StringBuilder();
			appendIntegralText(data, buff);
			return buff.ToString();
		}

		/// <summary>
		/// An empty unit box, or a unit that integralUnit cannot convert to, falls back to
		/// integralUnit with multiplier 1.0. When no integral unit could be built, the typed text
		/// is used as it stands with multiplier 1.0. Values already stored in integrals are not
		/// rescaled.
		/// </summary>
		private void updateUnit() {
			if (integralUnit != null) {
				string wantedUnitStr = form.wantedUnit.Text;
				if (wantedUnitStr == null || wantedUnitStr.Length == 0) {
					wantedUnit = integralUnit;
					unitMultiplier = 1.0;
				} else {
					Unit.Conversion conversion = integralUnit.WantUnit(wantedUnitStr);
					if (conversion != null) {
						wantedUnit = conversion.unit;
						unitMultiplier = conversion.multiplier;
					} else {
						wantedUnit = integralUnit;
						unitMultiplier = 1.0;
					}
				}
			} else {
				wantedUnit = Unit.Create(form.wantedUnit.Text);
				unitMultiplier = 1.0;
			}
			if (wantedUnit != null) {
				form.actualUnit.RTF = wantedUnit.GetRtfSymbolString(true);
			}
		}

		// ------------------- Form Events -------------------

		private void doneButton_click(object source, EventArgs e) {
			// With add-to-report on, combined integrals become one label, joined by RTF line
			// breaks and placed at the mean of all endpoints. For example, (0,0)-(2,2) and
			// (4,0)-(6,2) give totalX 12 and totalY 4 over a divisor of 4, so the label goes at
			// (3,1). Without add-to-report the plots are removed. removeIntegrals(false) then
			// untracks the rest, so leaving the mode keeps them.
			if (integrals.Count > 0) {
				if (form.addToReport.Checked) {
					if (form.combineIntegrals.Checked) {
						System.Text.StringBuilder buff = new System.Text.StringBuilder();

						ArrayList areaPlots = new ArrayList();
						double totalX = 0.0;
						double totalY = 0.0;
						for (int i = 0; i < integrals.Count; ++i) {
							IntegralData integral = (IntegralData)integrals[i];
							appendIntegralText(integral, buff);
							if (i + 1 < integrals.Count) {
								buff.Append("\\line\n");
							}
							if (integral.areaPlotId != null) {
								areaPlots.Add(integral.areaPlotId);
							}
							totalX += integral.start.x + integral.end.x;
							totalY += integral.start.y + integral.end.y;
						}
						int numDivisor = integrals.Count * 2;
						Point2d plotCoord = new Point2d(totalX/numDivisor, totalY/numDivisor);
						AddRTFElement(buff.ToString(), plotCoord,
							(string[])areaPlots.ToArray(typeof(string)));
					} else {
						for (int i = 0; i < integrals.Count; ++i) {
							IntegralData data = (IntegralData)integrals[i];
							AddIntegralRTF(data.integral, data.start, data.end, data.areaPlotId);
						}
					}
				} else {
					removeIntegrals(true);
				}
			}
			removeIntegrals(false);
			elementContainer.getModeTracker().leaveMode(true);
		}

		/// <summary>
		/// Leaves the mode with false; the tracked preview plots are not untracked first.
		/// </summary>
		private void cancelButton_click(object source, EventArgs e) {
			elementContainer.getModeTracker().leaveMode(false);
		}

		/// <summary>
		/// The unit text is re-read only when the box loses focus, and only later calculations use
		/// the new multiplier.
		/// </summary>
		private void wantedUnit_leave(object source, EventArgs e) {
			updateUnit();
		}

		/// <summary>
		/// When pending integrals exist and the user declines, the box is re-checked with this
		/// handler detached, so the change does not run this method again. Every other change
		/// deletes the tracked plots.
		/// </summary>
		private void performMultiple_changed(object source, EventArgs e) {
			if (!form.performMultiple.Checked) {
				if (!canChangeMode()) {
					form.performMultiple.CheckedChanged -= new EventHandler(performMultiple_changed);
					form.performMultiple.Checked = true;
					form.performMultiple.CheckedChanged += new EventHandler(performMultiple_changed);
				} else {
					removeIntegrals(true);
				}
			} else {
				removeIntegrals(true);
			}
			form.updateMultiple();
		}

		private UserSettings GetUserSettings() {
			return LabAssistantSettings.GetUserSettings("GraphIntegrator");
		}

		/// <summary>
		/// Cancels closing when the user declines to discard pending integrals.
		/// </summary>
		private void form_closing(object source, CancelEventArgs e) {
			if (!formClosed) {
				e.Cancel = !canChangeMode();
			}
		}

		/// <summary>
		/// Deletes tracked plots and saves the form options. formClosed is set before leaving the
		/// mode so that onLeaveMode skips form.Close.
		/// </summary>
		private void form_closed(object source, EventArgs e) {
			removeIntegrals(true);
			GetUserSettings().Set("AddToReport", form.addToReport.Checked);
			GetUserSettings().Set("PerformMultiple", form.performMultiple.Checked);
			GetUserSettings().Set("CombineIntegrals", form.combineIntegrals.Checked);
			GetUserSettings().Set("ShowSettings", form.ShowSettings);
			formClosed = true;
			reportEditor.ModeTracker.leaveMode(true);
		}

		// ------------------- Builder Events -------------------

		private void UpdateInteractorCurves() {
			// A rebuild can hand out new plot part instances; GetLivePlotPart maps the held curves
			// to the current ones before their data arrays are passed to the interactor. Single
			// mode sets no negative curve.
			positiveXYCurve = (XYCurve)graphViewElement.GetLivePlotPart(positiveXYCurve);
			negativeXYCurve = (XYCurve)graphViewElement.GetLivePlotPart(negativeXYCurve);

			if (positiveXYCurve != null) {
				integralInteractor.setPositiveCurve(positiveXYCurve.getPlotDataArray());
			} else {
				integralInteractor.setPositiveCurve((PlotDataArray)null);
			}
			if (integrationType == IntegrationType.BaselinedSingle) {
				integralInteractor.setNegativeCurve(baselineFunction);
			} else if (integrationType == IntegrationType.Double) {
				integralInteractor.setNegativeCurve(negativeXYCurve != null ? negativeXYCurve.getPlotDataArray() : null);
			}
		}

		/// <summary>
		/// The integral unit is built only when both axis units are known, and updateUnit runs
		/// before the interactor exists, so the first live value already uses the right multiplier.
		/// Interactors are cleared, the new one is built on the positive curve's axis scalers, and
		/// then it is installed.
		/// </summary>
		private void startIntegrating() {
			ScalarAxis xAxis = positiveXYCurve.getXAxis();
			ScalarAxis yAxis = positiveXYCurve.getYAxis();
			string xUnit = getCurveXUnit(positiveXYCurve);
			string yUnit = getCurveYUnit(positiveXYCurve);
			if (xUnit != null && yUnit != null) {
				integralUnit = Unit.MultiplyUnits(yUnit, xUnit, UnitTransform.None);
			}
			updateUnit();

			form.msgLabel.Visible = false;
			form.integralGroup.Visible = true;
			plotContainer.SetInteractors(null);
			integralInteractor = new IntegralInteractor(plotContainer, positiveXYCurve.XAxisScaler,
				positiveXYCurve.YAxisScaler, positiveXYCurve.getPlotDataArray(),
				new Listener(this));
			
			UpdateInteractorCurves();

			plotContainer.SetInteractors(new IPlotInteractor[] { integralInteractor });
		}

		private void graphViewElement_GraphRebuilt(object sender, EventArgs e) {
			UpdateInteractorCurves();
		}

		/// <summary>
		/// Receives the drag callbacks from IntegralInteractor and forwards them to the owning
		/// Integrator.
		/// </summary>
		private class Listener : IIntegralListener {
			private Integrator owner;

			internal Listener(Integrator owner) {
				this.owner = owner;
			}

			#region IIntegralListener Members

			/// <summary>
			/// Unless multiple integrals are on, the previous preview plot is removed as a new drag
			/// starts. The interactor colors are refreshed from the form with its alpha.
			/// </summary>
			public void integrationStarted(Point2d origin) {
				if (!owner.form.performMultiple.Checked) {
					owner.removeIntegrals(true);
				}
				owner.integralInteractor.setPositiveColor(GraphDataSetUtil.
					CreateAlphaColor(owner.form.positiveColor.Color, owner.form.alpha));
				owner.integralInteractor.setNegativeColor(GraphDataSetUtil.
					CreateAlphaColor(owner.form.negativeColor.Color, owner.form.alpha));
				owner.form.integralLabel.RTF = "";
				
			}
			/// <summary>
			/// Swaps the endpoints so that start.x &lt;= end.x: dragging from x=5 back to x=2 is
			/// treated as the range 2 to 5. The preview record has no area plot id.
			/// </summary>
			public void integralChanged(Point2d start, Point2d end) {
				if (start.x > end.x) {
					Point2d tmp = start;
					start = end;
					end = tmp;
				}
				double integralVal = owner.calculateIntegral(start, end);
				string text = owner.createIntegralText(new IntegralData(integralVal, start, end, null));
				owner.form.integralLabel.RTF = text;
			}

			public void integralInvalid() {
				owner.form.integralLabel.RTF = "";
			}

			/// <summary>
			/// Uses the same endpoint ordering as the preview, so the committed value and plot
			/// range match what the label showed.
			/// </summary>
			public void integrationDone(Point2d start, Point2d end) {
				if (start.x > end.x) {
					Point2d tmp = start;
					start = end;
					end = tmp;
				}
				owner.newIntegral(start, end);
			}

			public void integrationCancelled() {
				owner.form.integralLabel.RTF = "";
			}

			#endregion
		}

		/// <summary>
		/// Handles clicks on plots or legend entries while a curve is being picked.
		/// </summary>
		private class PickListener : IPickListener {
			private Integrator owner;

			internal PickListener(Integrator owner) {
				this.owner = owner;
			}

			/// <summary>
			/// Legend entries reach their graph through the legend view element; other interactor
			/// types give null.
			/// </summary>
			private GraphViewElement GetGraphViewElement(LayoutObjectInteractor layoutObjectInteractor) {
				if (layoutObjectInteractor is LegendPlotLayoutInteractor) {
					LegendPlotLayoutInteractor legendInteractor = 
						(LegendPlotLayoutInteractor)layoutObjectInteractor;
					LegendViewElement viewElement = legendInteractor.LegendViewElement;
					return viewElement.GraphViewElement;
				} else if (layoutObjectInteractor is GraphPlotLayoutInteractor) {
					GraphPlotLayoutInteractor plotInteractor = 
						(GraphPlotLayoutInteractor)layoutObjectInteractor;
					return plotInteractor.getGraphViewElement();
				}
				return null;
			}

			/// <summary>
			/// Once a graph is chosen, parts from any other graph are rejected; legend entries
			/// resolve their part by PlotId.
			/// </summary>
			private PlotPart GetPlotPart(LayoutObjectInteractor layoutObjectInteractor) {
				GraphViewElement graphViewElement = GetGraphViewElement(layoutObjectInteractor);
				if (owner.graphViewElement != null && graphViewElement != owner.graphViewElement) {
					return null;
				}

				if (layoutObjectInteractor is LegendPlotLayoutInteractor) {
					LegendPlotLayoutInteractor legendInteractor = 
						(LegendPlotLayoutInteractor)layoutObjectInteractor;
					string plotId = legendInteractor.PlotId;
					PlotPart plotPart = graphViewElement.GetPlotPart(plotId);
					return plotPart;
				} else if (layoutObjectInteractor is GraphPlotLayoutInteractor) {
					GraphPlotLayoutInteractor plotInteractor = 
						(GraphPlotLayoutInteractor)layoutObjectInteractor;
					return plotInteractor.PlotPart;
				}
				return null;
			}

			#region IPickListener Members

			/// <summary>
			/// Only XY curves with data can be picked. After the positive curve is chosen, a curve
			/// must share its axis objects, which is the same test extractCurves applies in Double
			/// mode.
			/// </summary>
			public bool CanPick(LayoutObjectInteractor layoutObjectInteractor) {
				XYCurve curve = GetPlotPart(layoutObjectInteractor) as XYCurve;
				if (curve != null && curve.getPlotDataArray() != null) {
					if (owner.positiveXYCurve != null) {
						if (curve.getXAxis() != owner.positiveXYCurve.getXAxis()
							|| curve.getYAxis() != owner.positiveXYCurve.getYAxis()) {
							return false;
						}
					}
					return true;
				}
				return false;
			}

			/// <summary>
			/// Each click feeds one part into extractCurves, which accumulates curves. If more are
			/// needed, the prompt is updated and picking is re-armed with this same listener.
			/// </summary>
			public void Picked(LayoutObjectInteractor layoutObjectInteractor) {
				PlotPart plotPart = GetPlotPart(layoutObjectInteractor);
				if (plotPart != null) {
					owner.SetGraphViewElement(GetGraphViewElement(layoutObjectInteractor));
					if (owner.extractCurves(new PlotPart[] { plotPart })) {
						owner.startIntegrating();
					} else {
						owner.updateMsgLabel();
						owner.reportEditor.PickObject(this);
					}
				}
			}

			public void Cancelled() {
				// Do nothing
			}

			#endregion
		}

	}

}
