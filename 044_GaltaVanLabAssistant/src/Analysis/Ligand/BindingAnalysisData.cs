/*
 * Holds the analysis and results data sets for a ligand binding analysis and passes the results
 * analyser on to the AnalysisData base.
 */
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	/// <summary>
	/// Summary description for BindingAnalysisData.
	/// </summary>
	public class BindingAnalysisData : AnalysisData
	{
		internal DataSet analysisData;
		internal DataSet resultsData;

		internal BindingAnalysisData(LigandBindingResultsAnalyser resultsAnalyser, DataSet analysisData, DataSet resultsData )
            : base(resultsAnalyser)
		{
			this.analysisData = analysisData;
			this.resultsData = resultsData;
		}
	}
}
