/*
 * Initialize is an empty static method; calling it changes nothing.
 */
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam;

public class TamCommonAddOn {
    public static void Initialize( ) {
    }
}
