/*
 * Checks that calibration constants are corrected for temperature, and two TAM4 gain computations.
 * Thermometer gives a settable present temperature, RangeCalibration builds the range calibration
 * points, and Calibration builds the adData set holding the constant and its calibration
 * temperature. A scaled or offsetted constant joins these three through an interpolator over the
 * range. The tests change the temperature, the constant or the range between calls to
 * getCorrectedConstant and expect the next result to follow.
 */
using NUnit.Framework;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.Util;
using TwinUtoPTrainer = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.TwinUtoPTrainer;

namespace GaltaVan.Tests.Tam4
{
	/// <summary>
	/// The calibration constants of the TAM4 calorimeters as their supervisors apply them: a
	/// constant calibrated at one temperature follows the instrument's temperature range
	/// calibration (a polynomial through the calibrated points) to the present temperature.
	/// </summary>
	public class CalibrationTests
	{
		/// <summary>
		/// Returns the same temperature for any time, so a test sets the present temperature by
		/// assigning the field.
		/// </summary>
		private class Thermometer : TemperatureSource
		{
			internal double temperature;

			public double getTemperature(AbsTime absTime)
			{
				return temperature;
			}
		}

		/// <summary>
		/// Takes temperature and value in alternating pairs, so the argument count must be even; no
		/// arguments give an empty range calibration.
		/// </summary>
		private static VectorValue RangeCalibration(params double[] temperatureAndValue)
		{
			VectorValue vector = new VectorValue();
			for (int i = 0; i < temperatureAndValue.Length; i += 2)
			{
				DataSet point = new DataSet();
				point.addValue(new FloatValue(temperatureAndValue[i]), "temperature", null);
				point.addValue(new FloatValue(temperatureAndValue[i + 1]), "adData.uToP", null);
				vector.Add(point);
			}
			return vector;
		}

		/// <summary>
		/// Stores the constant under the key the constant is later built with, next to the
		/// temperature it was calibrated at.
		/// </summary>
		private static DataSet Calibration(double uToP, double temperature)
		{
			DataSet adData = new DataSet();
			adData.addValue(new FloatValue(uToP), "uToP", null);
			adData.addValue(new FloatValue(temperature), "temperatureLastCalibration", null);
			return adData;
		}

		[Test]
		public void AGainCalibratedAtOneTemperatureIsScaledByTheRangeCalibrationAndFollowsANewCalibration()
		{
			PrimitiveTypes.registerTypes();
			Thermometer thermometer = new Thermometer { temperature = 25.0 };
			VectorValue range = RangeCalibration(15.0, 0.9, 25.0, 1.0, 35.0, 1.1);
			DataSet adData = Calibration(2.0, 25.0);
			TemperatureScaledConstant uToP = new TemperatureScaledConstant(
				new TemperaturePolynomialInterpolator(range, "adData.uToP", 1), adData, "uToP", thermometer);

			// At the calibration temperature the range ratio is 1.0 / 1.0, so the constant stays
			// 2.0; at 35 degrees it is 1.1 / 1.0, giving 2.0 × 1.1 = 2.2.
			Assert.AreEqual(2.0, uToP.getCorrectedConstant(AbsTime.Now), 1e-9);
			thermometer.temperature = 35.0;
			Assert.AreEqual(2.2, uToP.getCorrectedConstant(AbsTime.Now), 1e-9);

			// A new constant of 3.0 at the same 35 degrees gives 3.0 × 1.1 = 3.3.
			adData.setFloat("uToP", 3.0);
			Assert.AreEqual(3.3, uToP.getCorrectedConstant(AbsTime.Now), 1e-9);
		}

		[Test]
		public void AConstantStoppedAndStartedAgainFollowsANewRangeCalibration()
		{
			PrimitiveTypes.registerTypes();
			Thermometer thermometer = new Thermometer { temperature = 35.0 };
			VectorValue range = RangeCalibration(25.0, 1.0, 35.0, 1.1);
			TemperatureScaledConstant uToP = new TemperatureScaledConstant(
				new TemperaturePolynomialInterpolator(range, "adData.uToP", 1), Calibration(2.0, 25.0), "uToP", thermometer);
			Assert.AreEqual(2.2, uToP.getCorrectedConstant(AbsTime.Now), 1e-9);

			uToP.stop();
			uToP.start();
			// A second point at 35 degrees: the fitted line then passes 1.2 there.
			DataSet point = new DataSet();
			point.addValue(new FloatValue(35.0), "temperature", null);
			point.addValue(new FloatValue(1.3), "adData.uToP", null);
			range.Add(point);
			// With the fit still at 1.0 at the calibration temperature of 25 degrees, the expected
			// value is 2.0 × 1.2 / 1.0 = 2.4.
			Assert.AreEqual(2.4, uToP.getCorrectedConstant(AbsTime.Now), 1e-9);
		}

		[Test]
		public void AnOffsetIsShiftedByTheRangeCalibrationAndWithoutOneStaysAsCalibrated()
		{
			PrimitiveTypes.registerTypes();
			Thermometer thermometer = new Thermometer { temperature = 35.0 };
			DataSet adData = Calibration(1.0, 25.0);
			TemperatureOffsettedConstant offset = new TemperatureOffsettedConstant(
				new TemperatureLinearInterpolator(RangeCalibration(25.0, 0.0, 35.0, 0.5), "adData.uToP"),
				adData, "uToP", thermometer);
			// The offset rises from 0.0 at the calibration temperature to 0.5 at 35 degrees and is
			// added: 1.0 + 0.5 = 1.5.
			Assert.AreEqual(1.5, offset.getCorrectedConstant(AbsTime.Now), 1e-9);

			TemperatureOffsettedConstant uncalibrated = new TemperatureOffsettedConstant(
				new TemperatureLinearInterpolator(RangeCalibration(), "adData.uToP"),
				adData, "uToP", thermometer);
			// An empty range calibration gives no shift, so the constant keeps its calibrated 1.0.
			Assert.AreEqual(1.0, uncalibrated.getCorrectedConstant(AbsTime.Now), 1e-9);
		}

		[Test]
		public void ANanoRevisionWithAnUnderscoreAfterRevGivesItsLowGain()
		{
			Assert.AreEqual(120.0, GaltaVan.LabAssistant.Devices.Implementations.Renbenex.BoardRevUtil.GetNanoApproxLowGain("320102_9101_rev_3"));
		}

		[Test]
		public void TheTwinGainFitGivesBothSidesTheGainOfTheirOwnHeater()
		{
			TwinUtoPTrainer trainer = new TwinUtoPTrainer(false, null);
			trainer.OutputChangeDuration = 0;
			// Integer division makes phases of ten samples: t 10 to 19 drives the measurement side
			// with 0.003, t 20 to 29 the reference side, and the rest are zero.
			for (int t = 0; t < 40; t++)
			{
				double measurement = t / 10 == 1 ? 0.003 : 0.0, reference = t / 10 == 2 ? 0.003 : 0.0;
				// The last two arguments are each side's drive divided by -1.7 plus a fixed offset
				// (1e-4 and -2e-4), which solve must give back as both gains and the reference
				// offset.
				trainer.input(t, measurement, reference, measurement / -1.7 + 1e-4, reference / -1.7 - 2e-4);
			}
			TwinUtoPTrainer.CalibrationResults results = trainer.solve();
			Assert.AreEqual(-1.7, results.uToPMeasurement, 1e-6);
			Assert.AreEqual(-1.7, results.uToPReference, 1e-6);
			Assert.AreEqual(-2e-4, results.uOffsetReference, 1e-9);
		}
	}
}
