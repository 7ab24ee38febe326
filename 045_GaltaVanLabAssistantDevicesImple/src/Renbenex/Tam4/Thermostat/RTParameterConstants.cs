/*
 * Supplies thermostat parameters that do not depend on temperature: seebeck, tau and an optional
 * offset, set at construction or later.
 */
using GaltaVan.IThermostat;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat
{
    class RTParameterConstants:RTParametersFunction
    {
        private RTParameters pars = new RTParameters();
        internal RTParameterConstants( double seebeck, double tau)
        {
            setParameters( seebeck, tau);
        }

        internal RTParameterConstants(double seebeck, double tau,double rtUOffset)
        {
            setParameters(seebeck, tau, rtUOffset);
        }

        /// <summary>
        /// The temperature is ignored and the same instance is returned every time, so holders of
        /// it see later setParameters changes.
        /// </summary>
        public RTParameters getParameters( double temperature)
        {
            return pars;
        }

        internal void setParameters(double seebeck, double tau)
        {
            // With no offset given, the offset is set to 0.
            setParameters(seebeck, tau, 0);
        }

        internal void setParameters(double seebeck, double tau, double rtUOffset)
        {
            pars.seebeck = seebeck;
            pars.tau = tau;
            pars.rtUOffset = rtUOffset;
        }
    }
}
