/*
 * Registers the calorimetry add-on's types and objects with the platform's shared registries in
 * one pass. Data-set column function types go to TableValue under string names, and info
 * collection types go to InfoCollectionManager under category keys. Capability identifiers go to
 * DeviceCapabilitiesManager under device-type strings, and run-sequence factories go to
 * RunSequenceManager. The class keeps no state of its own, so the whole effect lies in those
 * registries. LabAssistantCommonAddOn.Initialize calls Initialize, and each call performs every
 * registration again.
 */
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments;


using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

using GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule.SignalProcessor;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration.SignalProcessor;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.DeviceTypes;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers;

public class CalorimetryCommon_Initializer
{
    /// <summary>
    /// Has no early exit or flag, so every call runs all four groups of registrations in the fixed
    /// order shown.
    /// </summary>
    public static void Initialize()
    {
        #region data set functions

        // Each call pairs a column type with a string identical to that type's simple name. The
        // string, not the namespace-qualified type name, is the key handed to TableValue.
        TableValue.registerFunction(typeof(ReferenceCorrectedSignalColumn), "ReferenceCorrectedSignalColumn");
        TableValue.registerFunction(typeof(AmpouleIntegralDoubleColumn), "AmpouleIntegralDoubleColumn");
        TableValue.registerFunction(typeof(AmpouleNormalizedDoubleColumn), "AmpouleNormalizedDoubleColumn");

        TableValue.registerFunction(typeof(ApparentHeatCapacityDoubleColumn), "ApparentHeatCapacityDoubleColumn");

        // The two titration signal column variants, fabricated and simulated, are registered the
        // same way as the ampoule columns above.
        TableValue.registerFunction(typeof(FabricatedTitrationSignalColumn), "FabricatedTitrationSignalColumn");
        TableValue.registerFunction(typeof(SimulatedTitrationSignalColumn), "SimulatedTitrationSignalColumn");




        #endregion

        #region Info Collection

        // Three general experiment-info collection types, for simple, non-isothermal and
        // flow-control calorimeters, share the single key experimentInfo. The validation
        // collection below is added under that same key.
        InfoCollectionManager.RegisterInfoCollection("experimentInfo",typeof(SimpleCalorimeterGeneralInfoCollection));
        InfoCollectionManager.RegisterInfoCollection("experimentInfo",typeof(NonIsoCalorimeterGeneralInfoCollection));
        InfoCollectionManager.RegisterInfoCollection("experimentInfo",typeof(FlowControlCalorimeterGeneralInfoCollection));

        // Four sample-info collection types are registered under the key sampleInfo.
        InfoCollectionManager.RegisterInfoCollection("sampleInfo",typeof(BomicSampleInfoCollection));
        InfoCollectionManager.RegisterInfoCollection("sampleInfo",typeof(SolidSampleInfoCollection));
        InfoCollectionManager.RegisterInfoCollection("sampleInfo",typeof(StanagSampleInfoCollection));
        InfoCollectionManager.RegisterInfoCollection("sampleInfo",typeof(SolutionInfoCollection));

        // Written with its full namespace because this file has no using directive for the
        // Validation namespace.
        InfoCollectionManager.RegisterInfoCollection("experimentInfo",typeof(GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation.ValidationInfoCollection));

        #endregion

        // Capability identifiers are grouped by device-type string: accessory.pump gets the inject
        // and syringe-definition capabilities.
        DeviceCapabilitiesManager.RegisterCapability("accessory.pump", PumpCapabilityIds.Inject);
        DeviceCapabilitiesManager.RegisterCapability("accessory.pump", PumpCapabilityIds.DefineSyringe);
        // The stirrer accessory takes its capability identifier from PumpCapabilityIds, not from a
        // stirrer-specific class.
        DeviceCapabilitiesManager.RegisterCapability("accessory.stirrer", PumpCapabilityIds.ControlStirrer);
                     
        // The calorimeter device type gets thirteen capabilities, covering signal definition,
        // offsets, calibration, feedback, equilibration, heater pulses, injection and titration.
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.DefineDynamicCorrection);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.DefineFeedback);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.DefineRawHeatFlow);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.CalorimeterSignal);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.DefaultUnbalanced);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.DefineNonDifferentialMeasurement);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.DefineOffset);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.Equilibrate);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.FeedbackControl);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.HeaterPulse);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.HeatFlowGainCalibration);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.InjectionReceptacle);
        DeviceCapabilitiesManager.RegisterCapability("calorimeter", CalorimeterCapabilityIds.Titration);

        // Thermostat capabilities
        DeviceCapabilitiesManager.RegisterCapability("thermostat", ThermostatCapabilityIds.ReadCurrentTemperature);
        DeviceCapabilitiesManager.RegisterCapability("thermostat", ThermostatCapabilityIds.ReadTargetTemperature);
        DeviceCapabilitiesManager.RegisterCapability("thermostat", ThermostatCapabilityIds.ScanTemperature);
        DeviceCapabilitiesManager.RegisterCapability("thermostat", ThermostatCapabilityIds.SetTargetTemperature);


        // Flow Controller capabilities.
        DeviceCapabilitiesManager.RegisterCapability("accessory.flowControl", FlowControllerCapabilityIds.DefineTotalFlow);
        // All five fields of FlowControllerCapabilityIds are registered here under
        // accessory.flowControl.
        DeviceCapabilitiesManager.RegisterCapability("accessory.flowControl", FlowControllerCapabilityIds.ReadCurrentRh);
        DeviceCapabilitiesManager.RegisterCapability("accessory.flowControl", FlowControllerCapabilityIds.ReadTargetRH);
        DeviceCapabilitiesManager.RegisterCapability("accessory.flowControl", FlowControllerCapabilityIds.ScanRH);
        DeviceCapabilitiesManager.RegisterCapability("accessory.flowControl", FlowControllerCapabilityIds.SetTargetRH);




        // One sequence executor factory and one condition factory are registered first, then
        // action factories for pumps, thermostats, calorimeters and flow controllers. Each factory
        // is a fresh instance created in this call.
        RunSequenceManager.RegisterSequenceExecutorFactory(new GaltaVan.LabAssistant.Experiments.RunSequences.ExperimentSequenceExecutorFactory());

        RunSequenceManager.RegisterConditionFactory(new GaltaVan.LabAssistant.Devices.RunSequence.SignalStabilityConditionFactory());

        RunSequenceManager.RegisterActionFactory(new GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps.RunSequence.PumpActionFactory());

        RunSequenceManager.RegisterActionFactory(new GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence.ThermostatActionFactory());
        RunSequenceManager.RegisterActionFactory(new GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters.RunSequence.CalorimeterActionFactory());
        RunSequenceManager.RegisterActionFactory(new GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence.FlowControllerActionFactory());
    }
}
