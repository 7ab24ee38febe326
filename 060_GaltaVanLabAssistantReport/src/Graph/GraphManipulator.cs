/*
 * Maintains the layout dataset of a report graph as four child datasets: live axes under
 * data.axes, live plots under data.plots, and the templates that new axes and plots are derived
 * from under template.axes and template.plots. To turn a plot part into a graph plot, getAxis runs
 * for each axis the plot needs. It reuses the best-scoring existing axis of that type, or clones
 * the axis template into a new "axis<N>" key. The source axis scaling is then copied onto any axis
 * that no plot references yet, and the plot is stored under a new "plot<N>" key. Axis references
 * inside plot data are strings with the AxisId heritage, so axis usage is found by scanning the
 * whole plots dataset, and PlotAdded and PlotRemoved subscribers are served by one listener that
 * is attached to the plots dataset only while at least one of them exists.
 */
namespace GaltaVan.LabAssistant.Report.Graph
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.Text;
	using GaltaVan;
	using GaltaVan.Documents;
	using GaltaVan.DataSets;
	using GaltaVan.UI;
	using GaltaVan.Util;
	using GaltaVan.Util.StdMath.Function;
	using GaltaVan.UI.Plots;
	using GaltaVan.LabAssistant.Core;
	using GaltaVan.LabAssistant.UI.Plots;
	using GaltaVan.LabAssistant.DataSets;
	using GaltaVan.LabAssistant.Results;

	/// <summary>
	/// This class manipulates the graph.
	/// </summary>
	public class GraphManipulator : System.IDisposable
	{
		/// <summary>
		/// Width of the default window for new time axes: an absolute-time axis ends at the current
		/// time and starts 600 earlier, a relative-time axis spans 0 to 600, and both store 600 as
		/// rangeLength.
		/// </summary>
		private const double DEFAULT_TIME_RANGE = 600.0;
		/// <summary>
		/// Together with DEFAULT_FROM this gives a new non-time axis the range -1 to 1, whose
		/// length is this value of 2.
		/// </summary>
		private const double DEFAULT_RANGE = 2.0;
		private const double DEFAULT_FROM = -1.0;
		/// <summary>
		/// Prefix of generated axis keys; createAxis appends one more than the largest numeric
		/// suffix already present, so with axis1 and axis3 present the next key is axis4.
		/// </summary>
		private const string DEFAULT_AXIS_NAME = "axis";
		/// <summary>
		/// Prefix of generated plot keys, numbered by addPlotData the same way createAxis numbers
		/// axis keys.
		/// </summary>
		private const string DEFAULT_PLOT_NAME = "plot";

		/// <summary>
		/// Plot template match: No match
		/// </summary>
		public const int MATCH_LEVEL_NONE = 0;

		/// <summary>
		/// Plot template match: Both Q and U differ
		/// </summary>
		public const int MATCH_LEVEL_NO_Q_AND_U = 1;

		/// <summary>
		/// Plot template match: Same as before, same axis preferred
		/// </summary>
		public const int MATCH_LEVEL_NO_Q_AND_U_PREFERENCE = 2;

		/// <summary>
		/// Plot template match: Automatic Q and U
		/// </summary>
		public const int MATCH_LEVEL_CHANGE_Q_AND_U = 3;

		/// <summary>
		/// Plot template match: Automatic Q and U, same axis preferred
		/// </summary>
		public const int MATCH_LEVEL_CHANGE_Q_AND_U_PREFERENCE = 4;

		/// <summary>
		/// Plot template match: Same U
		/// </summary>
		public const int MATCH_LEVEL_UNIT = 5;

		/// <summary>
		/// Plot template match: Same U, same axis preferred
		/// </summary>
		public const int MATCH_LEVEL_UNIT_PREFERENCE = 6;

		/// <summary>
		/// Plot template match: Same Q and U
		/// </summary>
		public const int MATCH_LEVEL_Q_AND_U = 7;

		/// <summary>
		/// Plot template match: Same Q and U, same axis preferred
		/// </summary>
		public const int MATCH_LEVEL_Q_AND_U_PREFERENCE = 8;

		/// <summary>
		/// Weights summed by matchTemplatePlot. Either line weight (256 for the same line type, 128
		/// for a different one) outweighs section-colour agreement (16). A template matching line
		/// type and section colours scores 272, one with another line type but matching section
		/// colours scores 144, and one matching only section colours scores 16.
		/// </summary>
		private const int PLOT_MATCH_SYMBOL_LINE = 256;
		private const int PLOT_MATCH_SYMBOL_DIFFERENT_LINE = 128;
		private const int PLOT_MATCH_SHOW_SECTIONS = 0x10;
		private const int PLOT_MATCH_SHOW_BASELINE = 8;

		#region Data sources

		/// <summary>
		/// Child datasets resolved once in the constructors; axis and plot lookups go through these
		/// references rather than through graphData.
		/// </summary>
		private GaltaVan.DataSets.DataSet graphData;
		private GaltaVan.DataSets.DataSet plotsData;
		private GaltaVan.DataSets.DataSet axesData;
		private GaltaVan.DataSets.DataSet templateAxesData;
		private GaltaVan.DataSets.DataSet templatePlotsData;

		#endregion

		/// <summary>
		/// Non-null exactly while plotsData_ValueChanged is registered on plotsData.ValueChanged,
		/// which lets UpdatePlotsListener avoid adding it twice or removing it when it is absent.
		/// </summary>
		private GaltaVan.DataSets.ValueChangedEventHandler plotsListenerEventHandler = null;

		/// <summary>
		/// Backing delegates for the custom event accessors below; whether either is non-null
		/// decides whether the plots listener is attached.
		/// </summary>
		private PlotIdEventHandler plotAdded = null;
		private PlotIdEventHandler plotRemoved = null;

		/// <summary>
		/// Occurs when a plot has been added
		/// </summary>
		public event GaltaVan.LabAssistant.Report.Graph.PlotIdEventHandler PlotAdded
		{
			// Combines the handler first and then re-evaluates the listener, so the first
			// subscriber of either event causes plotsData to be watched.
			add
			{
				plotAdded += value;
				UpdatePlotsListener();
			}
			// Removes the handler first so that, when this was the last subscriber of both events,
			// UpdatePlotsListener sees both delegates null and detaches.
			remove
			{
				plotAdded -= value;
				UpdatePlotsListener();
			}
		}

		/// <summary>
		/// Occurs when a plot has been removed
		/// </summary>
		public event GaltaVan.LabAssistant.Report.Graph.PlotIdEventHandler PlotRemoved
		{
			// Same accessor pattern as PlotAdded; both events share the single listener on
			// plotsData.
			add
			{
				plotRemoved += value;
				UpdatePlotsListener();
			}
			remove
			{
				plotRemoved -= value;
				UpdatePlotsListener();
			}
		}

		/// <summary>
		/// Attaches the shared handler when either event has subscribers and none is attached, and
		/// detaches it when neither event has any; otherwise it leaves things as they are, so
		/// repeated calls never register it twice.
		/// </summary>
		private void UpdatePlotsListener()
		{
			if (plotRemoved != null || plotAdded != null)
			{
				if (plotsListenerEventHandler == null)
				{
					plotsListenerEventHandler = new GaltaVan.DataSets.ValueChangedEventHandler(plotsData_ValueChanged);
					plotsData.ValueChanged.Add(plotsListenerEventHandler);
				}
			}
			else if (plotsListenerEventHandler != null)
			{
				plotsData.ValueChanged.Remove(plotsListenerEventHandler);
				plotsListenerEventHandler = null;
			}
		}

		/// <summary>
		/// Translates change notifications of the plots dataset into plot events, one per changed
		/// key.
		/// </summary>
		private void plotsData_ValueChanged(Object sender, GaltaVan.DataSets.ValueChangedEventArgs e)
		{
			// Only notifications whose Value is the plots dataset object itself count;
			// notifications for any other dataset are ignored.
			if (e.Value == plotsData)
			{
				DataSet.DataSetChange change = e.ValueChange as DataSet.DataSetChange;
				if (change != null)
				{
					// One notification can batch several changes; each is examined in order and
					// raises its own event.
					for (int i = 0; i < change.NumChanges; ++i)
					{
						DataSet.ChangeData cd = change.GetChange(i);
						// Additions raise PlotAdded with the new plot key; other entries are read
						// as RemovedValue and raise PlotRemoved with the removed key.
						DataSet.AddedValue av = cd as DataSet.AddedValue;
						if (av != null)
						{
							if (plotAdded != null) plotAdded(this, new PlotIdEventArgs(av.Key));
						}
						else
						{
							DataSet.RemovedValue rv = cd as DataSet.RemovedValue;
							if (plotRemoved != null) plotRemoved(this, new PlotIdEventArgs(rv.Key));
						}
					}
				}
			}
		}

		/// <summary>
		/// Wraps an existing graph dataset whose four child datasets must already exist; if a
		/// lookup fails, the error goes to Unexpected.exception and the fields from that lookup
		/// onward stay null.
		/// </summary>
		internal GraphManipulator(GaltaVan.DataSets.DataSet graphData)
		{
			this.graphData = graphData;
			try
			{
				axesData = graphData.getDataSet("data.axes");
				plotsData = graphData.getDataSet("data.plots");
				templateAxesData = graphData.getDataSet("template.axes");
				templatePlotsData = graphData.getDataSet("template.plots");
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Builds an empty graph: no axes or plots, an opaque light grey plot area fill (240, 240,
		/// 240), and one axis template per axis type for createAxis to clone.
		/// </summary>
		public GraphManipulator()
		{
			graphData = new DataSet("GraphLayoutObjectInfo");

			axesData = graphData.addDataSet(null, "data.axes");
			plotsData = graphData.addDataSet(null, "data.plots");
			templateAxesData = graphData.addDataSet(null, "template.axes");
			templatePlotsData = graphData.addDataSet(null, "template.plots");

			graphData.addValue(ReportDataSetUtil.createColorData(Color.FromArgb(255, 240, 240, 240)), "appearance.plotAreaFillColor");

			DataSet xAxis = templateAxesData.addDataSet(null, "xAxis");
			DataSet yAxis = templateAxesData.addDataSet(null, "yAxis");

			initializeAxisData(xAxis, AxisType.X_AXIS);
			initializeAxisData(yAxis, AxisType.Y_AXIS);
		}

		/// <summary>
		/// Writes the full default axis description that createAxis clones; the x and y templates
		/// differ only in axisType and in the angle of the axis label font.
		/// </summary>
		private void initializeAxisData(GaltaVan.DataSets.DataSet axisData, GaltaVan.UI.Plots.AxisType axisType)
		{
			FontDescr font = new FontDescr("Times New Roman", 12);

			axisData.setInteger("axisType", (int)axisType);
			// The y-axis label is drawn rotated by 90, the x-axis label unrotated.
			double labelAngle = axisType == AxisType.X_AXIS ? 0 : 90;

			axisData.setInteger("scaling.scalingType", (int)ScalingType.LINEAR);
			axisData.setInteger("scaling.unitType", (int)AxisUnitType.NO_UNIT);
			axisData.setInteger("scaling.logBase", 2);
			// With both time preferences set to RELATIVE_TIME, createAxis turns an absolute-time
			// request into a relative-time axis and keeps relative-time requests as they are.
			axisData.setInteger("scaling.absoluteTimeScaling", (int)TimeScaling.RELATIVE_TIME);
			axisData.setInteger("scaling.relativeTimeScaling", (int)TimeScaling.RELATIVE_TIME);
			axisData.setInteger("scaling.mergeType", (int)AxisMergeType.NOTHING);
			
			// With this setting, getMatchedAxes and getAxis treat an axis that no plot uses yet as
			// free to adopt the quantity and unit of the next plot.
			axisData.setInteger("quantityAndUnit.quantityAndUnit", (int)QuantityAndUnitSetting.OBTAIN_FROM_FIRST_PLOT);
			axisData.setBoolean("quantityAndUnit.showLeftBottom", true);
			axisData.setBoolean("quantityAndUnit.showMiddle", false);
			axisData.setBoolean("quantityAndUnit.showRightTop", true);
			axisData.addValue(GraphDataSetUtil.createFontData(font, 0, Color.Black), "quantityAndUnit.font");

			axisData.setBoolean("axisLines.showLeftBottom", true);
			axisData.setBoolean("axisLines.showMiddle", false);
			axisData.setBoolean("axisLines.showRightTop", false);
			axisData.setBoolean("axisLines.alternating", true);
			axisData.setInteger("axisLines.middleAxisLinePlacement", (int)PositionSetting.AUTOMATIC);
			axisData.setFloat("axisLines.middleAxisLinePercent", 50.0);
			axisData.setFloat("axisLines.middleAxisLinePosition", 0.0);
			// A null string carrying the AxisId heritage, the same value type that plot data uses
			// for its axis references.
			StringValue middleAxisLineReferenceAxis = new StringValue(null, "AxisId");
			axisData.addValue(middleAxisLineReferenceAxis, "middleAxisLineReferenceAxis");
			axisData.setInteger("axisLines.line.width", 40);
			axisData.addValue(ReportDataSetUtil.createColorData(Color.Black), "axisLines.line.color");

			axisData.setBoolean("axisLabel.useQuantityAndUnitAsLabel", true);
			axisData.setInteger("axisLabel.quantityAndUnitFormat", 0);
			axisData.setString("axisLabel.specifiedAxisLabel", null);
			axisData.setBoolean("axisLabel.showLeftBottom", true);
			axisData.setBoolean("axisLabel.showRightTop", true);
			axisData.addValue(GraphDataSetUtil.createFontData(font, labelAngle, Color.Black), "axisLabel.font");

			axisData.setInteger("majorTicks.numTicks", 7);
			axisData.setInteger("majorTicks.thickness", 10);
			axisData.setInteger("majorTicks.length", 100);
			axisData.setInteger("majorTicks.leftBottomDirection", 1);
			axisData.setInteger("majorTicks.middleDirection", 0);
			axisData.setInteger("majorTicks.rightTopDirection", 1);
			axisData.setBoolean("majorTicks.drawGridLines", false);
			axisData.setInteger("majorTicks.gridLine.width", 10);
			axisData.addValue(ReportDataSetUtil.createColorData(Color.FromArgb(128, 128, 128)), "majorTicks.gridLine.color");

			axisData.setInteger("minorTicks.numTicks", 3);
			axisData.setInteger("minorTicks.thickness", 10);
			axisData.setInteger("minorTicks.length", 50);
			axisData.setInteger("minorTicks.leftBottomDirection", 1);
			axisData.setInteger("minorTicks.middleDirection", 0);
			axisData.setInteger("minorTicks.rightTopDirection", 1);
			axisData.setBoolean("minorTicks.drawGridLines", false);
			axisData.setInteger("minorTicks.gridLine.width", 10);
			axisData.addValue(ReportDataSetUtil.createColorData(Color.FromArgb(128, 128, 128)), "minorTicks.gridLine.color");

			axisData.setInteger("customTicks.thickness", 10);
			axisData.setInteger("customTicks.length", 100);
			axisData.setInteger("customTicks.leftBottomDirection", 1);
			axisData.setInteger("customTicks.middleDirection", 0);
			axisData.setInteger("customTicks.rightTopDirection", 1);
			axisData.setBoolean("customTicks.drawGridLines", false);
			axisData.setInteger("customTicks.gridLine.width", 10);
			axisData.addValue(ReportDataSetUtil.createColorData(Color.FromArgb(128, 128, 128)), "customTicks.gridLine.color");

			axisData.setInteger("majorTickLabels.format", 0);
			axisData.setBoolean("majorTickLabels.useOffset", true);
			axisData.setBoolean("majorTickLabels.hideFactorOne", true);
			axisData.setBoolean("majorTickLabels.hideExponentZero", true);
			axisData.setBoolean("majorTickLabels.usePrefix", true);
			axisData.setBoolean("majorTickLabels.individualOffsetPrefix", true);
			axisData.setInteger("majorTickLabels.maxDigits", 15);
			axisData.setInteger("majorTickLabels.showLeftBottom", 2);
			axisData.setInteger("majorTickLabels.showMiddle", 0);
			axisData.setInteger("majorTickLabels.showRightTop", 2);
			axisData.addValue(GraphDataSetUtil.createFontData(font, 0, Color.Black), "majorTickLabels.font");
			axisData.setBoolean("majorTickLabels.useDifferentOffsetOrientation", false);
			axisData.setFloat("majorTickLabels.offsetOrientation", 0.0);

			axisData.setBoolean("customTickLabels.showLeftBottom", true);
			axisData.setBoolean("customTickLabels.showMiddle", false);
			axisData.setBoolean("customTickLabels.showRightTop", true);
			axisData.addValue(GraphDataSetUtil.createFontData(font, 0, Color.Black), "customTickLabels.font");
		}

		/// <summary>
		/// Returns the live dataset, so changes made by callers affect this graph directly.
		/// </summary>
		public GaltaVan.DataSets.DataSet getGraphData()
		{
			return graphData;
		}

		/// <summary>
		/// getDataSet is not guarded here, so a missing appearance entry reaches the caller as
		/// DataSetException.
		/// </summary>
		public GaltaVan.DataSets.DataSet getAppearanceData()
		{
			return graphData.getDataSet("appearance");
		}

		/// <summary>
		/// Returns the set of plots currently displayed in the graph.
		/// </summary>
		/// <returns>a dataset containing the plot data.</returns>
		internal GaltaVan.DataSets.DataSet getPlotsData()
		{
			return plotsData;
		}

		/// <summary>
		/// Retrieves a series of plot IDs. A plot ID identifies a plot currently displayed
		/// in the <code>Graph</code> and can be used to retrieve the corresponding
		/// dataset using <seealso cref="getPlotData"/>.
		/// </summary>
		/// <returns>a series of plot IDs.</returns>
		internal string[] GetPlotIds()
		{
			// Keys come back in dataset order, which addPlotData, ReAddPlot and
			// setPredefinedValuePlot influence by inserting at chosen positions.
			return plotsData.getKeys();
		}

		internal GaltaVan.DataSets.DataSet getAxesData()
		{
			return axesData;
		}

		/// <summary>
		/// Returns null instead of throwing when no axis has this id.
		/// </summary>
		public ReportAxisData getAxisData(string axisId)
		{
			try
			{
				return new ReportAxisData(axisId, axesData.getDataSet(axisId));
			}
			catch (DataSetException)
			{
				// The entry does not exist. That is, the axis is inactive.
			}
			return null;
		}

		/// <summary>
		/// Maps the stored axisType integer to its ReportAxisType; returns null when the axis or
		/// its axisType entry is missing.
		/// </summary>
		public ReportAxisType getAxisType(string axisId)
		{
			try
			{
				int axisType = axesData.getDataSet(axisId).getRawInteger("axisType");
				return ReportAxisType.getAxisTypeWithId(axisType);
			}
			catch (DataSetException)
			{
			}
			return null;
		}

		/// <summary>
		/// Retrieves a series of axis IDs. An axis ID identifies an axis in the displayed <code>Graph</code> 
		/// and can be used to retrieve the corresponding dataset using <seealso cref="getAxisData"/>.
		/// </summary>
		/// <returns> a series of axis IDs.</returns>
		public string[] GetAxisIds()
		{
			return axesData.getKeys();
		}

		/// <summary>
		/// Throws DataSetException when plotType is absent; the public overload turns that into
		/// null.
		/// </summary>
		private ReportPlotType getPlotType(GaltaVan.DataSets.DataSet plotData)
		{
			PlotType plotType = (PlotType)plotData.getRawInteger("plotType");
			return ReportPlotType.getPlotTypeWithId(plotType);
		}

		public ReportPlotType getPlotType(string plotId)
		{
			try
			{
				return getPlotType(plotsData.getDataSet(plotId));
			}
			catch (DataSetException)
			{
			}
			return null;
		}

		/// <summary>
		/// Walks the dataset depth first, descending into nested datasets, and reports whether any
		/// string with AxisId heritage equals axisId; a plot whose xAxis is "axis2" makes the call
		/// with "axis2" return true.
		/// </summary>
		private bool isPlotUsingAxis(GaltaVan.DataSets.DataSet data, string axisId)
		{
			// The using block disposes the enumerator also on the early returns below.
			using(KeyEnumerator enumerator = data.enumerateKeys())
			{
				try
				{
					while (enumerator.hasMoreKeys())
					{
						string key = enumerator.nextKey();
						Value value = data.getValue(key);
						if (value is DataSet)
						{
							if (isPlotUsingAxis((DataSet)value, axisId))
								return true;
						}
						else if (value is StringValue)
						{
							Heritage heritage = value.getHeritage();
							if (heritage != null && heritage.isInstanceOf("AxisId") && StringUtilities.Equals(((StringValue)value).Get(), axisId))
								return true;
						}
					}
				}
				catch (DataSetException e)
				{
					// A read error is reported and the scan ends with false.
					Unexpected.exception(e);
				}
			}
			return false;
		}

		/// <summary>
		/// Searches all plots at once, so the result tells whether any plot references the axis,
		/// not which one.
		/// </summary>
		public bool isPlotUsingAxis(string axisId)
		{
			return isPlotUsingAxis(plotsData, axisId);
		}

		/// <summary>
		/// True as soon as one id is referenced; an empty array gives false.
		/// </summary>
		public bool isPlotUsingAxis(string[] axisIds)
		{
			for (int i = 0; i < axisIds.Length; i++)
			{
				if (isPlotUsingAxis(axisIds[i]))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Fixed policy: because this returns SAME_UNIT, getMatchedAxes reaches only its SAME_UNIT
		/// branch among the axis-use cases.
		/// </summary>
		public AxisUse getAxisUse()
		{
			return GaltaVan.LabAssistant.Report.Graph.AxisUse.SAME_UNIT;
		}

		/// <summary>
		/// Constructs a name for a specified axis.
		/// </summary>
		/// <param name="axisId">the id for the axis for which a name should be constructed</param>
		/// <param name="includeAxisType"> if true, the axis type should be included in the name</param>
		/// <returns>a name for the specified axis</returns>		
		public string getAxisName(string axisId, bool includeAxisType)
		{
			// Builds a display name from axis type, quantity, unit and scaling type using resource
			// format strings. The read lock is held for the whole lookup and released in finally,
			// and a missing axis or entry makes the method return null.
			AcquiredLock axesLock = axesData.Lock(LockType.READ);
			try
			{
			try
			{
				GaltaVan.DataSets.DataSet axisData = axesData.getDataSet(axisId);
				AxisType axisType = (AxisType)axisData.getRawInteger("axisType");
				// Any axis type other than X_AXIS is named with the y-axis text.
				string xy = (axisType == AxisType.X_AXIS) ? LabAssistantResources.GetDefaultString("xAxis") : LabAssistantResources.GetDefaultString("yAxis");

				ScalingType scalingType = (ScalingType)axisData.getRawInteger("scaling.scalingType");
				string linLog = "";
				bool showScalingType = true;
				// Scaling types other than logarithmic fall back to the linear text.
				switch(scalingType)
				{
					case ScalingType.LINEAR:
					default:
						linLog = LabAssistantResources.GetDefaultString("linear");
						break;
					case ScalingType.LOGARITHMIC:
						linLog = LabAssistantResources.GetDefaultString("logarithmic");
						break;
				}

				// Compute the return value
				QuantityAndUnitSetting quantityAndUnitSetting = (QuantityAndUnitSetting)axisData.getRawInteger("quantityAndUnit.quantityAndUnit");
				// showScalingType is never cleared, so this choice depends only on whether the
				// quantity-and-unit setting is NONE.
				if (showScalingType && quantityAndUnitSetting != QuantityAndUnitSetting.NONE)
				{
					string quantity = axisData.getString("quantityAndUnit.quantity");
					string unit = axisData.getString("quantityAndUnit.unit");
					if (includeAxisType)
					{
						string axisText = LabAssistantResources.GetDefaultString("re_axisName");
						// The format with type receives axis type, quantity, unit and scaling text
						// in that order; the other formats get the same values minus those they
						// omit.
						return String.Format(axisText, new object[] {xy, quantity, unit, linLog});
					}
					else
					{
						string axisText = LabAssistantResources.GetDefaultString("re_axisNameNoType");
						return String.Format(axisText, new object[] {quantity, unit, linLog});
					}
				}
				else
				{
					if (includeAxisType)
					{
						string axisText = LabAssistantResources.GetDefaultString("re_axisNameNoQandU");
						return String.Format(axisText, new object[] {xy, linLog});
					}
					else
					{
						string axisText = LabAssistantResources.GetDefaultString("re_axisNameNoQandUandType");
						return String.Format(axisText, new object[] {linLog});
					}
				}
			}
			catch (DataSetException)
			{
			}
			}
			finally
			{
				axesLock.Unlock();
			}
			return null;
		}

		/// <summary>
		/// Creates a new axis from the axis template and adds it to the axes of the graph.
		/// </summary>
		/// <param name="axisType">the type of the axis to create</param>
		/// <param name="quantity">the quantity of the axis, null for no quantity</param>
		/// <param name="unit">the unit of the axis, null for no unit</param>
		/// <param name="absoluteTime">if true, the axis shows absolute time</param>
		/// <returns> an id identifying the new axis in the dataset.</returns>
		public string createAxis(AxisType axisType, string quantity, string unit, bool absoluteTime)
		{
			// Null quantity or unit become empty strings, so the Equals calls below always have a
			// receiver.
			if (quantity == null)
				quantity = "";
			if (unit == null)
				unit = "";

			string templateKey;
			if (axisType == AxisType.X_AXIS)
				templateKey = "xAxis";
			else
				templateKey = "yAxis";

			try
			{
				DataSet templateData = templateAxesData.getDataSet(templateKey);
				// Without an explicit absolute-time request, a relative-time axis is assumed only
				// for the units "s" and "hour", matched exactly.
				bool relativeTime = !absoluteTime && (unit.Equals("s") || unit.Equals("hour"));
				// The template's time preferences can downgrade the request: absolute may become
				// relative or plain, and relative may become plain. With the default templates an
				// absolute request ends as a relative-time axis from 0 to 600.
				if (absoluteTime)
				{
					switch ((TimeScaling)templateData.getRawInteger("scaling.absoluteTimeScaling"))
					{
						case TimeScaling.ABSOLUTE_TIME:
						    break;
						case TimeScaling.RELATIVE_TIME:
						    absoluteTime = false;
						    relativeTime = true;
						    break;
						case TimeScaling.NORMAL:
						    absoluteTime = false;
						    break;
					}
				}
				else if (relativeTime)
				{
					switch ((TimeScaling)templateData.getRawInteger("scaling.relativeTimeScaling"))
					{
						case TimeScaling.RELATIVE_TIME:
						    break;
						case TimeScaling.NORMAL:
						    relativeTime = false;
						    break;
					}
				}
				

				// Works on a clone so the template stays unchanged, then drops the template-only
				// keys that a live axis does not carry.
				DataSet data = (DataSet)templateData.Clone();
				data.removeValue("scaling.absoluteTimeScaling");
				data.removeValue("scaling.relativeTimeScaling");
				data.removeValue("axisLines.alternating");
				// rescale is stored as the StandardAutoscale value minus one, the convention
				// TransferSourceAxisScaling also uses; x axes get EXACT and y axes get
				// EXACT_BASELINE_ZERO.
				data.setInteger("scaling.rescale", ((int)((axisType == AxisType.X_AXIS) ? (StandardAutoscale.EXACT) : StandardAutoscale.EXACT_BASELINE_ZERO)) - 1);
				data.setInteger("scaling.mergeType", (int)AxisMergeType.NOTHING);
				if (absoluteTime || relativeTime)
				{
					if (absoluteTime)
					{
						// The absolute window ends at the current absolute time, so it shows the
						// last 600 before creation.
						double now = AbsTime.GetDoubleAbsoluteTime();
						data.setFloat("scaling.rangeTo", now);
						data.setFloat("scaling.rangeFrom", now - DEFAULT_TIME_RANGE);
						data.setInteger("scaling.scalingType", (int)ScalingType.LINEAR);
						data.setInteger("scaling.unitType", (int)AxisUnitType.ABSOLUTE_TIME);
					}
					else
					{
						data.setFloat("scaling.rangeFrom", 0.0);
						data.setFloat("scaling.rangeTo", DEFAULT_TIME_RANGE);
						data.setInteger("scaling.scalingType", (int)ScalingType.LINEAR);
						data.setInteger("scaling.unitType", (int)AxisUnitType.RELATIVE_TIME);
					}
					data.setFloat("scaling.rangeLength", DEFAULT_TIME_RANGE);
					// Time axes always get the localized "time" quantity; the unit stays "hour"
					// only when requested and otherwise becomes "s", absolute time included.
					data.setString("quantityAndUnit.quantity", LabAssistantResources.GetDefaultString("time"));
					if (unit.Equals("hour"))
						data.setString("quantityAndUnit.unit", unit);
					else
						data.setString("quantityAndUnit.unit", "s");

				}
				else
				{
					data.setFloat("scaling.rangeLength", DEFAULT_RANGE);
					data.setFloat("scaling.rangeFrom", DEFAULT_FROM);
					data.setFloat("scaling.rangeTo", 1.0);
					data.setString("quantityAndUnit.quantity", quantity);
					data.setString("quantityAndUnit.unit", unit);
				}
				data.setBoolean("scaling.allowInteractiveRescale", true);

				// Finds the largest numeric suffix among keys starting with the axis prefix; keys
				// such as "axis" or "axisX" fail to parse and are skipped by the empty catch.
				KeyEnumerator enumerator = axesData.enumerateKeys();
				int maxAxisIndex = 0;
				while (enumerator.hasMoreKeys())
				{
					string key = enumerator.nextKey();
					if (key.StartsWith(DEFAULT_AXIS_NAME))
					{
						try
						{
							int index = Int32.Parse(key.Substring(DEFAULT_AXIS_NAME.Length));
							if (index > maxAxisIndex)
								maxAxisIndex = index;
						}
						catch (Exception)
						{
						}
					}
				}
				// Numbers are not reused: with axis1 and axis3 present the new key is axis4, even
				// after axis2 was removed.
				string axisKey = DEFAULT_AXIS_NAME + (maxAxisIndex + 1);
				axesData.addValue(data, axisKey);
				return axisKey;
			}
			catch (DataSetException e)
			{
				// If the template lookup fails, the error is reported, null is returned and no
				// axis is added.
				Unexpected.exception(e);
			}
			return null;
		}

		/// <summary>
		/// Returns the matched axes of the requested type. The match level indicates how good the match is. This
		/// is for a future improved axis matching algorithm.
		/// </summary>
		/// <param name="quantity">the quantity, i.e., "Soot mass fraction"</param>
		/// <param name="unit">the unit, i.e., "mg/kg"</param>
		/// <returns> a series of axis IDs.</returns>
		public MatchedAxis[] getMatchedAxes(AxisType axisType, string quantity, string unit, string preferenceAxis, bool time)
		{
			// Scores the existing axes of the given type against quantity and unit; only axes
			// scoring above MATCH_LEVEL_NONE are returned, in dataset order and unsorted.
			if (quantity == null)
				quantity = "";
			if (unit == null)
				unit = "";

			// A time request is compared as the localized "time" quantity with unit "s", the
			// values createAxis writes for time axes unless "hour" was asked for.
			if (time)
			{
				quantity = LabAssistantResources.GetDefaultString("time");
				unit = "s";
			}

			ArrayList matches = new ArrayList();
			// Read lock for the whole scan; the enumerator is disposed in the inner finally and
			// the lock is released in the outer one.
			AcquiredLock axesLock = axesData.Lock(LockType.READ);
			try
			{
			try
			{
				KeyEnumerator enumerator = axesData.enumerateKeys();
				AxisUse axisUse = getAxisUse();
				try
				{
				while (enumerator.hasMoreKeys())
				{
					string key = enumerator.nextKey();
					DataSet axisData = axesData.getDataSet(key);
					if (axisData.getRawInteger("axisType") == (int)axisType)
					{
						QuantityAndUnitSetting setting = (QuantityAndUnitSetting)axisData.getRawInteger("quantityAndUnit.quantityAndUnit");
						string axisQuantity = axisData.getString("quantityAndUnit.quantity");
						string axisUnit = axisData.getString("quantityAndUnit.unit");
						bool preference = key.Equals(preferenceAxis);
						bool matchedQAndUAlways = false;
						bool matchedUnitAlways = false;
						bool matchedQAndUAlwaysIfPlotsDefined = false;
						// An axis without quantity and unit fits only requests that also have no
						// quantity.
						if (setting == QuantityAndUnitSetting.NONE)
						{
							matchedQAndUAlways = quantity.Length == 0;
							matchedUnitAlways = quantity.Length == 0;
						}
						else if (setting == QuantityAndUnitSetting.USE_SPECIFIED)
						{
							matchedQAndUAlways = quantity.Equals(axisQuantity);
							matchedUnitAlways = unit.Equals(axisUnit);
						}
						else if (setting == QuantityAndUnitSetting.OBTAIN_FROM_FIRST_PLOT)
						{
							// Besides exact comparison, an axis with this setting that no plot
							// uses yet is marked adoptable, since getAxis will rewrite its
							// quantity and unit.
							matchedQAndUAlways = quantity.Equals(axisQuantity);
							matchedUnitAlways = unit.Equals(axisUnit);
							// This rescans all plots once for every candidate axis.
							matchedQAndUAlwaysIfPlotsDefined = (!isPlotUsingAxis(key));
						}
						// Each branch below only raises matchLevel. With SAME_UNIT, an adoptable
						// axis gets 3, or 4 when it is preferenceAxis; if its unit also equals the
						// request it rises to 5 or 6; an axis in use with another unit stays at 0
						// and is dropped.
						int matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_NONE;
						if (matchedQAndUAlwaysIfPlotsDefined)
						{
							if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_CHANGE_Q_AND_U)
								matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_CHANGE_Q_AND_U;
							if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_CHANGE_Q_AND_U_PREFERENCE)
								if (preference)
									matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_CHANGE_Q_AND_U_PREFERENCE;
						}
						if (axisUse == AxisUse.ALWAYS)
						{
							if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_NO_Q_AND_U)
								matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_NO_Q_AND_U;
							if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_NO_Q_AND_U_PREFERENCE)
								if (preference)
									matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_NO_Q_AND_U_PREFERENCE;
						}
						else if (axisUse == AxisUse.SAME_QUANTITY_AND_UNIT)
						{
							if (matchedQAndUAlways && matchedUnitAlways)
							{
								if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_Q_AND_U)
									matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_Q_AND_U;
								if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_Q_AND_U_PREFERENCE)
									if (preference)
										matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_Q_AND_U_PREFERENCE;
							}
						}
						else if (axisUse == AxisUse.SAME_UNIT)
						{
							if (matchedUnitAlways)
							{
								if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_UNIT)
									matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_UNIT;
								if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_UNIT_PREFERENCE)
									if (preference)
										matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_UNIT_PREFERENCE;
							}
						}
						else if (axisUse == AxisUse.COMPATIBLE_UNIT)
						{
							if (matchedUnitAlways)
							{
								if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_UNIT)
									matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_UNIT;
								if (matchLevel < GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_UNIT_PREFERENCE)
									if (preference)
										matchLevel = GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_UNIT_PREFERENCE;
							}
						}
						// Axes that fit in no way are left out, so an empty result tells getAxis
						// to create an axis.
						if (matchLevel > GaltaVan.LabAssistant.Report.Graph.GraphManipulator.MATCH_LEVEL_NONE)
							matches.Add(new MatchedAxis(key, matchLevel));
					}
				}
				}
				finally
				{
					enumerator.Dispose();
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			}
			finally
			{
				axesLock.Unlock();
			}
			return (MatchedAxis[])matches.ToArray(typeof(MatchedAxis));
		}
		
		/// <summary>
		/// Chooses, defines and returns the axis with the specified axis type. If possible, an existing
		/// axis matching the current plot distribution and with the specified axis type is chosen.
		/// </summary>
		/// <param name="axisType"> the specified axis type.</param>
		/// <param name="quantity"> the quantity to match, for example "Soot mass fraction", null for no quantity</param>
		/// <param name="unit"> the unit to match, for example "mg/kg", null for no unit</param>
		/// <returns> an ID identifying the chosen axis within this <code>Graph</code>.</returns>
		public string getAxis(AxisType axisType, string quantity, string unit, string preferenceAxis, bool absoluteTime)
		{
			// Normalizes the inputs the same way getMatchedAxes does before asking it for
			// candidates.
			if (quantity == null)
				quantity = "";
			if (unit == null)
				unit = "";

			if (absoluteTime)
			{
				quantity = LabAssistantResources.GetDefaultString("time");
				unit = "s";
			}

			AcquiredLock axesLock = axesData.Lock(LockType.READ);
			try
			{
			try
			{
				// absoluteTime is passed as the time flag, so matching uses the same time quantity
				// and unit set just above.
				MatchedAxis[] matchedAxes = getMatchedAxes(axisType, quantity, unit, preferenceAxis, absoluteTime);
				if (matchedAxes.Length > 0)
				{
					// Picks the highest level; because the comparison is strict, ties go to the
					// earlier candidate, so levels 5, 6, 6 choose the second axis.
					int matchLevel = 0;
					string matchId = null;
					for (int i = 0; i < matchedAxes.Length; i++)
					{
						if (matchedAxes[i].matchLevel > matchLevel)
						{
							matchLevel = matchedAxes[i].matchLevel;
							matchId = matchedAxes[i].axisId;
						}
					}
					DataSet axis = axesData.getDataSet(matchId);
					QuantityAndUnitSetting setting = (QuantityAndUnitSetting)axis.getRawInteger("quantityAndUnit.quantityAndUnit");
					// An axis that takes quantity and unit from its first plot and has no plot yet
					// is rewritten to the request, so the plot about to be added defines it.
					bool constantlyModified = setting == QuantityAndUnitSetting.OBTAIN_FROM_FIRST_PLOT && !isPlotUsingAxis(matchId); 
					// Write lock on the axis dataset, taken inside the read lock on axesData and
					// released in finally.
					AcquiredLock axisLock = axis.Lock(LockType.WRITE);
					try
					{
						if (constantlyModified)
						{
							axis.setString("quantityAndUnit.quantity", quantity);
							axis.setString("quantityAndUnit.unit", unit);
							if (absoluteTime)
							{
								axis.setInteger("scaling.scalingType", (int)ScalingType.LINEAR);
								// For absolute time the axis becomes linear; a unitType already
								// RELATIVE_TIME is kept, and anything else becomes ABSOLUTE_TIME.
								if (!axis.isDefined("scaling.unitType") || axis.getRawInteger("scaling.unitType") != (int)AxisUnitType.RELATIVE_TIME)
									axis.setInteger("scaling.unitType", (int)AxisUnitType.ABSOLUTE_TIME);
							}
							else
							{
								// Otherwise unit "s" gives RELATIVE_TIME; other units give
								// NORMAL_UNIT only when majorTickLabels.usePrefix is explicitly
								// false, and NO_UNIT in all remaining cases.
								AxisUnitType unitType = AxisUnitType.NO_UNIT;
								if (unit == "s")
									unitType = AxisUnitType.RELATIVE_TIME;
								else
								{
									BooleanValue usePrefix = axis.getValueWeak("majorTickLabels.usePrefix") as BooleanValue;
									if (usePrefix != null && usePrefix.Get().booleanValue() == false)
									{
										unitType = AxisUnitType.NORMAL_UNIT;
									}
								}
								
								axis.setInteger("scaling.unitType", (int)unitType);
							}
						}
					}
					finally
					{
						axisLock.Unlock();
					}
					return matchId;
				}
				else
				{
					// With no candidate, a new axis is cloned from the template, which applies its
					// own time-preference handling.
					return createAxis(axisType, quantity, unit, absoluteTime);
				}
			}
			catch (DataSetException e)
			{
				// Errors are reported and null is returned as the axis id.
				Unexpected.exception(e);
			}
			}
			finally
			{
				axesLock.Unlock();
			}
			return null;
		}

		/// <summary>
		/// Removes only the axis entry; plots that still hold its id are left unchanged, and
		/// isPlotUsingAxis tells whether any do.
		/// </summary>
		public void RemoveAxis(string idAxis)
		{
			axesData.removeValue(idAxis);
		}

		// Match level -1 means no match.
		private int matchTemplatePlot(GaltaVan.UI.Plots.XYCurveInfo info, GaltaVan.DataSets.DataSet templatePlotData)
		{
			// Scores a template plot for an XY curve by adding the weights below to this base;
			// non-LineScatter templates return -1 and so lose to every LineScatter template.
			int matchLevel = 0; // Means the plot matches, but less than any other template plot

			// Examine plot type
			if (templatePlotData.getRawInteger("plotType") != (int)PlotType.LineScatter)
				return -1;

			// A missing symbol counts as no symbol.
			bool symbolPresent = info.curveAppearance.symbol != null && info.curveAppearance.symbol.Type != SymbolType.None;
			bool templateSymbolPresent = templatePlotData.getRawInteger("symbol.type") != SymbolType.None;
			bool linePresent = info.curveAppearance.dataConnect != GaltaVan.UI.Plots.DataConnect.None;
			bool templateLinePresent = templatePlotData.getRawInteger("appearance.lineType") != GaltaVan.UI.Plots.DataConnect.None;

			// Examine symbol/line status
			if (symbolPresent == templateSymbolPresent && linePresent == templateLinePresent)
			{
				// The line weight is added only when symbol and line presence both agree; when
				// neither draws a line, that agreement adds nothing.
				if (linePresent) // Both present because of above equality
				{
					// Examine dataConnect
					if (info.curveAppearance.dataConnect == templatePlotData.getRawInteger("appearance.lineType"))
						matchLevel += PLOT_MATCH_SYMBOL_LINE;
					else
						matchLevel += PLOT_MATCH_SYMBOL_DIFFERENT_LINE;
				}
			}

			// Examine section colors
			if (info.plotDataArray is SectionizedTablePlotDataArray)
			{
				// Section colours score when they suit the data: sectionized table data wants a
				// template that uses section colours, and any other data wants one that does not.
				if (templatePlotData.getRawBoolean("appearance.useSectionColors"))
				    matchLevel += PLOT_MATCH_SHOW_SECTIONS;
			}
			else if (!templatePlotData.getRawBoolean("appearance.useSectionColors"))
			    matchLevel += PLOT_MATCH_SHOW_SECTIONS;

			return matchLevel;
		}

		/// <summary>
		/// Returns the best-scoring template for the given matcher, with ties going to the first in
		/// enumeration order; a score of -1 never wins, since the start level is -1 as well.
		/// Returns null when no template scores or a dataset error occurs.
		/// </summary>
		internal DataSet findTemplatePlotData(PlotTemplateMatcher matcher)
		{
			try
			{
				DataSet resultTemplatePlotData = null;
				int resultLevel = -1;

				KeyEnumerator enumerator = templatePlotsData.enumerateKeys();
				while (enumerator.hasMoreKeys())
				{
					string key = enumerator.nextKey();
					DataSet templatePlotData = templatePlotsData.getDataSet(key);
					int curLevel = matcher.matchTemplatePlot(templatePlotData);
					if (curLevel > resultLevel)
					{
						resultLevel = curLevel;
						resultTemplatePlotData = templatePlotData;
					}
				}

				if (resultTemplatePlotData != null)
				{
					// useCount is 0 on the first selection and grows by one with each later one;
					// extractColor uses it as colour index, so successive plots from one template
					// take colours 0, 1, 2 and so on.
					if (resultTemplatePlotData.exists("useCount"))
						resultTemplatePlotData.setInteger("useCount", resultTemplatePlotData.getRawInteger("useCount") + 1);
					else
						resultTemplatePlotData.setInteger("useCount", 0);
				}

				return resultTemplatePlotData;
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			return null;
		}

		/// <summary>
		/// Same selection as the matcher overload, but scored by matchTemplatePlot and without a
		/// catch, so dataset errors reach the caller.
		/// </summary>
		private GaltaVan.DataSets.DataSet findTemplatePlotData(GaltaVan.UI.Plots.XYCurveInfo info)
		{
			GaltaVan.DataSets.DataSet resultTemplatePlotData = null;
			int resultLevel = -1;

			KeyEnumerator enumerator = templatePlotsData.enumerateKeys();
			while (enumerator.hasMoreKeys())
			{
				string key = enumerator.nextKey();
				GaltaVan.DataSets.DataSet templatePlotData = templatePlotsData.getDataSet(key);
				int curLevel = matchTemplatePlot(info, templatePlotData);
				if (curLevel > resultLevel)
				{
					resultLevel = curLevel;
					resultTemplatePlotData = templatePlotData;
				}
			}

			if (resultTemplatePlotData != null)
			{
				if (resultTemplatePlotData.exists("useCount"))
					resultTemplatePlotData.setInteger("useCount", resultTemplatePlotData.getRawInteger("useCount") + 1);
				else
					resultTemplatePlotData.setInteger("useCount", 0);
			}

			return resultTemplatePlotData;
		}

		/// <summary>
		/// Writes one colour into plotData under key: the template's colour entry at its useCount,
		/// or defaultColor when there is no template or no entry for the key.
		/// </summary>
		private void extractColor(DataSet plotData, DataSet templatePlotData, string key, Color defaultColor)
		{
			Color color = defaultColor;
			if (templatePlotData != null && templatePlotData.exists(key))
			{
				ColorInfo info = new ColorInfo(templatePlotData.getValue(key));
				int index = 0;
				if (templatePlotData.exists("useCount"))
					index = templatePlotData.getRawInteger("useCount");
				color = info.getColor(index, defaultColor);
			}

			ReportDataSetUtil.setColorData(plotData, color, key);
		}
		
		public enum AddDestination
		{
			Front,	// Add at the end
			Back	// Insert at index 0
		};

		/// <summary>
		/// Stores plotData under a key one above the largest numeric "plot" suffix, so plot1 and
		/// plot4 present give plot5; Back inserts at position 0 and Front appends, which sets the
		/// plot's place in GetPlotIds.
		/// </summary>
		internal string addPlotData(GaltaVan.DataSets.DataSet plotData, AddDestination addDestination)
		{
			KeyEnumerator enumerator = plotsData.enumerateKeys();
			int maxPlotIndex = 0;
			while (enumerator.hasMoreKeys())
			{
				string key = enumerator.nextKey();
				if (key.StartsWith(DEFAULT_PLOT_NAME))
				{
					try
					{
						int index = Int32.Parse(key.Substring(DEFAULT_PLOT_NAME.Length));
						if (index > maxPlotIndex)
							maxPlotIndex = index;
					}
					catch (Exception)
					{
					}
				}
			}
			string plotKey = DEFAULT_PLOT_NAME + (maxPlotIndex + 1);
			if (addDestination == AddDestination.Back)
			{
                plotsData.insertValueAt(plotData, plotKey, 0);
			}
			else
            { 
                plotsData.addValue(plotData, plotKey);
			}
			// Returns the key so callers can address the plot; PlotAdded subscribers learn of it
			// through plotsData_ValueChanged when the dataset reports the addition.
			return plotKey;
		}

		internal string addPlotData(GaltaVan.DataSets.DataSet plotData)
		{
			return addPlotData(plotData, AddDestination.Front);
		}

		/// <summary>
		/// Appends the plot under a generated key, as AddDestination.Front.
		/// </summary>
		public string AddPlotData(ReportPlotData plotData)
		{
			string plotId = addPlotData(plotData.getPlotData());
			return plotId;
		}
		
		/// <summary>
		/// Removes a specified plot from the underlying dataset.
		/// </summary>
		/// <param name="plotId"> specifies which plot to remove.</param>
		public void removePlot(string plotId)
		{
		    // Removes the plot entry; the axes it used stay in place.
		    plotsData.removeValue(plotId);
		}

		/// <summary>
		/// Moves an existing plot to the start or the end while keeping its key; since this is a
		/// removal followed by an addition, listeners see both.
		/// </summary>
		internal void ReAddPlot(String plotId, AddDestination dest)
		{
			DataSet plotData = getPlotData(plotId);
			plotsData.removeValue(plotId);
			if (dest == AddDestination.Back)
			{
				plotsData.insertValueAt(plotData, plotId, 0);
			}
			else
			{
				plotsData.addValue(plotData, plotId);
			}
		}

		/// <summary>
		/// Only stores the name; UpdatePlotName copies it into name when assembled naming is off.
		/// </summary>
		public void SetSpecifiedName(string plotId, string name)
		{
			GaltaVan.DataSets.DataSet plotData = plotsData.getDataSet(plotId);
			plotData.setString("nameAssembly.specifiedName", name);
		}

		public void SetShowInLegend(string plotId, bool showInLegend)
		{
			GaltaVan.DataSets.DataSet plotData = plotsData.getDataSet(plotId);
			plotData.setBoolean("nameAssembly.showInLegend", showInLegend);
		}

		/// <summary>
		/// Switches the plot to its specified name; the visible name follows on the next
		/// UpdatePlotName.
		/// </summary>
		public void SelectSpecifiedName(string plotId)
		{
			GaltaVan.DataSets.DataSet plot = plotsData.getDataSet(plotId);
			plot.setBoolean("nameAssembly.useAssembledName", false);
		}

		/// <summary>
		/// Returns defaultVal when the entry is missing, is not a boolean, or holds a null boolean.
		/// </summary>
		internal static bool GetBool(DataSet dataset, string path, bool defaultVal)
		{
			BooleanValue value = dataset.getValueWeak(path) as BooleanValue;
			if (value == null)
				return defaultVal;

			CBoolean val = value.Get();
			if (val == null)
				return defaultVal;

			return val.booleanValue();
		}

		/// <summary>
		/// The default covers only a missing or non-string entry; a string entry holding null
		/// returns null.
		/// </summary>
		internal static string GetString(DataSet dataset, string path, string defaultVal)
		{
			StringValue value = dataset.getValueWeak(path) as StringValue;
			if (value == null)
				return defaultVal;

			return value.Get();
		}


		/// <summary>
		/// Caches sample and table names from the plot's source document in nameAssembly for
		/// UpdatePlotName. Only sources whose root is a document are read, and cached names are not
		/// cleared when a name is not found.
		/// </summary>
		private void UpdatePlotNameComponents(String plotId)
		{
			DataSet plotData = plotsData.getDataSet(plotId);
			ExternalValue source = (ExternalValue)plotData.getValueWeak("source");
			if (source == null) return;

			GaltaVan.DataSets.DocumentRootReference rootRef = 
				source.GetRootReference(false) as GaltaVan.DataSets.DocumentRootReference;

			if (rootRef != null)
			{
				DataSet rootData = rootRef.RootData;
				if (rootData != null)
				{
					// The document data is read under a read lock that the using block releases.
					using(AcquiredLock la = rootData.Lock(LockType.READ))
					{
						string sampleKey = ResultsDataSetHelper.GetSampleKeyFromSignal(rootData, source.Path);
						if (sampleKey != null)
						{
							string sampleName = ResultsDataSetHelper.GetSampleName(rootData, sampleKey);
							plotData.setString("nameAssembly.sampleName", sampleName);
						}

						string tableName = rootData.getLocalizedName(source.Path);
						if (tableName != null && tableName.Length > 0)
						{
							plotData.setString("nameAssembly.tableName", tableName);
						}
					}
				}
			}
		}

		/// <summary>
		/// Refreshes the cached name parts, then sets name. With assembled naming the parts are
		/// joined by ", " in the order file, table, sample and curve; otherwise the specified name
		/// is copied when present.
		/// </summary>
		public void UpdatePlotName(String plotId)
		{
			UpdatePlotNameComponents(plotId);
			DataSet plotData = plotsData.getDataSet(plotId);
			// When the flag is absent the plot is treated as using its specified name.
			if (GetBool(plotData, "nameAssembly.useAssembledName", false))
			{
				ExternalValue source = (ExternalValue)plotData.getValueWeak("source");
				if (source == null)
					return;

				Value val = source.GetReferencedValue(false);
				if (val == null)
					return;

				StringBuilder result = new StringBuilder();

				// Filename
				if (GetBool(plotData, "nameAssembly.includeFileName", false))
				{
					// The file part is the document file's full name for document roots and the
					// root reference name otherwise, cut down to the file name unless useFullPath
					// is set.
					RootValue rootVal = source.RootValue;
					if (rootVal != null)
					{
						RootReference rootRef = rootVal.RootReference;
						string name = rootRef.Name;
						if (rootRef is GaltaVan.DataSets.DocumentRootReference)
						{
							GaltaVan.DataSets.DocumentRootReference docRootRef = (GaltaVan.DataSets.DocumentRootReference)rootRef;
							AbstractFile file = docRootRef.File;
							name = file.FullName;
						}

						string partial = name;
						if (!GetBool(plotData, "nameAssembly.useFullPath", false))
						{
							partial = FileUtilities.getFileNameFromFilePath(name, true);
						}
						result.Append(partial);
					}
				}

				// Tablename and Samplename
				bool appendTableName = GetBool(plotData, "nameAssembly.includeTableName", false);
				// The sample name is included by default; when it is wanted but none is cached,
				// the table name is used instead, even if includeTableName is false.
				bool appendSampleName = GetBool(plotData, "nameAssembly.includeSampleName", true);
				string sampleName = null;
				if (appendSampleName)
				{
					sampleName = GetString(plotData, "nameAssembly.sampleName", null);	
					if (sampleName == null)
						appendTableName = true;
				}
				if (appendTableName)
				{
					string tableName = GetString(plotData, "nameAssembly.tableName", null);	
					if (tableName != null)
					{
						if(result.Length > 0) result.Append(", ");
						result.Append(tableName);
					}
				}
				if (sampleName != null)
				{
					if(result.Length > 0) result.Append(", ");
					result.Append(sampleName);
				}
						
				if (GetBool(plotData, "nameAssembly.includeCurveName", false))
				{
					// The curve name comes first from the source info's plots entry whose x and y
					// equal the plot's columns; failing that, it is the localized name of the y
					// column of a table source.
					string xColumn = plotData.getString("xColumn");
					string yColumn = plotData.getString("yColumn"); //yColumn is set when PlotPartInfo is a curve

					string pointName = null;
					DataSet info = source.getInfo();
					if (info != null && info.exists("plots"))
					{
						DataSet plotsInfo = info.getDataSet("plots");
						string[] curKeys = plotsInfo.getKeys();
						for (int i = 0; i < curKeys.Length; i++)
						{
							DataSet curPlotInfo = plotsInfo.getDataSet(curKeys[i]);
							if (curPlotInfo.getString("x").Equals(xColumn) &&
								curPlotInfo.getString("y").Equals(yColumn))
							{
								pointName = plotsInfo.getLocalizedName(curKeys[i]);
								break;
							}
						}
					}
					if (pointName == null && val is TableValue)
					{
						TableValue tableVal = (TableValue)val;
						pointName = tableVal.getLocalizedName(yColumn);
					}

					if (pointName != null)
					{
						if(result.Length > 0) result.Append(", ");
						result.Append(pointName);
					}
				}


				// With no parts found the existing name is kept; otherwise the joined text, such
				// as "run, S1" from parts "run" and "S1", is converted to RTF before it is stored.
				if (result.Length > 0)
				{
					string completePlotName = result.ToString();
					string completePlotNameRTF = GaltaVan.UI.RichText.convertPlainTextToRTF(completePlotName);
					plotData.setString("name", completePlotNameRTF);
				}
			}
			else if (plotData.exists("nameAssembly.specifiedName"))
			{
				string specifiedName = plotData.getString("nameAssembly.specifiedName");
				if (specifiedName != null)
				{
					string oldVal = plotData.getString("name");
					// Writes only on a change, so an unchanged name produces no value change on
					// the plot.
					if (!String.Equals(specifiedName, oldVal))
						plotData.setString("name", specifiedName);
				}
			}
		}
		
		/// <summary>
		/// Changes only the flags set in the mask and leaves the others as they are.
		/// </summary>
		public void SetNameAssemblyFlags(string plotId, NameAssemblyFlags flags, bool newState) {
			GaltaVan.DataSets.DataSet plot = plotsData.getDataSet(plotId);

			if ((flags & NameAssemblyFlags.Filename)!=0)
				plot.setBoolean("nameAssembly.includeFileName", newState);
			if((flags & NameAssemblyFlags.Tablename)!=0)
				plot.setBoolean("nameAssembly.includeTableName", newState);
			if ((flags & NameAssemblyFlags.Samplename)!=0)
				plot.setBoolean("nameAssembly.includeSampleName", newState);
			if ((flags & NameAssemblyFlags.Curvename)!=0)
				plot.setBoolean("nameAssembly.includeCurveName", newState);
		}

		/// <summary>
		/// Sets all four flags, clearing those not in the mask; Filename with Curvename includes
		/// file and curve names and excludes table and sample names.
		/// </summary>
		public void DefineNameAssembly(string plotId, NameAssemblyFlags flags)
		{
			GaltaVan.DataSets.DataSet plot = plotsData.getDataSet(plotId);
			plot.setBoolean("nameAssembly.includeFileName", (flags & NameAssemblyFlags.Filename) != 0);
			plot.setBoolean("nameAssembly.includeTableName", (flags & NameAssemblyFlags.Tablename) != 0);
			plot.setBoolean("nameAssembly.includeSampleName", (flags & NameAssemblyFlags.Samplename) != 0);
			plot.setBoolean("nameAssembly.includeCurveName", (flags & NameAssemblyFlags.Curvename) != 0);
		}

		/// <summary>
		/// Returns null after reporting when the id is unknown.
		/// </summary>
		internal DataSet getPlotData(string plotId)
		{
			try
			{
				return plotsData.getDataSet(plotId);
			}
			catch (GaltaVan.DataSets.DataSetException e)
			{
				Unexpected.exception(e);
			}
			return null;
		}

		/// <summary>
		/// Copies a source axis's autoscale mode and range onto a report axis, shifting by the time
		/// origin when exactly one side uses absolute time. An absolute source range of 1000 to
		/// 1600 with origin 1000 becomes 0 to 600 on a relative axis, and a relative 0 to 600
		/// becomes 1000 to 1600 on an absolute axis; the length is copied unshifted.
		/// </summary>
		private void TransferSourceAxisScaling(string axisId, ScalarAxisInfo axisInfo, double timeOrigin)
		{
			DataSet axisData = axesData.getDataSet(axisId);
			ScalarAxisType axisType = this.getAxisType(axisId) as ScalarAxisType;
			double timeShift = 0.0;
			if (axisInfo.unitType == AxisUnitType.ABSOLUTE_TIME)
			{
				if (axisType.GetUnitType(axisData) != AxisUnitType.ABSOLUTE_TIME)
				{
					timeShift = -timeOrigin;
				}
			}
			else
			{
				if (axisType.GetUnitType(axisData) == AxisUnitType.ABSOLUTE_TIME)
				{
					timeShift = timeOrigin;
				}
			}
			// Same minus-one storage convention as in createAxis.
			axisData.setInteger("scaling.rescale", (int)axisInfo.standardAutoScale - 1);
			axisData.setFloat("scaling.rangeFrom", axisInfo.range.From + timeShift);
			axisData.setFloat("scaling.rangeTo", axisInfo.range.To + timeShift);
			axisData.setFloat("scaling.rangeLength", axisInfo.range.Length);
		}

		/// <summary>
		/// True only for XY curves backed by a TablePlotDataArray and for event plot parts;
		/// function curves, other data arrays and other part types give false.
		/// </summary>
		public static bool CouldAddPlotPart(GaltaVan.UI.Plots.PlotPartInfo plotPartInfo)
		{
			if (plotPartInfo is GaltaVan.UI.Plots.XYCurveInfo)
			{
				GaltaVan.UI.Plots.XYCurveInfo curveInfo = (GaltaVan.UI.Plots.XYCurveInfo)plotPartInfo;
				GaltaVan.UI.Plots.PlotDataArray plotDataArray = curveInfo.plotDataArray;
				if (plotDataArray != null)
				{
					if (plotDataArray is TablePlotDataArray)
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				else
				{
					GaltaVan.Util.StdMath.Function.SimpleFunction plotFunction = curveInfo.plotFunction;
					if (plotFunction != null)
					{
						return false;
					}
				}
			}
			else if (plotPartInfo is GaltaVan.UI.Plots.EventPlotPartInfo)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Builds, but does not add, plot data for an XY curve or an event plot part; other part
		/// types and dataset errors give null. Axes are chosen through getAxis, so this may create
		/// axes or retarget adoptable ones.
		/// </summary>
		internal GaltaVan.DataSets.DataSet getPlotDataFromPlotPart(GaltaVan.UI.Plots.PlotPartInfo plotPartInfo, string name)
		{
			try
			{
				if (plotPartInfo is GaltaVan.UI.Plots.XYCurveInfo)
				{
					GaltaVan.UI.Plots.XYCurveInfo xyCurveInfo = (GaltaVan.UI.Plots.XYCurveInfo)plotPartInfo;
					ReportPlotData reportPlotData = plotPartInfo.customData as ReportPlotData;
					if (reportPlotData != null)
					{
						// Is potentially already an existing plot in the report components
						DataSet resultPlotData = reportPlotData.getPlotData();
					}

					GaltaVan.UI.Plots.PlotDataArray plotDataArray = xyCurveInfo.plotDataArray;
					// Selecting a template also advances its useCount.
					GaltaVan.DataSets.DataSet templatePlotData = this.findTemplatePlotData(xyCurveInfo);
					
					// No preferred axis is passed, and sources with absolute time request
					// absolute-time axes.
					string xAxisId = this.getAxis(AxisType.X_AXIS, xyCurveInfo.xAxisInfo.typeStr, xyCurveInfo.xAxisInfo.unitStr, null, xyCurveInfo.xAxisInfo.unitType == AxisUnitType.ABSOLUTE_TIME);
					string yAxisId = this.getAxis(AxisType.Y_AXIS, xyCurveInfo.yAxisInfo.typeStr, xyCurveInfo.yAxisInfo.unitStr, null, xyCurveInfo.yAxisInfo.unitType == AxisUnitType.ABSOLUTE_TIME);

					DataSet plotData = new DataSet();
					// The given name is stored both as current and as specified name, so
					// UpdatePlotName keeps it unless assembled naming is turned on.
					plotData.setString("name", name);
					plotData.setString("nameAssembly.specifiedName", name);
					// Axis references are AxisId-typed strings, the form isPlotUsingAxis searches
					// for.
					StringValue xValue = new StringValue(xAxisId, "AxisId");
					plotData.replaceValue(xValue, "xAxis");
					StringValue yValue = new StringValue(yAxisId, "AxisId");
					plotData.replaceValue(yValue, "yAxis");
					double xTimeOrigin = 0.0;
					double yTimeOrigin = 0.0;
					if (plotDataArray is TablePlotDataArray)
					{
						TablePlotDataArray tablePlotDataArray = (TablePlotDataArray)plotDataArray;
						RootedValue externalValueBase = tablePlotDataArray.ExternalValue;
						ExternalValue externalValue;
						// Without a rooted reference the table itself is wrapped; otherwise the
						// reference is converted, and a clone is stored in the plot.
						if (externalValueBase == null)
						{
							externalValue = new ExternalValue(tablePlotDataArray.getTable());
						}
						else
						{
							externalValue = externalValueBase.ToExternalValue(true, false);
						}
						plotData.replaceValue((ExternalValue)externalValue.Clone(), "source");

						string xColumnName = tablePlotDataArray.getXColumnName();
						string yColumnName = tablePlotDataArray.getYColumnName();

						plotData.setString("xColumn", xColumnName);
						plotData.setString("yColumn", yColumnName);

						double xOffset = 0;
						double yOffset = 0;
						plotData.setFloat("xOffset", xOffset);
						plotData.setFloat("yOffset", yOffset);
						
						// The time origins are read under the data array's lock.
						tablePlotDataArray.Lock();
						xTimeOrigin = tablePlotDataArray.TimeOriginX;
						yTimeOrigin = tablePlotDataArray.TimeOriginY;
						tablePlotDataArray.Unlock();
					}

					// The new plot is not yet in plotsData, so this holds only for axes that no
					// existing plot uses; those take the source axis scaling, while shared axes
					// keep their own.
					if (!this.isPlotUsingAxis(xAxisId))
					{
						TransferSourceAxisScaling(xAxisId, xyCurveInfo.xAxisInfo, xTimeOrigin);
					}
					if (!this.isPlotUsingAxis(yAxisId))
					{
						TransferSourceAxisScaling(yAxisId, xyCurveInfo.yAxisInfo, yTimeOrigin);
					}

					return plotData;
				}
				else if (plotPartInfo is GaltaVan.UI.Plots.EventPlotPartInfo)
				{
					// An event plot uses one axis; the id for the other direction stays null and
					// is stored as a null AxisId string.
					GaltaVan.UI.Plots.EventPlotPartInfo eventPlotPartInfo = (GaltaVan.UI.Plots.EventPlotPartInfo)plotPartInfo;
					ReportPlotData reportPlotData = plotPartInfo.customData as ReportPlotData;
					if (reportPlotData != null)
					{
						// Is potentially already an existing plot in the report components
						DataSet resultPlotData = reportPlotData.getPlotData();
					}

					GaltaVan.UI.Plots.PlotDataArray plotDataArray = eventPlotPartInfo.plotDataArray;
					GaltaVan.UI.Plots.ScalarAxisInfo axisInfo = eventPlotPartInfo.axisInfo;
					AxisType axisType = eventPlotPartInfo.axisType;
					string axisId = this.getAxis(axisType, axisInfo.typeStr, axisInfo.unitStr, null, axisInfo.unitType == AxisUnitType.ABSOLUTE_TIME);
					string xAxisId = null;
					string yAxisId = null;
					if (axisType == AxisType.X_AXIS)
					{
						xAxisId = axisId;
					}
					else
					{
						yAxisId = axisId;
					}
					
					DataSet plotData = new DataSet();
					plotData.setString("name", name);
					plotData.setString("nameAssembly.specifiedName", name);
					StringValue xValue = new StringValue(xAxisId, "AxisId");
					plotData.replaceValue(xValue, "xAxis");
					StringValue yValue = new StringValue(yAxisId, "AxisId");
					plotData.replaceValue(yValue, "yAxis");
					plotData.setBoolean("appearance.isRichText", eventPlotPartInfo.isRichText);
					plotData.setInteger("appearance.orientation", eventPlotPartInfo.orientation);
					double xTimeOrigin = 0.0;
					double yTimeOrigin = 0.0;
					if (plotDataArray is EventVectorPlotDataArray)
					{
						EventVectorPlotDataArray eventVectorPlotDataArray = (EventVectorPlotDataArray)plotDataArray;
						RootedValue externalValueBase = eventVectorPlotDataArray.GetExternalVectorValue();
						ExternalValue externalValue;
						if (externalValueBase == null)
						{
							externalValue = new ExternalValue(eventVectorPlotDataArray.GetVector());
						}
						else
						{
							externalValue = externalValueBase.ToExternalValue(true, false);
						}
						plotData.replaceValue((ExternalValue)externalValue.Clone(), "source");

						// The coordinate column goes under "x" or "y" according to the axis
						// direction, and the other key is stored as null.
						string coordColumn = eventVectorPlotDataArray.CoordColumnKey;
						
						string xColumn = null;
						string yColumn = null;
						if (axisType == AxisType.X_AXIS)
						{
							xColumn = coordColumn;
						}
						else
						{
							yColumn = coordColumn;
						}

						plotData.setString("x", xColumn);
						plotData.setString("y", yColumn);

						eventVectorPlotDataArray.Lock();
						xTimeOrigin = eventVectorPlotDataArray.TimeOriginX;
						yTimeOrigin = eventVectorPlotDataArray.TimeOriginY;
						eventVectorPlotDataArray.Unlock();
					}

					// Only the assigned axis is checked, since the other id is null.
					if (xAxisId != null)
					{
						if (!this.isPlotUsingAxis(xAxisId))
						{
							TransferSourceAxisScaling(xAxisId, axisInfo, xTimeOrigin);
						}
					}
					if (yAxisId != null)
					{
						if (!this.isPlotUsingAxis(yAxisId))
						{
							TransferSourceAxisScaling(yAxisId, axisInfo, yTimeOrigin);
						}
					}

					return plotData;
				}
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			return null;
		}



		/// <summary>
		/// Adds a plot part as a new plot and returns its key, or null when no predefined plot fits
		/// it or no plot data could be built.
		/// </summary>
		public string addPlotPart(GaltaVan.UI.Plots.PlotPartInfo plotPartInfo, string name)
		{
			PredefinedPlot predefinedPlot = MainGraphCreator.locatePredefinedPlot(plotPartInfo); 
			if (predefinedPlot == null)
				return null;

			GaltaVan.DataSets.DataSet plotData = getPlotDataFromPlotPart(plotPartInfo, name);
			if (plotData != null)
			{
				// The predefined plot converts the data before it is stored, so plot listeners
				// only see the converted form.
				predefinedPlot.convert(this, plotData);
				string plotId = addPlotData(plotData);
				return plotId;
			}
			return null;
		}

		public static void createPlot(PredefinedPlot predefinedPlot, ExternalValue externalValue)
		{
			Value val = externalValue.GetReferencedValue(false);
		}

		/// <summary>
		/// Lists the predefined value plots available for the plot's source value; an empty array
		/// means that the type, the source or the referenced value is missing.
		/// </summary>
		private GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo[] getPredefinedValuePlots(GaltaVan.DataSets.DataSet plotData)
		{
			ReportPlotType plotType = getPlotType(plotData);
			if (plotType != null)
			{
				ExternalValue plotValue = plotType.getSourceValue(plotData);
				if (plotValue != null)
				{
					Value val = plotValue.GetReferencedValue(false);
					if (val != null)
					{
						return GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.getPlotInfos(val, true);
					}
				}
			}
			return new GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo[0];
		}
		
		internal GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo[] getPredefinedValuePlots(string plotId)
		{
			try
			{
				return getPredefinedValuePlots(plotsData.getDataSet(plotId));
			}
			catch (GaltaVan.DataSets.DataSetException e)
			{
				Unexpected.exception(e);
			}
			return new GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo[0];
		}

		/// <summary>
		/// Returns the localized names of the predefined value plots that all given plots offer, in
		/// the order of the first plot's list: lists A,B,C and B,C,D and C,B give B,C. Null or
		/// empty input gives an empty array.
		/// </summary>
		internal string[] getPredefinedValuePlots(string[] plotIds)
		{
			if (plotIds == null || plotIds.Length == 0)
			{
				return new string[0];
			}
			
			GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo[] plots = getPredefinedValuePlots(plotIds[0]);
			int nullCount = 0;
			for (int idIndex = 1; idIndex < plotIds.Length; idIndex++)
			{
				GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo[] compPlots = getPredefinedValuePlots(plotIds[idIndex]);
				for (int origIndex = 0; origIndex < plots.Length; origIndex++)
				{
					// Entries already cleared are skipped, so nullCount counts each dropped entry
					// once and the result array has exactly the right size.
					if (plots[origIndex] != null)
					{
						string plotName = plots[origIndex].localizedPlotName;
						int compPlotIndex;
						for (compPlotIndex = 0; compPlotIndex < compPlots.Length; compPlotIndex++)
						{
							if (StringUtilities.Equals(plotName, compPlots[compPlotIndex].localizedPlotName))
								break;
						}
							
						if (compPlotIndex >= compPlots.Length)
						{
							plots[origIndex] = null;
							nullCount++;
						}
					}
				}
			}
			string[] result = new string[plots.Length - nullCount];
			int outIndex = 0;
			for (int inIndex = 0; inIndex < plots.Length; inIndex++)
			{
				GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo plot = plots[inIndex];
				if (plot != null)
				{
					result[outIndex++] = plot.localizedPlotName;
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the first predefined value plot with the given localized name, or null.
		/// </summary>
		private GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo getPredefinedValuePlot(
			GaltaVan.DataSets.DataSet plotData, string localizedPlotName)
		{
			ReportPlotType plotType = getPlotType(plotData);
			if (plotType != null)
			{
				ExternalValue plotValue = plotType.getSourceValue(plotData);
				if (plotValue != null)
				{
					Value val = plotValue.GetReferencedValue(false);
					if (val != null)
					{
						GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo[] plots = GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.getPlotInfos(val, true);
						for (int i = 0; i < plots.Length; i++)
						{
							if (StringUtilities.Equals(plots[i].localizedPlotName, localizedPlotName))
							{
								return plots[i];
							}
						}
					}
				}
			}
			return null;
		}

		internal GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo getPredefinedValuePlot(string plotId, string localizedPlotName)
		{
			try
			{
				return getPredefinedValuePlot(plotsData.getDataSet(plotId), localizedPlotName);
			}
			catch (GaltaVan.DataSets.DataSetException e)
			{
				Unexpected.exception(e);
			}
			return null;
		}

		/// <summary>
		/// Position of key in dataset order; throws ArgumentException for an unknown key.
		/// </summary>
		private int GetIndex(GaltaVan.DataSets.DataSet dataSet, string key)
		{
			string[] keys = dataSet.getKeys();
			for (int i = 0; i < keys.Length; i++)
			{
				if (key.Equals(keys[i]))
				{
					return i;
				}
			}
			throw new ArgumentException("Unknown key");
		}

		/// <summary>
		/// Re-initializes each listed plot as the named predefined value plot and puts it back at
		/// its old position, all under the write lock on plotsData.
		/// </summary>
		internal void setPredefinedValuePlot(string[] plotIds, string localizedValuePlotName)
		{
			try
			{
				using (plotsData.Lock(LockType.WRITE))
				{
					// Create a map from keys to indices
					GaltaVan.DataSets.DataSet[] plots = new GaltaVan.DataSets.DataSet[plotIds.Length];
					int[] indices = new int[plotIds.Length];
					int pos = plotIds.Length;
					// Removing from last to first records each index while earlier plots are
					// present and later ones are already gone; reinserting from first to last
					// recreates that same state each time, so every plot returns to its original
					// position.
					while (--pos >= 0)
					{
						string plotId = plotIds[pos];
						plots[pos] = plotsData.getDataSet(plotId);
						indices[pos] = GetIndex(plotsData, plotId);
						plotsData.removeValue(plotIds[pos]);
					}
					for (int i = 0; i < plotIds.Length; i++)
					{
						int index = indices[i];
						ReportPlotType type = getPlotType(plots[i]);
						GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo info = 
							getPredefinedValuePlot(plots[i], localizedValuePlotName);
						ReportPlotType newType = ReportPlotType.getPlotTypeWithId(info.plotType);
						// When initialization fails, the plot is not reinserted, and later
						// recorded indices at or above its position move down by one: positions 2
						// and 5 become 2 and 4 once the first is dropped.
						if (newType.initPredefinedValuePlot(this, info, plots[i]))
						{
							plotsData.insertValueAt(plots[i], plotIds[i], index);
						}
						else
						{
							for (int j = i + 1; j < plotIds.Length; j++)
							{
								if (indices[j] >= index)
									indices[j]--;
							}
						}
					}
				}
			}
			catch (GaltaVan.DataSets.DataSetException e)
			{
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// An axis key with its score from getMatchedAxes; higher levels are better fits, and
		/// getAxis picks the maximum.
		/// </summary>
		public sealed class MatchedAxis
		{
			public string axisId;
			public int matchLevel;

			public MatchedAxis(string axisId, int matchLevel)
			{
				this.axisId = axisId;
				this.matchLevel = matchLevel;
			}
		}

		/// <summary>
		/// Holds no resources of its own; the plots listener stays attached while event subscribers
		/// remain.
		/// </summary>
		public void Dispose()
		{
		}
	}
}
