/*
 * Defines the report plot type that draws a mathematical function as a curve. initializeDataSet
 * writes each plot setting into a DataSet, copying it from a template or falling back to a
 * default. CreatePlotData builds that DataSet from code and streams the function into it through
 * FunctionStreamerDatabase. createPlot later reads the DataSet back, resolves the two named axes,
 * instantiates the function again and returns a styled XYCurve. Function plots have no external
 * source value and refuse predefined value plots.
 */
using System;
using System.IO;
using System.Collections;
using System.Drawing;

using GaltaVan.Util;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.DataSets;
using GaltaVan.UI.Plots;
using GaltaVan.Util.StdMath.Function;
using GaltaVan.Util.StdMath.Vector;
using GaltaVan.Util.StdMath.Matrix;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Plot type drawing a mathematical function as a curve.
	/// </summary>
	public class FunctionPlotType : ReportPlotType
	{
		internal FunctionPlotType() : base() 
		{
		}

		public override void initializeDataSet(DataSet plotData, DataSet templatePlotData)
		{
			// Type tag 3 is written unconditionally; every other key below comes from the template
			// or its default.
			plotData.setInteger("plotType", 3);

			DataSetUtil.addStringValue(plotData, "name", templatePlotData, "<noname>");
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.useAssembledName", templatePlotData, false);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.includeFileName", templatePlotData, false);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.includeTableName", templatePlotData, false);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.includeSampleName", templatePlotData, true);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.includeCurveName", templatePlotData, false);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.useFullPath", templatePlotData, false);
			DataSetUtil.addStringValue(plotData, "nameAssembly.tableName", templatePlotData, null);
			DataSetUtil.addStringValue(plotData, "nameAssembly.sampleName", templatePlotData, null);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.showInLegend", templatePlotData, true);

			DataSetUtil.addStringValue(plotData, "xAxis", templatePlotData, null);
			DataSetUtil.addStringValue(plotData, "yAxis", templatePlotData, null);

			// Appearance
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "appearance.color", Color.Black);
			// Thickness is kept in twentieths of a point, so the default 20 becomes a 1 pt pen in
			// createPlot (20 / 20f).
			DataSetUtil.addIntegerValue(plotData, "appearance.thickness", templatePlotData, 20);
		}

		/// <summary>
		/// Creates a simple function plot with the default style and visibility.
		/// </summary>
		/// <returns></returns>
		public ReportPlotData CreatePlotData(string xAxisId, string yAxisId, string name, Color color, SimpleFunction function)
		{
			DataSet dataSet = new DataSet();
			ReportPlotData plotData = new ReportPlotData(null, dataSet, false);
			// Called with no template, so every key starts at the default given in
			// initializeDataSet; the lines below then overwrite the axes, name and color.
			initializeDataSet(dataSet, null);

			dataSet.setString("xAxis", xAxisId);
			dataSet.setString("yAxis", yAxisId);
			dataSet.setString("name", name);

			// Set appearance
			dataSet.replaceValue(ReportDataSetUtil.createColorData(color), "appearance.color");

			GaltaVan.DataSets.Value streamed = FunctionStreamerDatabase.Instance.Stream(function);
			if (streamed != null) {
				// When the function cannot be streamed the key is removed, so createPlot finds no
				// value and builds its curve with a null function.
				dataSet.replaceValue(streamed, "function");
			} else {
				dataSet.removeValue("function");
			}				
			return plotData;
		}

		/// <summary>
		/// Creates a function curve on the axes named in the plot data.
		/// </summary>
		/// <returns></returns>
		public override PlotPart createPlot(ReportPlotData reportPlotData, IDictionary axesDictionary)
		{
			DataSet plotData = reportPlotData.getPlotData();

			string xAxisId = plotData.getString("xAxis");
			string yAxisId = plotData.getString("yAxis");

			// Without both axis ids no plot part can be built, and the caller receives null.
			if (xAxisId == null || yAxisId == null) {
				return null;
			}

			ScalarAxis xAxis;
			// An id missing from the dictionary yields null, which fails the is-test just like an
			// axis that is not scalar; both cases return null.
			Axis xA = (Axis) axesDictionary[xAxisId];
			if (xA is ScalarAxis) {
				xAxis = (ScalarAxis) xA;
			} else {
				return null;	// The axis was not found... Axis type problem
			}

			ScalarAxis yAxis;
			Axis yA = (Axis) axesDictionary[yAxisId];
			if (yA is ScalarAxis) {
				yAxis = (ScalarAxis) yA;
			} else {
				return null;	// The axis was not found... Axis type problem
			}

			// The weak lookup may find nothing, and then function stays null.
			GaltaVan.DataSets.Value functionValue = plotData.getValueWeak("function");
			SimpleFunction function = null;
			if (functionValue != null) {
				function =  FunctionStreamerDatabase.Instance.Instanciate(functionValue);
			}
			XYCurve curve = new XYCurve(xAxis, yAxis, function);
			curve.setName(plotData.getString("name"));

			curve.setCurveLinePenColor(ReportDataSetUtil.parseColor(plotData.getValue("appearance.color"), false));
			// Converts twentieths of a point to points; for example, a stored 30 gives a 1.5 pt
			// pen.
			curve.setCurveLinePenWidth(plotData.getRawInteger("appearance.thickness") / 20f, GraphicsUnit.Point);

			// Links the curve back to its report plot data so that later code can reach the
			// settings from the drawn part.
			curve.setCustomData(reportPlotData);

			return curve;
		}

		public override string getName()
		{
			return "Function";
		}
		/// <summary>
		/// Returns the property page types used to edit this plot type.
		/// </summary>
		/// <returns></returns>
		public override Type[] getPropertyPages()
		{
			// The name page comes first and the function page second, in that tab order.
			Type[] types = new Type[2];
			types[0] = typeof(NamePropertiesForm);
			types[1] = typeof(FunctionPropertiesForm);
			return types;
		}

		public override PlotType getId()
		{
			return PlotType.Function;
		}

		public override GaltaVan.DataSets.ExternalValue getSourceValue(DataSet plotData)
		{
			// A function plot draws from the function stored in its own DataSet, not from an
			// external value.
			return null;
		}
	
		/// <summary>
		/// Predefined value plots are not supported by function plots.
		/// </summary>
		/// <param name="graphManipulator"></param>
		/// <param name="plotInfo"></param>
		/// <param name="plotData"></param>
		public override bool initPredefinedValuePlot(GraphManipulator graphManipulator, GaltaVan.LabAssistant.DataSets.PredefinedValuePlot.PlotInfo plotInfo, GaltaVan.DataSets.DataSet plotData)
		{
			// False tells the caller that this plot type declined the predefined value plot.
			return false;
		}
	}
}
