/*
 * Builds line/scatter plot entries for a report graph from table columns, and restyles existing
 * plot data as line/scatter. Every path first asks the GraphManipulator for template plot data
 * that matches this instance's line and symbol flags. It then initializes a DataSet from that
 * template as LINE_SCATTER and sets the line and symbol switches afterwards. New plots also get
 * axis ids, a table source and column names, and are registered with addPlotData. The array
 * overload turns a column selection into x/y pairs, either as consecutive pairs or as one shared x
 * column against each other column, and collects the returned plot ids.
 */
using System;
using System.Collections;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Base;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Report;

namespace GaltaVan.LabAssistant.Report.Graph
{
    /// <summary>
    /// The three flags are fixed at construction and drive every conversion and creation this
    /// instance makes.
    /// </summary>
    public class PredefinedLineScatterPlot:  PredefinedPlot
    {
	string name;
	string inputDescription;
	bool wantLine;
	bool wantSymbol;
	/// <summary>
	/// When true, a column selection is read as consecutive x/y pairs. When false, the first
	/// selected column is the x column for every other column.
	/// </summary>
	bool pairXY;

	internal PredefinedLineScatterPlot(string name, string inputDescription,  bool wantLine,bool wantSymbol,bool pairXY) {
		this.name=name;
		this.inputDescription=inputDescription;
		this.wantLine=wantLine;
		this.wantSymbol=wantSymbol;
		this.pairXY=pairXY;
	}
	
	public string getName() {
		return name;
	}

	public string getInputDescription() {
		return inputDescription;
	}

	public string getCategory() {
		return null;
	}
	
	public string getTemplateName() {
		return "LineScatter";
	}
	
	/// <summary>
	/// Reinitializes the caller's plotData in place from the matching template. The line and symbol
	/// switches are written after that, so this instance's flags override whatever the template
	/// carries.
	/// </summary>
	public void convert( GraphManipulator graphManipulator,  DataSet plotData ) {
		try {
			LineScatterTemplateMatcher matcher=new LineScatterTemplateMatcher(wantLine,wantSymbol);
			DataSet templatePlotData=graphManipulator.findTemplatePlotData(matcher);
			ReportPlotType.LINE_SCATTER.initializeDataSet( plotData, templatePlotData );
			
			plotData.setBoolean("appearance.showLine",wantLine );
			plotData.setBoolean("symbol.show",wantSymbol);
		} catch (DataSetException e) {
			Unexpected.exception(e);
		}
	}

	/// <summary>
	/// Either table or tableReference may be null, but not both. When both are given, the reference
	/// must resolve to the same object. Returns the id from addPlotData, or null when a
	/// DataSetException went to Unexpected.exception.
	/// </summary>
	string createFromTable( GraphManipulator graphManipulator, DataSet templatePlotData,ExternalValue tableReference,
							TableValue table, string xColumn, string yColumn )
	{
		if (table==null)
		{
			if (tableReference==null)
				throw new System.ArgumentException("Cannot supply both null tableReference and a null table");
			table=(TableValue)tableReference.GetReferencedValue(false);
			if (table==null)
				throw new System.ArgumentException("Failed to resolve the table reference");
		}
		else if (tableReference!=null)
		{
			Value val=tableReference.GetReferencedValue (false);

			// The check uses != on Value, so both arguments must lead to the same value.
			if (val!=table)
				throw new System.ArgumentException("The value referenced by tableReference and table are not the same");
		}

		try {

			// A column name is kept only if the table has it and its type code is 18 or 17.
			// Otherwise it becomes null and the plot is built without that column.
			if ( xColumn!=null ) {
				if ( table.hasColumn(xColumn) ) {
					int type=table.getColumnType( xColumn ).Type;
					if ( type!=18 && type!=17 )
							xColumn=null;
				} else {
					xColumn=null;
				}
			}

			if ( yColumn!=null ) {
				if ( table.hasColumn(yColumn) ) {
					int type=table.getColumnType( yColumn ).Type;
					if ( type!=18 && type!=17 ) {
						yColumn = null;
					}
				} else {
					yColumn=null;
				}
			}

        		string xAxis;
			// With a valid x column, the axis request carries the column's quantity and unit, and
			// its last flag is true only for type code 18. Without one, it gets nulls and false.
			if ( xColumn!=null )
                        	xAxis = graphManipulator.getAxis( AxisType.HORIZONTAL,
                                                     table.getColumnQuantity( xColumn ),
                                                     table.getColumnUnit( xColumn ), 
                                        		 null,table.getColumnType(xColumn).Type==18);
			else
                        	xAxis = graphManipulator.getAxis( AxisType.HORIZONTAL,
                                                     null,
                                                     null, 
                                        		null, false);

			string yAxis;

			// The y column goes through the same axis lookup as the x column, but with
			// AxisType.VERTICAL.
			if ( yColumn!=null )
				yAxis = graphManipulator.getAxis( AxisType.VERTICAL,
							table.getColumnQuantity( yColumn ),
                                                     	table.getColumnUnit( yColumn ), 
							null, table.getColumnType(yColumn).Type==18);
			else
				yAxis = graphManipulator.getAxis( AxisType.VERTICAL,
                                                     	null,
                                                     	null, 
							null, false);

			// The fresh DataSet is seeded from the template before the line and symbol switches
			// are set, so the switches are not overwritten by the template values.
			DataSet createDataSet=new DataSet();
			ReportPlotType.LINE_SCATTER.initializeDataSet( createDataSet, templatePlotData );
			createDataSet.setBoolean("appearance.showLine",wantLine );

			createDataSet.setBoolean("symbol.show",wantSymbol);

			StringValue sxAxis = new StringValue( xAxis,"AxisId");
			createDataSet.replaceValue(sxAxis, "xAxis");
			
                    	StringValue syAxis = new StringValue(yAxis, "AxisId" );
                    	createDataSet.replaceValue(syAxis, "yAxis" );

			// Without a caller-supplied reference, the table is wrapped in a new ExternalValue, so
			// "source" is always set.
			if (tableReference==null)
				tableReference=new ExternalValue(table);

			createDataSet.replaceValue ( tableReference, "source" );
			// Either column name may be null here if it failed validation above.
			createDataSet.setString( "xColumn", xColumn );
			createDataSet.setString( "yColumn", yColumn );
			
                	return graphManipulator.addPlotData( createDataSet );
		} catch (DataSetException e) {
			Unexpected.exception(e);
		}
		return null;
	}

