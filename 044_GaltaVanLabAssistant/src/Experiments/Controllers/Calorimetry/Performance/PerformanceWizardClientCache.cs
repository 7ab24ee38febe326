/*
 * Holds the performance wizard's time-marker vector. The vector is fetched once in the constructor
 * and exposed read-only.
 */
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.RunSequences;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ResultsDataSet;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers.Common;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Performance
{
    public class PerformanceWizardClientCache : CalorimetricExperimentWizardClientCache
    {
        GaltaVan.DataSets.VectorValue timeMarkers;
        public PerformanceWizardClientCache(PerformanceWizard wizard) : base(wizard)
        {
            // Markers are read at construction, not in an InitAll override, so they reflect the
            // wizard's state at that moment only.
            timeMarkers = wizard.getTimeMarkers();
        }

        public VectorValue TimeMarkers
        {
            get { return this.timeMarkers; }
        }
    }
}
