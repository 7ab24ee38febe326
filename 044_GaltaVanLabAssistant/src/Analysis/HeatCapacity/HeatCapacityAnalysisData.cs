/*
 * Links analysis data to a heat capacity results analyser by passing it to the AnalysisData base
 * constructor. The class adds no state or behaviour of its own, so all other behaviour comes from
 * the base class.
 */
using GaltaVan;
using GaltaVan.Util.StdMath;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Binary;
using GaltaVan.DataSets.ExpData;
using GaltaVan.UI;
using GaltaVan.UI.Filters;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Core.DataSets;
using GaltaVan.LabAssistant.Core.Analysis;

using GaltaVan.LabAssistant.Analytics;
using GaltaVan.LabAssistant.Reports.Calorimetry;
using GaltaVan.LabAssistant.Reports.Calorimetry.Heat;
using GaltaVan.LabAssistant.Experiments.Analysis;

using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Balance;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;

using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.ArrheniusExp;

using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace GaltaVan.LabAssistant.Analysis.HeatCapacity
{
    public class HeatCapacityAnalysisData : AnalysisData
    {
        /// <summary>
        /// The parameter type only accepts a HeatCapacityResultsAnalyser, so handing in another
        /// analyser type fails at compile time.
        /// </summary>
        public HeatCapacityAnalysisData( HeatCapacityResultsAnalyser resultsAnalyser )
            : base(resultsAnalyser)
        {
        }
    }
}
