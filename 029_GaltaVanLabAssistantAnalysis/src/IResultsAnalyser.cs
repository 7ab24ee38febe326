using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.Analysis {
    /// <summary>
    /// An analysis that the client lists in its analysis menu (AnalysisManager holds them) and
    /// starts on the active results document.
    /// </summary>
    public interface IResultsAnalyser {
        /// <summary>
        /// The name in the analysis menu.
        /// </summary>
        string Name { get; }

        string Description { get; }

        /// <summary>
        /// What the analysis needs: the menu lists the analysers that need a results document
        /// first, and enables them only while one is active.
        /// </summary>
        ResultsAnalyserInput ExpectedInput { get; }

        /// <summary>
        /// Whether the analysis can run on these results (chosenValue may be null).
        /// </summary>
        bool CanUseInput(ResultsDocument results, Value chosenValue);

        /// <summary>
        /// Runs the analysis on the results (null when it needs none) and shows its outcome.
        /// </summary>
        void RunAnalyser(ResultsDocument results, Value chosenValue);

        /// <summary>
        /// Takes up an analysis again from the data that its report kept.
        /// </summary>
        AnalysisData RefineResults(AnalysisData results);
    }
}
