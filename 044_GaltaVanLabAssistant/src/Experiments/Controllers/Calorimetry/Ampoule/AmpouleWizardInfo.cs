/*
 * Registers the standard ampoule experiment by filling the base-class descriptor fields in its
 * constructor. The name, description and category come from resource keys. The descriptor names
 * the controller, form, mini viewer and client cache types, and loads the large and small images.
 * These images are found against AmpouleWizardForm.
 */
using GaltaVan.IO;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Analysis.Thermo;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule
{
   public class AmpouleWizardInfo:BaseExperimentControllerInfo
   {
		public AmpouleWizardInfo()
		{
        	name = LabAssistantResources.GetDefaultString("ew_StdAmpoule");
         description = LabAssistantResources.GetDefaultString("ew_StdAmpoule_Descr");
		   category = LabAssistantResources.GetDefaultString("ewc_Ampoule");			

			// This experiment produces a single result, not several.
			generatesMultipleResults = false;
			controllerClass = typeof(AmpouleWizard);
         controllerFormClass = typeof(AmpouleWizardForm);
         miniViewerClass = typeof(AmpouleWizardMiniForm);
			clientCacheClass = typeof(AmpouleWizardClientCache);
			largeImage = ImageLoader.loadBitmapFromResource(typeof(AmpouleWizardForm), "ampoule.bmp", false);
			smallImage = ImageLoader.loadBitmapFromResource(typeof(AmpouleWizardForm), "ampoule_sm.bmp", false);
		}
   }
}
