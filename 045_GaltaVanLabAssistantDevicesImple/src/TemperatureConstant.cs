/*
 * A temperature-corrected constant whose corrected value is simply the temperature function's
 * value at the current temperature. The calibrated value and its calibration temperature matter
 * only through the base class fallbacks. The four constructors differ in where those two values
 * come from: given values, a data set path plus its "temperatureLastCalibration" entry, a default
 * value with an undefined temperature, or both undefined. The base constructor starts the function
 * and subscribes to both values, so each instance is live as soon as it is built.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations
{
    using GaltaVan.DataSets;
    using GaltaVan.Util;

    /// <summary>
    /// A constant which applies corrections based on temperature (i.e. an
    /// upsilon).
    /// </summary>
    public class TemperatureConstant : TemperatureCorrectedConstant
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public TemperatureConstant(TemperatureFunction function,
                                   FloatValue calibratedValue,
                                   FloatValue calibrationTemperature,
                                   TemperatureSource temperatureSource)
            : base(function,
                   calibratedValue,
                   calibrationTemperature,
                   temperatureSource)
        { }

        /// <summary>
        /// Constructor.
        /// </summary>
        public TemperatureConstant(TemperatureFunction function,
                                   DataSet calibrationData,
                                   string path,
                                   TemperatureSource temperatureSource)
            : base(function, calibrationData, path, temperatureSource)
        { }

        /// <summary>
        /// Constructor.
        /// 
        /// Creates a constant with the specified default value and
        /// undefined calibration temperature.
        /// </summary>
        public TemperatureConstant(TemperatureFunction function,
                                   DoubleEx defaultValue,
                                   TemperatureSource temperatureSource)
            : base(function,
                   new FloatValue(defaultValue),
                   new FloatValue(DoubleEx.Undefined),
                   temperatureSource)
        { }

        /// <summary>
        /// Constructor.
        /// </summary>
        public TemperatureConstant(TemperatureFunction function,
                                   TemperatureSource temperatureSource)
            : base(function,
                   new FloatValue(DoubleEx.Undefined),
                   new FloatValue(DoubleEx.Undefined),
                   temperatureSource)
        { }

        /// <summary>
        /// Calculates the corrected value based on temperature.
        /// </summary>
        protected override double calculateCorrectedValue(
            double calibratedValue,
            double rangeCalibratedValueAtCurrTemp,
            double rangeCalibratedValueAtCalTemp)
        {
            // The base calls this only when all three inputs are defined. For example, a
            // calibrated value of 2.0, 2.2 at the current temperature and 2.0 at the calibration
            // temperature gives 2.2.
            return rangeCalibratedValueAtCurrTemp;
        }
    }
}
