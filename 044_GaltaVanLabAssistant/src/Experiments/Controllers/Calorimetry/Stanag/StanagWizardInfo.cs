/*
 * Describes the STANAG 4582 experiment by setting inherited descriptor fields in its constructor.
 * The experiment runs through StanagWizard but reuses the ampoule wizard's form, mini viewer,
 * client cache and bitmaps, and is listed under the ampoule category.
 */
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.DataSets.ExpData;
using GaltaVan.DataSets.Binary;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Core.Analysis;

using GaltaVan.LabAssistant.Analytics;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Arrhenius;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.ArrheniusExp;
using GaltaVan.LabAssistant.Reports.Calorimetry;
using GaltaVan.LabAssistant.Reports.Calorimetry.Arrhenius;
using GaltaVan.LabAssistant.Analysis.Arrhenius;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Stanag
{
    public class StanagWizardInfo : BaseExperimentControllerInfo
    {
        public StanagWizardInfo()
        {
            name = "STANAG 4582";
            description = "Performs a NATO STANAG 4582 experiment";
            // The category text comes from a resource lookup on the ewc_Ampoule key, so it follows
            // the resource data rather than a literal.
            category = LabAssistantResources.GetDefaultString("ewc_Ampoule");
            // False marks that a run yields a single result.
            generatesMultipleResults = false;
            controllerClass = typeof(StanagWizard);
            controllerFormClass = typeof(Ampoule.AmpouleWizardForm);
            miniViewerClass = typeof(Ampoule.AmpouleWizardMiniForm);
            clientCacheClass = typeof(Ampoule.AmpouleWizardClientCache);
            largeImage = ImageLoader.loadBitmapFromResource(typeof(Ampoule.AmpouleWizardForm), "ampoule.bmp", false);
            smallImage = ImageLoader.loadBitmapFromResource(typeof(Ampoule.AmpouleWizardForm), "ampoule_sm.bmp", false);
        }
    }
}
