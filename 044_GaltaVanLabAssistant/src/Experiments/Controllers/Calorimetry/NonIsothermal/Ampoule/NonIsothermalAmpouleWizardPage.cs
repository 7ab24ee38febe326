/*
 * Names the non-isothermal ampoule wizard's page ids as enum members. Each member equals a wizard
 * constant, so an int page id casts to and from a member directly.
 */
namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule
{
	/// <summary>
	/// The steps of <see cref="NonIsothermalAmpouleWizard"/> that its form shows pages for, by the
	/// wizard's page ids.
	/// </summary>
	public enum NonIsothermalAmpouleWizardPage
	{
		/// <summary>
		/// The values are compile-time constants of the wizard. If two constants were equal, two
		/// members would share a value, and ToString could return either name.
		/// </summary>
		Welcome = NonIsothermalAmpouleWizard.PAGE_WELCOME,
		DefineReferenceExperiment = NonIsothermalAmpouleWizard.PAGE_DEFINE_REFERENCE_EXPERIMENT,
		DefineTemperatureProfile = NonIsothermalAmpouleWizard.PAGE_DEFINE_TEMP_PROFILE,
		DecideAboutBaselines = NonIsothermalAmpouleWizard.PAGE_DECIDE_ON_BASELINES,
		DefineSignalStabilityConditions = NonIsothermalAmpouleWizard.PAGE_DEFINE_SIGNAL_CONDITIONS,
		SetInitialTemperature = NonIsothermalAmpouleWizard.PAGE_SETTING_INITIAL,
		InitialSignalstabilityBeforeInitialTemperature = NonIsothermalAmpouleWizard.PAGE_INITIALTEMP_STABILITY_WAIT,
		RunningTemperatureProfile = NonIsothermalAmpouleWizard.PAGE_RUNNING_PROFILE,
		InsertSample = NonIsothermalAmpouleWizard.PAGE_INSERT_SAMPLE,
		FinalSignalStabilityBeforeAtTemperature = NonIsothermalAmpouleWizard.PAGE_INTERMEDIATETEMP_STABILITY_WAIT,
		ObtainingIntermediateBaseline = NonIsothermalAmpouleWizard.PAGE_INTERMEDIATE_BASELINE,
		WaitForInitialSignalStability = NonIsothermalAmpouleWizard.PAGE_COLLECT_BASELINE_WITH_SAMPLE,
		ObtainingInitialBaseline = NonIsothermalAmpouleWizard.PAGE_PREPARE_SAMPLE,
		RemoveSample = NonIsothermalAmpouleWizard.PAGE_DEFINE_FINAL_BASELINE,
		WaitForFinalSignalStability = NonIsothermalAmpouleWizard.PAGE_PREPARE_FINAL_BASELINE,
		ObtainingFinalBaseline = NonIsothermalAmpouleWizard.PAGE_COLLECT_FINAL_BASELINE
	}
}
