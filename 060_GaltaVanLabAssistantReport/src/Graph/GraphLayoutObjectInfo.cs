/*
 * Wraps a graph's DataSet as a report layout object and applies plot edits to it. Each edit method
 * raises BeforeGraphDataUpdate, then opens a GraphManipulator on the current DataSet inside a
 * using block so it is disposed once the change is done, and then raises AfterGraphDataUpdate.
 * This lets subscribers bracket every change. If the manipulator throws, the After event is not
 * raised.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class GraphLayoutObjectInfo : LayoutObjectInfo
	{
		private DataSet graphData;

        internal event EventHandler BeforeGraphDataUpdate;
		internal event EventHandler AfterGraphDataUpdate;

        public GraphLayoutObjectInfo(DataSet graphData)
		{
			this.graphData = graphData;
		}

		internal DataSet getGraphData()
		{
			return graphData;
		}

        /// <summary>
        /// Swaps the DataSet reference without raising either update event, so later edits act on
        /// the new instance.
        /// </summary>
        internal void setGraphData(DataSet graphData)
        {
            this.graphData = graphData;
        }

        /// <summary>
        /// Returns the same instance as getGraphData, not a copy.
        /// </summary>
        public override DataSet toDataSet()
        {
			return graphData;
		}

		internal void AddPlotParts(PlotPartInfo[] plotPartInfos, string[] specifiedNames, string[] tableNames, string[] sampleNames)
		{
            if (BeforeGraphDataUpdate != null)
            {
                BeforeGraphDataUpdate(this, EventArgs.Empty);
            }
            using (GraphManipulator gm = new GraphManipulator(this.graphData))
            {
                // specifiedNames is indexed in step with plotPartInfos, so it must be at least as
                // long. Each new part is named using the id that addPlotPart returns.
                for (int i = 0; i < plotPartInfos.Length; i++)
                {
					string id = gm.addPlotPart(plotPartInfos[i], null);
					gm.SetSpecifiedName(id, specifiedNames[i]);
                }
            }
            if (AfterGraphDataUpdate != null)
            {
                AfterGraphDataUpdate(this, EventArgs.Empty);
            }
		}

		internal string AddPlot(ReportPlotData plotData)
		{
            if (BeforeGraphDataUpdate != null)
            {
                BeforeGraphDataUpdate(this, EventArgs.Empty);
            }
            string result;
            using (GraphManipulator gm = new GraphManipulator(this.graphData))
            {
                result = gm.AddPlotData(plotData);
            }
            if (AfterGraphDataUpdate != null)
            {
                AfterGraphDataUpdate(this, EventArgs.Empty);
            }
            return result;
        }

        internal void RemovePlot(string plotId)
        {
            if (BeforeGraphDataUpdate != null)
            {
                BeforeGraphDataUpdate(this, EventArgs.Empty);
            }
            using (GraphManipulator gm = new GraphManipulator(this.graphData))
            {
                gm.removePlot(plotId);
            }
            if (AfterGraphDataUpdate != null)
            {
                AfterGraphDataUpdate(this, EventArgs.Empty);
            }
        }

        internal void RemovePlot(ReportPlotData plotData)
        {
            if (plotData == null)
                throw new ArgumentNullException("Cannot remove using null ReportPlotData");

            // Delegates by id, so the update events fire once, through the other overload.
            RemovePlot(plotData.getPlotId());
        }
	}
}
