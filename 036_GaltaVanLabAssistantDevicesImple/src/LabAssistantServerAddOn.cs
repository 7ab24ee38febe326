using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Util;
using GaltaVan.Diagnostics;
using GaltaVan.Util;

/// <summary>
/// This is the entry-point for the calorimetry server add-on.
/// These methods are called by the host application.
/// </summary>
public class LabAssistantServerAddOn
{
    public static void Initialize() {
        // Common add-on initialization runs after the calorimetry log line, on every Initialize
        // call.
        LabAssistantCore.StandardLogger.Info("Initializing Calorimetry");

        LabAssistantCommonAddOn.Initialize();
    }

    public static void Start(string[] args) {
        LabAssistantCore.StandardLogger.Info("Starting Calorimetry");
    }

    public static void ShutDown() {
    }
}
