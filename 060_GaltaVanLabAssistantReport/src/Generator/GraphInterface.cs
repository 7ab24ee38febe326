/*
 * Lets generator code add plots to one graph layout object through a GraphManipulator that is
 * built from that object at construction. Each table method first checks that both named columns
 * have localized names, then has PredefinedPlots build a line or scatter plot, and returns the new
 * plot id. The ExternalValue variants resolve the referenced TableValue and pass the reference on,
 * while the lowercase variants pass null for it. AddEventVector fills the plot data set by hand
 * instead. In every add method a given name is set and then selected on the new plot, and
 * GetPlotData reads plot data back by id.
 */
namespace GaltaVan.LabAssistant.Report.Generator {
	using GaltaVan.Util;
	using GaltaVan.UI.Documents;
	using GaltaVan.UI.Plots;
	using GaltaVan.DataSets;
	using GaltaVan.LabAssistant.Report.SpreadsheetModel;
    using GaltaVan.LabAssistant.Report.Graph;

	public class GraphInterface : ElementInterface {

        private const int SCALE = 15;

		public enum Axis {
			X=0,
			Y=1
		}
        private GraphManipulator graphManipulator;

		internal GraphInterface(ReportGenerator generator, string sourceName, LayoutObject layoutObject)
			: base(generator, sourceName, layoutObject, null)
		{
            // The cast requires the layout object's info to be a GraphLayoutObjectInfo; any other
            // info type throws InvalidCastException before the manipulator is created.
            GraphLayoutObjectInfo graphInfo = (GraphLayoutObjectInfo)layoutObject.Info;
            graphManipulator = MainGraphCreator.CreateGraphManipulator(layoutObject);
		}

        public GraphManipulator GraphManipulator {
            get {
                return graphManipulator;
            }
        }

		public LegendInterface addLegend() {
			return null;
		}


		public string AddTable(ExternalValue tableRef, string xColumn,
                              string yColumn, string name)
		{
            // The as-cast turns both a null result and a non-table result from
            // GetReferencedValue(false) into the ArgumentException below.
            TableValue table = tableRef.GetReferencedValue(false) as TableValue;
			if (table == null) {
				throw new System.ArgumentException("ExternalValue could not retrieve referenced value");
			}

			// Both column checks run before createFromTable is called, so a failed check throws
			// without adding any plot to the graph.
			if (table.getLocalizedName(xColumn) == null) {
				throw new System.ArgumentException("Tables in Graphs must be fully localized");
			}

			if (table.getLocalizedName(yColumn) == null) {
				throw new System.ArgumentException("Tables in Graphs must be fully localized");
			}

            // The reference is handed to the plot builder together with the resolved table; the
            // lowercase addTable passes null in its place.
            string plotId = PredefinedPlots.LINE.createFromTable(graphManipulator, tableRef, table, xColumn, yColumn);
            // The name is set and then selected only when one is given; with a null name neither
            // manipulator call is made.
            if (name != null) {
                graphManipulator.SetSpecifiedName(plotId, name);
                graphManipulator.SelectSpecifiedName(plotId);
            }
			return plotId;
		}

        public string addTable(TableValue table, string xColumn,
                                     string yColumn, string name)
        {
            if (table.getLocalizedName(xColumn) == null) {
                throw new System.ArgumentException("Tables in Graphs must be fully localized");
            }

            if (table.getLocalizedName(yColumn) == null) {
                throw new System.ArgumentException("Tables in Graphs must be fully localized");
            }

            // With a null reference, the plot is built from the passed table object alone.
            string plotId = PredefinedPlots.LINE.createFromTable(graphManipulator, null, table, xColumn, yColumn);
            if (name != null) {
                graphManipulator.SetSpecifiedName(plotId, name);
                graphManipulator.SelectSpecifiedName(plotId);
            }
            return plotId;
        }

