/*
 * Entry point for the common add-on: its Initialize method calls
 * CalorimetryCommon_Initializer.Initialize, which performs all the calorimetry registrations.
 */
using GaltaVan.LabAssistant;
using GaltaVan.DataSets;
using GaltaVan.Rpc;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Titration;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Validation;

public class LabAssistantCommonAddOn
{
    /// <summary>
    /// Nothing here records that initialization already ran, so each call repeats every
    /// registration.
    /// </summary>
    static public void Initialize()
    {
        // Initialize the other libraries.
        CalorimetryCommon_Initializer.Initialize();

    }

}
