using GaltaVan.LabAssistant.Devices.Management;


namespace GaltaVan.LabAssistant.Devices.Implementations
{
	/// <summary>
	/// A subclass of TemperatureCorrectedConstant that uses a temperature offset when variation
	/// is found.
	/// </summary>
	public class TemperatureOffsettedConstant : TemperatureCorrectedConstant
	{

		/// <summary>
		/// Constructor with corrected value in the data set. Uses the calibration temperature as the min temperature.
		/// </summary>
		/// <param name="function">The temperature function for the relative offset.</param>
		/// <param name="calibratedValue">Calibrated value. The unit with which the value
		/// is corrected.</param>
		/// <param name="calibrationTemperature">The temperature at which the calibrated
		/// value was calibrated.</param>
		/// <param name="temperatureSource">The temperature source which gives the.
		/// current temperature.</param>
		public TemperatureOffsettedConstant(TemperatureFunction function, GaltaVan.DataSets.FloatValue calibratedValue, 
			GaltaVan.DataSets.FloatValue calibrationTemperature, TemperatureSource temperatureSource)
			: base(function, calibratedValue, calibrationTemperature, temperatureSource) {}

		/// <summary>
		/// Consutrctor with the temperature and number in the <see cref="DataSet"/>. The
		/// <see cref="DataSet"/> must have a column named "Temperature" for the temperature,
		/// and one named "Constant" for the constant at that temperature.
		/// </summary>
		/// <param name="function">The temperature function for the relative offset.</param>
		/// <param name="calibrationData">A <see cref="GaltaVan.DataSets.DataSet"/>, which
		/// must have a column named "Temperature" for the temperature, and one named "Constant"
		/// for the constant at that temperature. The most efficient is to have the constants
		/// in increasing temperature values.</param>
		/// <param name="path">The path to the system config variable which should hold the name
		/// of the XML calibration file. Used to see how to update the system configuration.</param>
		/// <param name="temperatureSource">The temperature source which gives the.
		/// current temperature.</param>
		public TemperatureOffsettedConstant(TemperatureFunction function, GaltaVan.DataSets.DataSet calibrationData, 
			string path, TemperatureSource temperatureSource)
			: base(function, calibrationData, path, temperatureSource) {}

		/// <summary>
		/// Adds an offset equal to the relative correction. 
		/// </summary>
		/// <param name="calibratedValue">The calibrated value.</param>
		/// <param name="rangeCalibratedValueAtCurrTemp">The calibrated value at the range calibrated 
		/// value's current temperature.</param>
		/// <param name="rangeCalibratedValueAtCalTemp">The calibrated value at the 
		/// range calibrated value's calibration temperature.</param>
		/// <returns>Calibrated value with calibration temperature offset.</returns>
		protected override double calculateCorrectedValue(double calibratedValue, 
			double rangeCalibratedValueAtCurrTemp, double rangeCalibratedValueAtCalTemp)
		{
			// The correction is additive, not a ratio: calibratedValue 10.0 with range values 2.5
			// at current and 2.0 at calibration temperature gives 10.5. When current temperature
			// equals calibration temperature the difference is zero and the calibrated value is
			// returned unchanged. The sign follows the range curve, so a range value lower at the
			// current temperature lowers the result by that difference.
			return calibratedValue + (rangeCalibratedValueAtCurrTemp - rangeCalibratedValueAtCalTemp);
		}
	}
}
