/*
 * Supplies the event plot type for report graphs: it fills a plot DataSet with event-plot
 * settings, turns such a DataSet into a drawable plot part, and reports the type's name, id and
 * property pages. CreatePlotData runs initializeDataSet first and then writes the axis ids.
 * createPlot reads the finished DataSet back through GraphDataSetUtil.
 */
using System;
using System.Drawing;
using GaltaVan.UI.Plots;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Handles plot type event. Defines data fields for an event plot, and
	/// implements the create plot method.
	/// </summary>
	public class EventPlotType : ReportPlotType
	{
		internal EventPlotType()
		{
		}

		/// <summary>
		/// Inits the plot type as needed to handle data of the correct type.
		/// </summary>
		/// <param name="plotData">The plotdata.</param>
		/// <param name="templatePlotData">The template for the plot data.</param>
		public override void initializeDataSet( DataSet plotData, DataSet templatePlotData )
		{
			// The plot type is always overwritten, even when the DataSet already holds another
			// type.
			plotData.setInteger( "plotType", (int) PlotType.EventVec );

			// Each of these calls receives the template and a fallback value, such as "<noname>"
			// for the name or true for including the sample name.
			DataSetUtil.addStringValue( plotData, "name", templatePlotData, "<noname>" );
			DataSetUtil.addStringValue( plotData, "nameAssembly.specifiedName", templatePlotData, null );
			DataSetUtil.addBooleanValue( plotData, "nameAssembly.useAssembledName", templatePlotData, false );
			DataSetUtil.addBooleanValue( plotData, "nameAssembly.includeFileName", templatePlotData, false );
			DataSetUtil.addBooleanValue( plotData, "nameAssembly.includeTableName", templatePlotData, false );
			DataSetUtil.addBooleanValue( plotData, "nameAssembly.includeSampleName", templatePlotData, true );
			DataSetUtil.addBooleanValue( plotData, "nameAssembly.includeCurveName", templatePlotData, false);
			DataSetUtil.addBooleanValue( plotData, "nameAssembly.useFullPath", templatePlotData, false );
			DataSetUtil.addStringValue( plotData, "nameAssembly.tableName", templatePlotData, null );
			DataSetUtil.addStringValue( plotData, "nameAssembly.sampleName", templatePlotData, null );
			DataSetUtil.addBooleanValue( plotData, "nameAssembly.showInLegend", templatePlotData, true );
			DataSetUtil.addStringValue( plotData, "xAxis", templatePlotData, null );
			DataSetUtil.addStringValue( plotData, "yAxis", templatePlotData, null );

			DataSetUtil.addBooleanValue( plotData, "appearance.showText", templatePlotData, true );
			GraphDataSetUtil.extractColor( plotData, templatePlotData, "appearance.color", Color.DarkGray );
			GraphDataSetUtil.extractColor( plotData, templatePlotData, "appearance.textColor", Color.DarkGray );
			DataSetUtil.addIntegerValue( plotData, "appearance.thickness", templatePlotData, 20 );		
			// These calls pass no template, so orientation, alignments and rich text get fixed
			// values whatever the template holds.
			DataSetUtil.addIntegerValue( plotData, "appearance.orientation", (int) GaltaVan.UI.Plots.TextOrientation.NORTH );
			DataSetUtil.addIntegerValue( plotData, "appearance.verticalAlignment", (int) GaltaVan.UI.Plots.VerticalTextAlignment.CENTER );
			DataSetUtil.addIntegerValue( plotData, "appearance.horizontalAlignment", (int) GaltaVan.UI.Plots.HorizontalTextAlignment.LEFT );
			DataSetUtil.addIntegerValue( plotData, "appearance.textAlignment", 8 );			
			DataSetUtil.addBooleanValue( plotData, "appearance.isRichText", true);

			// An existing source is left alone. Otherwise it is copied from the template when the
			// template exists and has one, and a new empty ExternalValue is created as the last
			// resort.
			if( !plotData.exists( "source" ) )
			{
				if( templatePlotData != null && templatePlotData.exists("source") )
				{
					plotData.replaceValue( templatePlotData.getValue( "source"), "source" );
				}
				else
				{
					plotData.replaceValue( new GaltaVan.DataSets.ExternalValue(), "source" );
				}
			}
		}

		/// <summary>
		/// The axis ids are written after initializeDataSet so that the given ids replace whatever
		/// axis values initialization put there.
		/// </summary>
		public DataSet CreatePlotData( DataSet templatePlotData, String xAxisId, String yAxisId)
		{
			DataSet plotData = new DataSet();
			initializeDataSet( plotData, templatePlotData );

			plotData.setString( "xAxis", xAxisId );
			plotData.setString( "yAxis", yAxisId );
			return plotData;
		}

		/// <summary>
		/// Returns null either when parsing yields no part or when parsing throws a
		/// DataSetException, which is passed to Unexpected.exception, so callers must handle null.
		/// </summary>
		public override GaltaVan.UI.Plots.PlotPart createPlot(ReportPlotData reportPlotData, System.Collections.IDictionary axesDictionary)
		{
			try
			{
				GaltaVan.UI.Plots.PlotPart part = GraphDataSetUtil.parsePlotData( reportPlotData.getPlotData(), axesDictionary ); 
				if(part != null)
					part.setCustomData(reportPlotData);
				return part;
			}
			catch( GaltaVan.DataSets.DataSetException e )
			{
				GaltaVan.Util.Unexpected.exception(e);
			}						
			return null;
		 
		}

		public override String getName()
		{
			return "Event";
		}

		/// <summary>
		/// The name properties form is the only page offered for event plots.
		/// </summary>
		public override Type[] getPropertyPages()
		{
			return new Type[] { typeof(GaltaVan.LabAssistant.Report.Graph.NamePropertiesForm) };
		}

		public override PlotType getId()
		{
			return PlotType.EventVec;
		}

		public override GaltaVan.DataSets.ExternalValue getSourceValue(DataSet plotData)
		{
			return null;
		}

		public override bool initPredefinedValuePlot(GraphManipulator graphManipulator, PredefinedValuePlot.PlotInfo plotInfo, DataSet plotData)
		{
			return false;
		}
	}
}
