/*
 * Registers the client-side extensions at startup. The common add-on is initialized first. After
 * that come, in order, device interface base types, experiment wizard controllers, results viewers
 * keyed by name, a table settings factory and column function, analysers, and run-sequence editor
 * factories. Many controllers and analysers are added only when
 * LabAssistantSettings.IncludeFullMenus is true, and BalanceAnalyser only when FoolProve is false.
 * No flag guards Initialize, so a second call repeats every registration.
 */
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Accessories;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Stirrers;
using GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermometers;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Stanag;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Performance;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.Compatibility;
using GaltaVan.LabAssistant.Analysis.Ligand;
using GaltaVan.LabAssistant.Analysis.HeatCapacity;
using GaltaVan.LabAssistant.Analysis.Kinetics;
using GaltaVan.LabAssistant.Analysis.Arrhenius;
using GaltaVan.LabAssistant.Analysis.Validation;
using GaltaVan.LabAssistant.Analysis.HeatCapacityValidation;
using GaltaVan.LabAssistant.Analysis.Performance;
using GaltaVan.LabAssistant.Analysis.StandardCompliance.STANAG4582;
using GaltaVan.LabAssistant.Analysis.Balance;

/// <summary>
/// All the work is in the static Initialize. The public constructor does nothing.
/// </summary>
public class LabAssistantClientAddOn
{
    public static void Initialize()
    {
        // Runs before any client registration, so client entries are added on top of whatever the
        // common add-on has set up.
        LabAssistantCommonAddOn.Initialize();

        // Seven device interface types are registered as base interfaces, all unconditionally.
        DeviceInterfaceUIManager.addBaseInterface(typeof(ThermostatDeviceInterfaceType));
        DeviceInterfaceUIManager.addBaseInterface(typeof(CalorimeterDeviceInterfaceType));
        DeviceInterfaceUIManager.addBaseInterface(typeof(AccessoryDeviceInterfaceType));
        DeviceInterfaceUIManager.addBaseInterface(typeof(PumpDeviceInterfaceType));
        DeviceInterfaceUIManager.addBaseInterface(typeof(StirrerDeviceInterfaceType));
        DeviceInterfaceUIManager.addBaseInterface(typeof(FlowDeviceInterfaceType));
        DeviceInterfaceUIManager.addBaseInterface(typeof(ThermometerDeviceInterfaceType));

        // The ampoule and performance controllers are always registered. Stanag, non-isothermal
        // ampoule, titration, validation and flow ampoule controllers need IncludeFullMenus.
        ExperimentControllerClientManager.RegisterController(typeof(AmpouleWizardInfo));
        if (LabAssistantSettings.IncludeFullMenus)
        {
            ExperimentControllerClientManager.RegisterController(typeof(StanagWizardInfo));
            ExperimentControllerClientManager.RegisterController(typeof(NonIsothermalAmpouleWizardInfo));
        }
        // Tests the same flag as the block above. Splitting it keeps the registration order
        // interleaved with the unconditional performance controller.
        if (LabAssistantSettings.IncludeFullMenus)
        {
            ExperimentControllerClientManager.RegisterController(typeof(TitrationWizardInfo));
            ExperimentControllerClientManager.RegisterController(typeof(CalorimeterValidationWizardInfo));
        }
        ExperimentControllerClientManager.RegisterController(typeof(PerformanceWizardInfo));
        if (LabAssistantSettings.IncludeFullMenus)
        {
            ExperimentControllerClientManager.RegisterController(typeof(FlowAmpouleWizardInfo));
        }

        // Experiment-info viewers are keyed by info name and heritage viewers by heritage entry
        // name. Each key is mapped to the form type that displays it.
        ResultsDataSetFactory.RegisterExperimentInfoViewer("AmpouleExperimentInfo", typeof(AmpouleExperimentInfoForm));
        ResultsDataSetFactory.RegisterExperimentInfoViewer("NonIsothermalAmpouleExperimentInfo", typeof(NonIsoAmpouleExperimentInfoForm));
        ResultsDataSetFactory.RegisterHeritageViewer("TemperatureProfile", typeof(TempProfileViewerForm));
        ResultsDataSetFactory.RegisterHeritageViewer("FlowProfile", typeof(FlowProfileViewerForm));
        ResultsDataSetFactory.RegisterHeritageViewer("InjectionVector", typeof(InjectionVectorForm));
        ResultsDataSetFactory.RegisterHeritageViewer("RunSequences", typeof(RunSequencesViewerForm));

        TableSettingsManager.registerTableSettingsFactory(typeof(NormalizedSettingsFactory));
        // Registers the RangedDoubleColumn type under the function name "RangedDoubleColumn".
        TableValue.registerFunction(typeof(RangedDoubleColumn), "RangedDoubleColumn");

        if (LabAssistantSettings.IncludeFullMenus)
        {
            // With IncludeFullMenus true and FoolProve false, eleven analysers are added. With
            // IncludeFullMenus false and FoolProve true, only the four unconditional ones are
            // added (compatibility, kinetics, Arrhenius, performance).
            AnalysisManager.addAnalyser(typeof(LigandBindingResultsAnalyser));
            AnalysisManager.addAnalyser(typeof(LigandBindingSimulationAnalyser));
        }
        if (LabAssistantSettings.IncludeFullMenus)
        {
            AnalysisManager.addAnalyser(typeof(HeatCapacityResultsAnalyser));
        }
        AnalysisManager.addAnalyser(typeof(CompatibilityAnalyser));
        AnalysisManager.addAnalyser(typeof(KineticsAnalyser));
        AnalysisManager.addAnalyser(typeof(ArrheniusAnalyser));
        if (LabAssistantSettings.IncludeFullMenus)
        {
            AnalysisManager.addAnalyser(typeof(ValidationAnalyser));
        }
        if (LabAssistantSettings.IncludeFullMenus)
        {
            AnalysisManager.addAnalyser(typeof(HeatCapacityValidationAnalyser));
        }
        AnalysisManager.addAnalyser(typeof(PerformanceAnalyser));
        if (LabAssistantSettings.IncludeFullMenus)
        {
            AnalysisManager.addAnalyser(typeof(StanagAnalyser));
        }
        // Independent of IncludeFullMenus. Only FoolProve decides whether the balance analyser is
        // offered.
        if (!LabAssistantSettings.FoolProve)
        {
            AnalysisManager.addAnalyser(typeof(BalanceAnalyser));
        }

        // Editor factories are registered as instances, unlike the type-based registrations above.
        SequenceItemEditorManager.RegisterSettingsEditorFactory(new GaltaVan.LabAssistant.Devices.RunSequence.CalorimetryItemEditorFactory());
        SequenceItemEditorManager.RegisterSettingsEditorFactory(new GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence.ThermostatItemEditorFactory());
        SequenceItemEditorManager.RegisterSettingsEditorFactory(new GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence.FlowControllerItemEditorFactory());
    }

    public LabAssistantClientAddOn()
    {
    }
}
