/*
 * Describes the standard titration experiment to the controller framework. It supplies a localized
 * name, description and category from resource keys, a flag saying it produces a single result,
 * the controller, form, mini viewer and client cache types, and large and small images loaded from
 * resources alongside TitrationWizardForm2.
 */
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration
{
	public class TitrationWizardInfo : BaseExperimentControllerInfo
	{
		public TitrationWizardInfo()
		{
			name = LabAssistantResources.GetDefaultString("ew_StdTitration");
			description = LabAssistantResources.GetDefaultString("ew_StdTitration_Descr");
			category = LabAssistantResources.GetDefaultString("ewc_Titration");

			generatesMultipleResults = false;
			controllerClass = typeof(TitrationWizard);
			controllerFormClass = typeof(TitrationWizardForm2);
			miniViewerClass = typeof(TitrationWizardMiniForm);
			clientCacheClass = typeof(TitrationWizardClientCache);
			largeImage = GaltaVan.UI.ImageLoader.loadBitmapFromResource(typeof(TitrationWizardForm2),
				"syringe_lg.bmp",
				true);
			smallImage = GaltaVan.UI.ImageLoader.loadBitmapFromResource(typeof(TitrationWizardForm2), 
				"syringe_sm.bmp",
				true );
		}
	}
}
