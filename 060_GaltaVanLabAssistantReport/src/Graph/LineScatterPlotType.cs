using System;
using System.Collections;
using System.Drawing;

using GaltaVan.DataSets;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Plot type line/scatter: a curve through two columns of a table, with lines and symbols.
	/// Defines the data fields that GraphDataSetUtil reads for it.
	/// </summary>
	public class LineScatterPlotType : ReportPlotType
	{
		internal LineScatterPlotType()
		{
		}

		public override void initializeDataSet(DataSet plotData, DataSet templatePlotData)
		{
			plotData.setInteger("plotType", (int) PlotType.LineScatter);

			DataSetUtil.addStringValue(plotData, "name", templatePlotData, "<noname>");
			DataSetUtil.addStringValue(plotData, "nameAssembly.specifiedName", templatePlotData, null);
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
			DataSetUtil.addStringValue(plotData, "xColumn", templatePlotData, null);
			DataSetUtil.addStringValue(plotData, "yColumn", templatePlotData, null);

			// Line: colour, width in twentieths of a point, and how points are joined.
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "appearance.color", Color.Blue);
			DataSetUtil.addBooleanValue(plotData, "appearance.showLine", templatePlotData, true);
			DataSetUtil.addIntegerValue(plotData, "appearance.lineType", templatePlotData, DataConnect.Lines);
			DataSetUtil.addIntegerValue(plotData, "appearance.thickness", templatePlotData, 20);
			// Section colours, used when the table has sections.
			DataSetUtil.addBooleanValue(plotData, "appearance.useSectionColors", templatePlotData, false);
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "appearance.otherColor", Color.Blue);
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "appearance.mainColor", Color.Red);
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "appearance.ignoredMainColor", Color.Pink);
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "appearance.baselineColor", Color.Green);
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "appearance.ignoredBaselineColor", Color.LightGreen);
			// How ignored points are drawn, as the line page shows it.
			DataSetUtil.addIntegerValue(plotData, "appearance.ignoredData", templatePlotData, (int)IgnoredData.SKIP_AND_DISCONNECT);

			// Symbol: shape, size and border width in twentieths of a point, colours.
			DataSetUtil.addBooleanValue(plotData, "symbol.show", templatePlotData, false);
			DataSetUtil.addIntegerValue(plotData, "symbol.type", templatePlotData, SymbolType.Circle);
			DataSetUtil.addIntegerValue(plotData, "symbol.width", templatePlotData, 100);
			DataSetUtil.addIntegerValue(plotData, "symbol.height", templatePlotData, 100);
			DataSetUtil.addIntegerValue(plotData, "symbol.borderWidth", templatePlotData, 20);
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "symbol.borderColor", Color.Blue);
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "symbol.fillColor", Color.Transparent);

			DataSetUtil.addBooleanValue(plotData, "baseline.subtract", templatePlotData, false);

			if (!plotData.exists("source"))
			{
				if (templatePlotData != null && templatePlotData.exists("source"))
					plotData.replaceValue(templatePlotData.getValue("source"), "source");
				else
					plotData.replaceValue(new ExternalValue(), "source");
			}
		}

		/// <summary>
		/// New plot data from the template (null: the defaults), on the given axes, which take the
		/// place of the template's.
		/// </summary>
		public DataSet CreatePlotData(DataSet templatePlotData, string xAxisId, string yAxisId)
		{
			DataSet plotData = new DataSet();
			initializeDataSet(plotData, templatePlotData);
			plotData.setString("xAxis", xAxisId);
			plotData.setString("yAxis", yAxisId);
			return plotData;
		}

		/// <summary>Returns null if the plot data cannot be parsed; the error is reported, not thrown.</summary>
		public override PlotPart createPlot(ReportPlotData reportPlotData, IDictionary axesDictionary)
		{
			try
			{
				PlotPart part = GraphDataSetUtil.parsePlotData(reportPlotData.getPlotData(), axesDictionary);
				if (part != null)
					part.setCustomData(reportPlotData);
				return part;
			}
			catch (DataSetException e)
			{
				Unexpected.exception(e);
			}
			return null;
		}

		public override string getName()
		{
			return "Line/Scatter";
		}

		public override Type[] getPropertyPages()
		{
			return new Type[] { typeof(NamePropertiesForm), typeof(LineScatterPropertiesForm) };
		}

		public override PlotType getId()
		{
			return PlotType.LineScatter;
		}

		/// <summary>The table the curve is drawn from.</summary>
		public override ExternalValue getSourceValue(DataSet plotData)
		{
			return plotData.getValueWeak("source") as ExternalValue;
		}

		/// <summary>Takes the columns and the line and symbol choice of a line/scatter predefined plot.</summary>
		public override bool initPredefinedValuePlot(GraphManipulator graphManipulator, PredefinedValuePlot.PlotInfo plotInfo, DataSet plotData)
		{
			PredefinedValuePlot.LineScatterInfo info = plotInfo as PredefinedValuePlot.LineScatterInfo;
			if (info == null)
				return false;
			initializeDataSet(plotData, null);
			plotData.setString("xColumn", info.xColumn);
			plotData.setString("yColumn", info.yColumn);
			plotData.setBoolean("appearance.showLine", info.showLine);
			plotData.setBoolean("symbol.show", info.showSymbol);
			return true;
		}
	}
}
