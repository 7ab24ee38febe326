/*
 * Describes the gain validation experiment to the experiment framework: its display name,
 * description and category, that it produces a single result, and the controller, form and client
 * cache types to create. The constructor only fills inherited fields.
 */
using GaltaVan.UI;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation
{
	/// <summary> Information about the calorimeter validation experiment. 
	///	</summary>
	///
	public class CalorimeterValidationWizardInfo: BaseExperimentControllerInfo
	{
		/// <summary> Initializes a new instance of the CalorimeterValidationWizardInfo class. 
		///	</summary>
		///
		public CalorimeterValidationWizardInfo()
		{
			name = "Gain validation";
			description = "Validation of a calorimeter";
			category = "Validation";
			this.generatesMultipleResults = false;
			controllerClass = typeof(CalorimeterValidationWizard);
			controllerFormClass = typeof(CalorimeterValidationWizardForm);
			clientCacheClass = typeof(CalorimeterValidationWizardClientCache);
            // Both images are loaded from resources located through AmpouleWizardForm's type
            // rather than this wizard's own type.
            largeImage = ImageLoader.loadBitmapFromResource(typeof(AmpouleWizardForm), "ampoule.bmp", false);
            smallImage = ImageLoader.loadBitmapFromResource(typeof(AmpouleWizardForm), "ampoule_sm.bmp", false);
		}
	}
}
