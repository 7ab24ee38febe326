/*
 * Product identifier strings for the Renbenex devices, declared as public constants of a partial
 * class. The eight values share one prefix and differ only in a consecutive trailing number, so no
 * two are equal.
 */
#region Using directives
#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
    /// <summary>
    /// This class defines the known productIds of the Renbenex devices.
    /// </summary>
    public partial class DeviceProductIds
    {
        public const string PID_TAM2_MULTICALORIMETER = "TM0x2000";
        public const string PID_TAM2_CALORIMETER = "TM0x2001";
        public const string PID_TAM2_THERMOSTAT = "TM0x2002";
        public const string PID_TAM2_PTMETER = "TM0x2003";
        public const string PID_TAM2_DEBUG = "TM0x2004";
        public const string PID_TAM2_NANOTESTER = "TM0x2005";
        public const string PID_TAM2_FLOWCONTROLLER = "TM0x2006";
        public const string PID_TAM2_SOLCAL = "TM0x2007";
    }
}
