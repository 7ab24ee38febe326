/*
 * Groups eight TemperatureConstant fields that the Tam4 calorimeter code in this namespace can set
 * and read as a set. The fields are internal and have no logic of their own.
 */
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
    internal class TemperatureDynamicsParameters
    {
        internal TemperatureConstant uAToDTDt;
        internal TemperatureConstant uBToDTDt;
        internal TemperatureConstant uAToDT;
        internal TemperatureConstant uBToDT;
        internal TemperatureConstant DTBathToDTDt;
        internal TemperatureConstant tauBath;
        internal TemperatureConstant uHeatsinkToDT;
        internal TemperatureConstant uHeatsinkOffset;
    }
}
