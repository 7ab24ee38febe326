using GaltaVan.Util;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Devices.Implementations
{
	/// <summary>
	/// Functions exactly like a TemperatureCorrectedConstant except that the scale
	/// factor between the value at current temperature and the value at calibration
	/// temperature is used rather than the simple difference.
	/// </summary>
	public class TemperatureScaledConstant : TemperatureCorrectedConstant
	{
		public TemperatureScaledConstant(TemperatureFunction function, FloatValue calibratedValue,
			FloatValue calibrationTemperature, TemperatureSource temperatureSource) :
			base(function, calibratedValue, calibrationTemperature, temperatureSource)
		{}

		public TemperatureScaledConstant(TemperatureFunction function, DataSet calibrationData,
			string path, TemperatureSource temperatureSource) :
			base(function, calibrationData, path, temperatureSource)
		{}

		protected override double calculateCorrectedValue(double calibratedValue,
			double rangeCalibratedValueAtCurrTemp,
			double rangeCalibratedValueAtCalTemp)
		{
			// A zero function value at the calibration temperature makes this division infinite or
			// NaN.
			return calibratedValue * rangeCalibratedValueAtCurrTemp / rangeCalibratedValueAtCalTemp;
		}
	}
}
