namespace GaltaVan.LabAssistant.Analysis
{
    /// <summary>
    /// Base class for interfaces that share an ResultsAnalyzer component.
    /// </summary>
    public abstract class AnalysisData
    {
        private IResultsAnalyser resultsAnalyser;

        /// <summary>
        /// Return the results analyser used by the analysis module.
        /// </summary>
        /// <remarks>
        /// From the view point of analysis, the resultAnalyser is really just a plain LabActivity.
        /// Use of the LabActivity interface is problematic from the view of the
        /// DBUtil layers, they use the ResultManipulator interface as their view
        /// of the object.
        /// </remarks>
        public IResultsAnalyser ResultsAnalyser
        {
            get
            {
                return resultsAnalyser;
            }
        }

        protected AnalysisData( IResultsAnalyser resultsAnalyser )
        {
            this.resultsAnalyser = resultsAnalyser;
        }
    }
}
