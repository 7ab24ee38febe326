using System.Diagnostics.Contracts;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.MultiCal
{
    using GaltaVan.LabAssistant.Devices.Implementations;


    /// <summary>
    /// Transfer constants from the ampoule and bath inputs to the temperature and its rate of
    /// change.
    /// </summary>
    class TemperatureDynamicsParameters
    {
        internal TemperatureConstant uAToDTDt; // delay elements (ampoule peltier):
        internal TemperatureConstant uBToDTDt; // delay elements (ampoule peltier):
        internal TemperatureConstant uAToDT; // delay elements (ampoule peltier):
        internal TemperatureConstant uBToDT; // delay elements (ampoule peltier):

        /// <summary>
        /// Kept separate from uBToDTDt even though both usually hold the same setting.
        /// </summary>
        internal TemperatureConstant DTBathToDTDt; // in a normal TAM, this is same setting, as uB to DT/Dt
        internal TemperatureConstant tauB;

        public TemperatureDynamicsParameters()
        {
        }
    }
}