	public string createFromTable( GraphManipulator graphManipulator, ExternalValue tableReference,
					    				TableValue table, string xColumn, string yColumn )
	{
		LineScatterTemplateMatcher matcher=new LineScatterTemplateMatcher(wantLine, wantSymbol);
		DataSet templatePlotData=graphManipulator.findTemplatePlotData(matcher);
		return createFromTable (graphManipulator,templatePlotData, tableReference,
					table, xColumn,  yColumn );
	}



	/// <summary>
	/// Example with selection [a,b,c]: with pairXY the plots are (a,b) and (c,null). Without it
	/// they are (a,b) and (a,c). A selection of just [a] still yields (a,null) through the i == 1
	/// condition. The template is looked up once and shared by all plots.
	/// </summary>
	public  string[] createFromTable( GraphManipulator graphManipulator, ExternalValue tableReference,
									TableValue table, string[] selectedColumns )
	{
		LineScatterTemplateMatcher matcher=new LineScatterTemplateMatcher(wantLine, wantSymbol);
		DataSet templatePlotData=graphManipulator.findTemplatePlotData(matcher);
		
 		
		ArrayList plotIdList=new ArrayList();
		// now just fake it, in order to get the last in as well
	        if (selectedColumns.Length > 0) {
			if (pairXY) {
				for (int i=0;i < selectedColumns.Length; i+=2) { 
					
					string xColumn = selectedColumns[i];
					string yColumn = null; 
					if (i+1 < selectedColumns.Length) { 
						yColumn = selectedColumns[i+1];
					}
					string plotId = createFromTable(graphManipulator,templatePlotData,tableReference, table, xColumn, yColumn );
					if (plotId!=null)
						plotIdList.Add(plotId);
				} 
			}
			else {
				string xColumn = selectedColumns[0];
				for (int i=1;i < selectedColumns.Length || i == 1; i++) { // the i == 1 just fakes it.
                        		string yColumn = null; 
					if (i < selectedColumns.Length) {
						yColumn = selectedColumns[i];
					}
					string plotId = createFromTable(graphManipulator,templatePlotData, tableReference, table, xColumn, yColumn );
					if (plotId!=null)
						plotIdList.Add(plotId);
				}
			}
		} else {
		    	// With an empty selection, the columns come from the table's default plot info.
		    	// They stay null unless that info is an XYPlotInfo.
		    	string xColumn =  null;
                	string yColumn = null; 
			PredefinedValuePlot.PlotInfo plotInfo=PredefinedValuePlot.getDefaultPlotInfo( table, true );
			if (plotInfo is PredefinedValuePlot.XYPlotInfo) {
			    	PredefinedValuePlot.XYPlotInfo plotInfo2=(PredefinedValuePlot.XYPlotInfo)plotInfo;
				xColumn=plotInfo2.xColumn;
				yColumn=plotInfo2.yColumn;
			} 
			string plotId = createFromTable( graphManipulator,templatePlotData, tableReference, table, xColumn, yColumn );
			if (plotId!=null)
						plotIdList.Add(plotId);
		}

		// Pairs whose creation returned null are left out, so the array can be shorter than the
		// number of pairs tried.
		string[] plotIdArray=new string[plotIdList.Count];
		plotIdList.CopyTo(plotIdArray);
		return plotIdArray;
	}

    }
}
