/*
 * Defines a temperature-corrected constant whose corrected value is simply the range value at the
 * current temperature. Its constructors forward to the base in four ways: an explicit calibrated
 * value and calibration temperature, calibration data at a path, a default value with an undefined
 * calibration temperature, or both left undefined.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations {
    using GaltaVan.DataSets;
    using GaltaVan.Util;

    public class TemperatureConstant : TemperatureCorrectedConstant {
        public TemperatureConstant(TemperatureFunction function, FloatValue calibratedValue,
            FloatValue calibrationTemperature, TemperatureSource temperatureSource)
            : base(function, calibratedValue, calibrationTemperature, temperatureSource) {
        }

        public TemperatureConstant(TemperatureFunction function, DataSet calibrationData, string path,
            TemperatureSource temperatureSource)
            : base(function, calibrationData, path, temperatureSource) {
        }

        public TemperatureConstant(TemperatureFunction function, DoubleEx defaultValue,
            TemperatureSource temperatureSource)
            : base(function, new FloatValue(defaultValue), new FloatValue(DoubleEx.Undefined),
                temperatureSource) {
        }

        public TemperatureConstant(TemperatureFunction function, TemperatureSource temperatureSource)
            : base(function, new FloatValue(DoubleEx.Undefined), new FloatValue(DoubleEx.Undefined),
                temperatureSource) {
        }

        /// <summary>
        /// Ignores the calibrated value and the value at the calibration temperature, and returns
        /// the current-temperature value unchanged.
        /// </summary>
        protected override double calculateCorrectedValue(double calibratedValue,
            double rangeCalibratedValueAtCurrTemp, double rangeCalibratedValueAtCalTemp) {
            return rangeCalibratedValueAtCurrTemp;
        }
    }
}
