namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	/// <summary>
	/// The pages that all calorimetric experiment wizards share, by their ids in
	/// <see cref="ExperimentWizard"/> and <see cref="CalorimetricExperimentWizard"/>.
	/// </summary>
	public enum CalorimetricPage
	{
		Main_ReduceData = ExperimentWizard.PAGE_HUGEHISTORY_REDUCTION,
		Main_Reducing = ExperimentWizard.PAGE_PERFORM_HUGEHISTORY_REDUCTION,
		Main_AboutToStart = ExperimentWizard.PAGE_ABOUT_TO_START,
		Main_ChooseCalorimeters = CalorimetricExperimentWizard.PAGE_CALORIMETER_DEVICE,
		Main_InitialBaselineWait = CalorimetricExperimentWizard.PAGE_INITIAL_BASELINE_WAIT,
		Main_InitialBaseline = CalorimetricExperimentWizard.PAGE_INITIAL_BASELINE,
		Main_FinalBaselineWait = CalorimetricExperimentWizard.PAGE_FINAL_BASELINE_WAIT,
		Main_FinalBaseline = CalorimetricExperimentWizard.PAGE_FINAL_BASELINE,
		Main_Done = CalorimetricExperimentWizard.PAGE_DONE,
		Main_EnterExpInfo = CalorimetricExperimentWizard.PAGE_EXPERIMENT_INFO
	}
}
