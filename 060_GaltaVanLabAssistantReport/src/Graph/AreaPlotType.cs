/*
 * Describes an area plot for reports. The plot has a positive curve stored under the "curve" key
 * prefix and a negative curve under "negativeCurve". initializeDataSet fills a plot's DataSet with
 * naming, axis, colour, alpha and range settings, taking each from the template when given. It
 * then sets up both curves through InitializeCurve, according to each curve's stored type.
 * CreatePlotData builds such a DataSet for a chosen pair of curve types and axes. createPlot turns
 * the finished DataSet into a PlotPart using the supplied axes.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;

using GaltaVan;
using GaltaVan.Util;

using GaltaVan.DataSets;

using GaltaVan.UI;

using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Summary description for AreaPlotType.
	/// </summary>
	public class AreaPlotType : ReportPlotType
	{
		internal AreaPlotType() {
		}
		
		#region Public methods

		/// <summary>
		/// Adds the keys that a curve's type needs under the given prefix, so "curve" yields keys
		/// such as "curve.yLeft" and "curve.xColumn". A curve type with no matching case adds
		/// nothing. templatePlotData may be null.
		/// </summary>
		void InitializeCurve( DataSet plotData, DataSet templatePlotData, string curveKey) {
			// Reads the type from plotData, so "<prefix>.curveType" must already be stored there
			// before this call.
			switch( (AreaCurveType)plotData.getRawInteger(curveKey + ".curveType") ){
			case AreaCurveType.Line:
				DataSetUtil.addFloatValue( plotData, curveKey + ".yLeft", templatePlotData, null, null);
				DataSetUtil.addFloatValue( plotData, curveKey + ".yRight", templatePlotData, null, null);
				break;
			case AreaCurveType.Baseline:
			case AreaCurveType.Table:
				DataSetUtil.addStringValue( plotData, curveKey + ".xColumn", templatePlotData, null);
				DataSetUtil.addStringValue( plotData, curveKey + ".yColumn", templatePlotData, null);
			
				DataSetUtil.addBooleanValue( plotData, curveKey + ".baseline.subtract", templatePlotData, false);

				// An existing source is kept. Otherwise the template's source is copied, and
				// failing that an empty ExternalValue is stored. This way a Baseline or Table
				// curve always ends with a source entry.
				if ( !plotData.exists(curveKey + ".source") ) {
					if( templatePlotData != null && templatePlotData.exists(curveKey + ".source") ){
						plotData.replaceValue( templatePlotData.getValue(curveKey + ".source"),  curveKey + ".source");
					}
					else {
						plotData.replaceValue( new ExternalValue(),  curveKey + ".source");	
					}
				}
				break;
			case AreaCurveType.Function:
				// A Function curve gets a function only by copying it from the template, and only
				// when plotData lacks one. If neither has a function, the key stays absent.
				if ( !plotData.exists(curveKey + ".function") && templatePlotData != null && templatePlotData.exists(curveKey + ".function") ) {
					plotData.replaceValue( templatePlotData.getValue(curveKey +  ".function"), curveKey + ".function");
				}
				break;
			}

		}

		public override void initializeDataSet(DataSet plotData, DataSet templatePlotData) {			
			// Always set, not taken from the template. It matches the value returned by getId.
			plotData.setInteger("plotType", (int)PlotType.ProtXY);
			
			DataSetUtil.addStringValue( plotData, "name", templatePlotData, "<noname>");

			DataSetUtil.addStringValue( plotData, "nameAssembly.specifiedName", templatePlotData, null);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.useAssembledName", templatePlotData, false);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.includeFileName", templatePlotData, false);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.includeTableName", templatePlotData, false);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.includeSampleName", templatePlotData, true);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.includeCurveName", templatePlotData, false);
			DataSetUtil.addBooleanValue(plotData, "nameAssembly.useFullPath", templatePlotData, false);
			DataSetUtil.addStringValue( plotData, "nameAssembly.tableName", templatePlotData, null);
			DataSetUtil.addStringValue( plotData, "nameAssembly.sampleName", templatePlotData, null);
			DataSetUtil.addBooleanValue( plotData, "nameAssembly.showInLegend", templatePlotData, true);
			
			DataSetUtil.addStringValue( plotData, "xAxis", templatePlotData, null);
			DataSetUtil.addStringValue( plotData, "yAxis", templatePlotData, null);

			GraphDataSetUtil.extractColor(plotData, templatePlotData, "appearance.color", Color.Red);
			GraphDataSetUtil.extractColor(plotData, templatePlotData, "appearance.negativeColor", Color.Black);
			DataSetUtil.addIntegerValue(plotData, "appearance.alpha", templatePlotData, 128);

			DataSetUtil.addFloatValue(plotData, "rangeStart", templatePlotData, null, null);
			DataSetUtil.addFloatValue(plotData, "rangeEnd", templatePlotData, null, null);
		
			// The positive curve's type defaults to Line and the negative curve's (below) to
			// Baseline. Each type must be in place before its InitializeCurve call reads it.
			DataSetUtil.addIntegerValue(plotData, "curve.curveType", templatePlotData, (int)AreaCurveType.Line);

			InitializeCurve(plotData, templatePlotData, "curve");

			DataSetUtil.addIntegerValue(plotData, "negativeCurve.curveType", templatePlotData, (int)AreaCurveType.Baseline);

			InitializeCurve(plotData, templatePlotData, "negativeCurve");

		}

		/// <summary>
		/// Builds a fresh plot DataSet for the given curve types and axis IDs, with the other
		/// settings taken from the template or defaults.
		/// </summary>
		public DataSet CreatePlotData(DataSet templatePlotData, string xAxisId, string yAxisId, AreaCurveType positiveCurveType, AreaCurveType negativeCurveType) {
			DataSet plotData = new DataSet();

			// The curve types are written before initializeDataSet so that InitializeCurve sees
			// them when choosing which keys to add.
			plotData.setInteger("curve.curveType", (int)positiveCurveType);
			plotData.setInteger("negativeCurve.curveType", (int)negativeCurveType);	

			initializeDataSet(plotData, templatePlotData);
			// Set after initialization, so these axis IDs replace whatever initializeDataSet
			// stored for xAxis and yAxis.
			plotData.setString("xAxis", xAxisId);
			plotData.setString("yAxis", yAxisId);
						
			return plotData;
		}
		
		/// <summary>
		/// Creates the plot part.
		/// </summary>
		public override PlotPart createPlot(ReportPlotData reportPlotData, IDictionary axesDictionary) {
			PlotPart retVal = null;
			try {
				// Returns null when parsing gives no plot, or when parsePlotData throws a
				// DataSetException. In the exception case it is passed to Unexpected.exception
				// instead of propagating.
				retVal = GraphDataSetUtil.parsePlotData(reportPlotData.getPlotData(), axesDictionary);
				
				if(retVal != null) {
					// Attaches the report data to the plot part so it can be reached from the part
					// later.
					retVal.setCustomData(reportPlotData);
				}
			}catch(DataSetException dse) {		// When reading values from a data set
				Unexpected.exception(dse);
			}
			
			return retVal;
		}
			
		/// <summary>
		/// Gets the name of the plot type.
		/// </summary>
		public override string getName() {
			return "Area";
		}

		/// <summary>
		/// Gets the types of the property pages associated with this item.
		/// </summary>
		public override Type[] getPropertyPages() {
			return new Type[] {typeof(NamePropertiesForm), typeof(AreaPropertiesForm)};
		}

		public override GaltaVan.UI.Plots.PlotType getId() {
			return PlotType.ProtXY;
		}

		public override ExternalValue getSourceValue(GaltaVan.DataSets.DataSet plotData) {
			// Area plots report no source value here. Curve sources live in plotData under each
			// curve's ".source" key.
			return null;
		}

		public override bool initPredefinedValuePlot(GraphManipulator graphManipulator, PredefinedValuePlot.PlotInfo plotInfo, GaltaVan.DataSets.DataSet plotData) {
			// Returns false for every call; area plots are not set up as predefined value plots.
			return false;
		}
		#endregion

	}
}
