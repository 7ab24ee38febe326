using PtData = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.PtData;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat;
// Ambient Thermostat Server - Bath Data
//
// This class holds all the variables used to describe a Bath

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    public class BathData
    {
        /// <summary>
        /// The ptData initializer runs before this body, so these defaults always land on that
        /// fresh instance.
        /// </summary>
        public BathData()
        {
            ptData.adSpan= 5.0;
            ptData.gain = 5.0;
            ptData.offset = 0.0;
            ptData.rRef = 180.0;
            ptData.rFullRef = 182.2;
            ptData.r0 = 100.0;
        }
        /// <summary>
        /// Public and reassignable; replacing it discards the constructor defaults.
        /// </summary>
        public PtData ptData= new PtData();
    }
}
