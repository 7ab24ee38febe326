using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Report.Graph
{
    /// <summary>
    /// Represents the data required to create a plot in a report, including reference to the data, naming as well
    /// as information about whether it is a baseline data-set or not.
    /// </summary>
    public class ReportPlotData
    {
        private string plotId;
        private DataSet plotData;
        private bool isBaseline;
        /// <summary>
        /// Each plot data gets its own group, so all interactors for one plot share their selection
        /// and border state.
        /// </summary>
        private InteractorGroupViewStateHandler.GroupContext viewStateGroup =
            InteractorGroupViewStateHandler.CreateGroupContext();
        
        internal ReportPlotData(string plotId, DataSet plotData, bool isBaseline)
        {
            this.plotId = plotId;
            this.plotData = plotData;
            this.isBaseline = isBaseline;
        }

        internal string getPlotId()
        {
            return plotId;
        }

        internal string PlotId
        {
            get
            {
                return plotId;
            }
        }

        internal DataSet getPlotData()
        {
            return plotData;
        }

        internal bool IsBaseline
        {
            get
            {
                return isBaseline;
            }
        }

        internal InteractorGroupViewStateHandler.GroupContext ViewStateGroup
        {
            get
            {
                return viewStateGroup;
            }
        }        
    }
}
