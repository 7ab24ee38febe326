/*
 * Registers the non-isothermal ampoule wizard. It supplies the wizard's localized name,
 * description and category, and the types used for its controller, form and client cache.
 */
using GaltaVan.LabAssistant.Core;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule {
	/// <summary>
	/// Wizard information.
	/// </summary>
	public class NonIsothermalAmpouleWizardInfo : BaseExperimentControllerInfo {
		public NonIsothermalAmpouleWizardInfo() {
			name = LabAssistantResources.GetDefaultString( "ew_StdTempStepAmpoule" );
			description = LabAssistantResources.GetDefaultString( "ew_StdTempStepAmpoule_Descr" );
			category = LabAssistantResources.GetDefaultString( "ewc_NonIsoAmpoule" );

			// One run of this wizard yields a single result.
			generatesMultipleResults = false;
			controllerClass = typeof( NonIsothermalAmpouleWizard );
			controllerFormClass = typeof( NonIsothermalAmpouleWizardForm );
			clientCacheClass = typeof( NonIsothermalAmpouleWizardClientCache );
			// Both bitmaps are looked up against the resources of AmpouleWizardForm, so this
			// wizard shows the same images as the ampoule wizard.
			largeImage = ImageLoader.loadBitmapFromResource( typeof( Calorimetry.Ampoule.AmpouleWizardForm ), "ampoule.bmp", false );
			smallImage = ImageLoader.loadBitmapFromResource( typeof( Calorimetry.Ampoule.AmpouleWizardForm ), "ampoule_sm.bmp", false );
		}
	}
}
