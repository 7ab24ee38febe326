/*
 * Sizing constants for multi-calorimeter devices: the multi variant has 4 RPCs of 12 calorimeters
 * (12×4=48), while the six variant has one RPC holding only 6.
 */
#region Using directives

#endregion

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
    public class MultiCalorimeterCommon
    {
        public const int NUM_CALORIMETERS_PER_RPC = 12;

        public const int NUM_RPCS_PER_DEVICE_MULTI = 4;
        public const int NUM_RPCS_PER_DEVICE_SIX = 1;

        public const int NUM_CALORIMETERS_MULTI = 48;
        public const int NUM_CALORIMETERS_SIX = 6;
    }
}
