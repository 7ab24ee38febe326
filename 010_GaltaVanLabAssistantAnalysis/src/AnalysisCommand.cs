/*
 * A UI command that carries a results analyser, which is set in the constructor and read back
 * through Analyser.
 */
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Analysis
{
    public class AnalysisCommand : UICommand
    {
        IResultsAnalyser analyser;
        public AnalysisCommand(string name, IResultsAnalyser analyser)
            : base(name)
        {
            this.analyser = analyser;
        }

        public IResultsAnalyser Analyser
        {
            get { return analyser; }
        }
    }
}
