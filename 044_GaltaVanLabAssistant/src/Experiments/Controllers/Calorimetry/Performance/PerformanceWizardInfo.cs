using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Performance {
	/// <summary>
	/// Information on the controller that handles the performance experiment
	/// </summary>
	public class PerformanceWizardInfo : BaseExperimentControllerInfo {

		/// <summary>
		/// Constructor. Only to be used by the Tools.
		/// </summary>
		public PerformanceWizardInfo() {
			name = "General performance";
			description = "Performs a general performance test of calorimeters";
			category = "Validation";
			generatesMultipleResults = false;
			// The controller, its form and its client cache are registered by type here. The
			// framework creates them, so these types must stay consistent with each other.
			controllerClass = typeof(PerformanceWizard);
			controllerFormClass = typeof(PerformanceWizardForm);
			clientCacheClass = typeof(PerformanceWizardClientCache);

			// The images are loaded from the ampoule wizard form's resources, so these bitmaps are
			// shared with that wizard.
			largeImage = ImageLoader.loadBitmapFromResource(
				typeof(AmpouleWizardForm), "ampoule.bmp", false);
			smallImage = ImageLoader.loadBitmapFromResource(
				typeof(AmpouleWizardForm), "ampoule_sm.bmp", false);
		}
	}
}
