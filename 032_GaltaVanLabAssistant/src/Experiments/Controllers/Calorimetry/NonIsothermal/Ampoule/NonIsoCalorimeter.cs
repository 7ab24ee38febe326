/*
 * Defines event data that carries a TemperatureProfile, and an info collection for the
 * non-isothermal calorimeter that registers one string entry, additionalInfo, under the name
 * nonIsoCalorimeterGeneral.
 */
using System;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.FlowControl;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.Ampoule;


namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal.Ampoule
{
    [Serializable]
    public class TemperatureProfileEventArgs : EventArgs
    {
        /// <summary>
        /// Set once by the constructor and exposed read-only through Profile.
        /// </summary>
        TemperatureProfile profile;

        public TemperatureProfileEventArgs(TemperatureProfile profile)
        {
            this.profile = profile;
        }

        public TemperatureProfile Profile
        {
            get
            {
                return profile;
            }
        }
    }

    [Serializable]
    public class NonIsoCalorimeterGeneralInfoCollection : InfoCollection
    {
        public NonIsoCalorimeterGeneralInfoCollection()
            : base("nonIsoCalorimeterGeneral")
        {
            addString("additionalInfo", -1, 3);
        }

        /// <summary>
        /// Deserialization constructor: the runtime calls it with the serialized data, which it
        /// hands to the base since this class adds no fields.
        /// </summary>
        protected NonIsoCalorimeterGeneralInfoCollection(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

}
