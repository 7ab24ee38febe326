using System;
using System.Xml.Serialization;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Common
{
    /// <summary>
    /// Struct which contains the settings about signal conditions.
    /// </summary>
    [Serializable()]
    public class SignalConditionsSettings
    {
        /// <summary>
        /// Initial max slope
        /// </summary>
        public DoubleEx InitialMaxSlope;
        /// <summary>
        /// Maximum slope
        /// </summary>
        public DoubleEx MaxSlope;
        /// <summary>
        /// Maximum Standard Deviation
        /// </summary>
        public DoubleEx MaxStdDeviation;
        /// <summary>
        /// Length of the fit window
        /// </summary>
        public DoubleEx FitWindowLength;

        /// <summary>
        /// Values are kept as given; the checker is not built here.
        /// </summary>
        public SignalConditionsSettings(DoubleEx initialMaxSlope, DoubleEx maxSlope,
            DoubleEx maxStdDeviation, DoubleEx fitWindowLength)
        {
            InitialMaxSlope = initialMaxSlope;
            MaxSlope = maxSlope;
            MaxStdDeviation = maxStdDeviation;
            FitWindowLength = fitWindowLength;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="GaltaVan.LabAssistant.Devices.DeviceTypes.Common.SignalConditionsSettings"/> class.
        /// </summary>
        public SignalConditionsSettings()
        {
        }
    }
}
