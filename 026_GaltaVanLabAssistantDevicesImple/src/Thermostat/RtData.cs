/*
 * Adds a constant Seebeck coefficient and a tau value to AdData.
 */
using GaltaVan.Com;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    public class RtData : AdData
    {
        public double constantSeebeck;
        public double tau;

        /// <summary>
        /// Any temperature yields the stored constantSeebeck value unchanged.
        /// </summary>
        public double calculateSeebeck(double temperature) {
            return constantSeebeck;
        }
    }
}
