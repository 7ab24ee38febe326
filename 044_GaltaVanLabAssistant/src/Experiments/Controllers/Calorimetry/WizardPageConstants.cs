/*
 * Gives the base wizards' page ids the names that the wizard forms use. Each entry is a const
 * copied from a wizard constant, so callers compile the value into their own code.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	/// <summary>
	/// The page ids of the calorimetric experiment wizards (<see cref="ExperimentWizard"/> and
	/// <see cref="CalorimetricExperimentWizard"/>) under the names that the wizard forms show
	/// their pages by.
	/// </summary>
	public static class WizardPageConstants
	{
		/// <summary>
		/// The first three ids come from ExperimentWizard and the rest from
		/// CalorimetricExperimentWizard.
		/// </summary>
		public const int HugeReductionPage = ExperimentWizard.PAGE_HUGEHISTORY_REDUCTION;
		public const int HugeReductionProgressPage = ExperimentWizard.PAGE_PERFORM_HUGEHISTORY_REDUCTION;
		public const int AboutToBeginPhysicalProcess = ExperimentWizard.PAGE_ABOUT_TO_START;
		public const int AddCalorimeters = CalorimetricExperimentWizard.PAGE_CALORIMETER_DEVICE;
		public const int PerformSystemCalibration = CalorimetricExperimentWizard.PAGE_SIGNAL_CALIBRATION;
		public const int BeginInitialBaseline = CalorimetricExperimentWizard.PAGE_INITIAL_BASELINE_WAIT;
		public const int EndInitialBaseline = CalorimetricExperimentWizard.PAGE_INITIAL_BASELINE;
		public const int BeginFinalBaseline = CalorimetricExperimentWizard.PAGE_FINAL_BASELINE_WAIT;
		public const int EndFinalBaseline = CalorimetricExperimentWizard.PAGE_FINAL_BASELINE;
		public const int DecideOnResults = CalorimetricExperimentWizard.PAGE_DECIDE_ON_RESULTS;
		public const int ViewExperimentInformation = CalorimetricExperimentWizard.PAGE_EXPERIMENT_INFO;
		public const int DefineNormalizedSignal = CalorimetricExperimentWizard.PAGE_DEFINE_NORMALIZED_SIGNAL;
		public const int CriticalTemperatureRange = CalorimetricExperimentWizard.PAGE_DEFINE_CRITICAL_TEMPERATURE_RANGE;
	}
}