        public string AddScatterTable(ExternalValue tableRef, string xColumn,
                                      string yColumn, string name)
        {
            TableValue table = tableRef.GetReferencedValue(false) as TableValue;
            if (table == null) {
                throw new System.ArgumentException("ExternalValue could not retrieve referenced value");
            }

            if (table.getLocalizedName(xColumn) == null) {
                throw new System.ArgumentException("Tables in Graphs must be fully localized");
            }

            if (table.getLocalizedName(yColumn) == null) {
                throw new System.ArgumentException("Tables in Graphs must be fully localized");
            }

            // This matches AddTable except that the plot is built with the SCATTER predefined plot
            // instead of LINE.
            string plotId = PredefinedPlots.SCATTER.createFromTable(graphManipulator, tableRef, table, xColumn, yColumn);
            if (name != null) {
                graphManipulator.SetSpecifiedName(plotId, name);
                graphManipulator.SelectSpecifiedName(plotId);
            }
            return plotId;
        }

        public string addScatterTable(TableValue table, string xColumn,
                                      string yColumn, string name)
        {
            if (table.getLocalizedName(xColumn) == null) {
                throw new System.ArgumentException("Tables in Graphs must be fully localized");
            }

            if (table.getLocalizedName(yColumn) == null) {
                throw new System.ArgumentException("Tables in Graphs must be fully localized");
            }

            string plotId = PredefinedPlots.SCATTER.createFromTable(graphManipulator, null, table, xColumn, yColumn);
            if (name != null) {
                graphManipulator.SetSpecifiedName(plotId, name);
                graphManipulator.SelectSpecifiedName(plotId);
            }
            return plotId;
        }

        /// <summary>
        /// Creates an Event plot from a VectorValue</summary>
        public string AddEventVector(VectorValue vector, Axis coordAxis, string coordKey,
                                     string name, string axisUnit, string axisQuantity)
        {
            // The color data set stays null, so the event plot type initializes the plot data set
            // with no color data set.
            DataSet colorDataSet = null;

            DataSet plotDataSet = new DataSet();
            ReportPlotType.Event.initializeDataSet(plotDataSet, colorDataSet);

            // Only the exact key "time" makes the requested coordinate axis a time axis; any other
            // key requests a plain axis.
            bool coordAxisIsTime = (coordKey == "time");

            // For X, getAxis returns an axis id for the given quantity and unit, which is stored
            // as xAxis with the coordinate key as x, and the orientation is set to 900 (90*10).
            // The Y branch fills yAxis and y and leaves the orientation as initialized.
            if (coordAxis == Axis.X) {
                string xAxis = graphManipulator.getAxis(GaltaVan.UI.Plots.AxisType.X, axisQuantity, axisUnit, null, coordAxisIsTime);
                
                plotDataSet.setString("xAxis", xAxis);
                plotDataSet.setString("x", coordKey);
                
                plotDataSet.setInteger("appearance.orientation", 90*10);
            }
            else {
                string yAxis = graphManipulator.getAxis(GaltaVan.UI.Plots.AxisType.Y, axisQuantity, axisUnit, null, coordAxisIsTime);
                plotDataSet.setString("yAxis", yAxis);
                plotDataSet.setString("y", coordKey);
            }

            // The vector is wrapped in an ExternalValue and stored under "source" before
            // addPlotData registers the data set and returns the new plot id.
            ExternalValue tableValue = new ExternalValue(vector);
            plotDataSet.replaceValue(tableValue, "source");

            string plotId = graphManipulator.addPlotData(plotDataSet);
            if (name != null) {
                graphManipulator.SetSpecifiedName(plotId, name);
                graphManipulator.SelectSpecifiedName(plotId);
            }
            return plotId;
        }

		public void addPlotPart(PlotPartInfo plotPartInfo, string tableName) {
		}

        /// <summary>
        /// Reads back, through the manipulator, the plot data for an id returned by one of the add
        /// methods.
        /// </summary>
        public DataSet GetPlotData(string plotId) {
            return graphManipulator.getPlotData(plotId);
        }
	}
}
