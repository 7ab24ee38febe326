/*
 * Receives notifications from a TAM4 calorimeter. Methods ending in Callback report a setting
 * command with the values it used, covering heater regulation, Laplace settings, AD and DA
 * constants, gain, bit mux and cooler output. The other methods stream time-stamped data such as
 * raw AD and power, heater feedback, regulation state and quality, and sensor voltages.
 * GainSelector's nested listener overrides three of these through TAM4CalorimeterAdapter.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	public interface TAM4CalorimeterListener {
		/// <summary>
		/// Callback from command "$FCHeaters x"
		/// </summary>
		void SetRegulationHeaterCallback(
			double _time, int counterHeater, int regHeater, int calibrationHeater, double counterPower);

		/// <summary>
		/// Callback from command "$FCRegulationMethod x"
		/// </summary>
		void SetRegulationMethodCallback(double _time, int method, double data1, double data2, double data3);

		void SetRegulationQualityFilterCallback(double _time, double tau, double maxFilterTau);		

		void SetHeaterLaplaceTransformCallback(double _time, int laplaceTableLength, int heaterDelay, float minTau, float maxTau);

		void SetLaplaceTimingCallback(double _time, int impulseLength, int regulationTimeOffset);

		void CalibrateCallback(double _time, double power, double time);

		void ResetIntegralCallback(double _time);

		void SetHeaterFeedbackMUXCallback(double _time, int point, bool negate);
				
		void SetADCoefficientsCallback(double _time, double adOffset, double uToP);
		void SetHeatflowCorrectionCallback(double _time, double gain, double offset);
		void SetSingleHeaterADConstantsCallback(double _time, int indexHeater, double uRefHeaterFeedback, double rRefHeaterFeedback);
		void SetHeaterDAConstantsCallback(double _time, int heater, double resistance, double currentReference);
		void SetHeaterGainAndOffsetCallback(double _time, int heater, double gain, double offset);
		
		void SetDifferentialMeasurementCallback(double _time, bool useDifferentialMeasurement);		
		/// <summary>
		/// GainSelector takes hiGain as the gain now in effect, ends its change countdown and
		/// discards older readings.
		/// </summary>
		void SetTwinAdGainCallback(double _time, bool hiGain, double gain, double adAdditionalOffset);

		void SetDAOutputOverrideCallback(double _time, int heater, double da);

		void setCoolerDACallback(double _time, float value);
		void enableCoolerDACallback(double _time, bool enable);
		void SetCoolerRegDACallback(double _time, float daPeltier);

		void Clear7568DACallback(double _time);
		void Set7849DACallback(double _time, int heater, double value);

		void ResetADCallback(double _time, bool fullReset);
		void SetBitMuxCallback(double _time, int value);

		/// <summary>
		/// GainSelector reads ad on a 0 to 1 scale centred at 0.5 and ignores a non-finite ad.
		/// </summary>
		void TwinRaw(double time, double ad, double power, double heat);
		/// <summary>
		/// GainSelector converts the larger magnitude of the two side powers to the AD scale.
		/// </summary>
		void TwinSeparateRaw(double time, double powerA, double powerB);
		void TwinHeaterFeedback(double time, double ad);
		void CalibrationData(double time, double duration);
		void Regulation(double time, double da, double outputPower, double pRegulationInput,
			double correctedFeedback);
		
		void RegulationPIDState(double time, double p, double i, double d, double pOutput,
			double iOutput, double target);

		void RegulationQuality(double time, double mean, double stdDev, double errorGain);
		void HeaterMeasurement(double time, float uAInternal, float uAExternal, float uBInternal, float uBExternal,
			float uX, float iRefA, float iRefB, float iRefX, float uRef);
		
		void PeltierAD(double time, float uPeltier);
		void PressureSensorAD(double time, float uPressureSensor);
		void AmpoulePressureSensorAD(double time, float uAmpoulePressureSensor);
		void TwinHeaterOutput(double time, float aOut, float bOut, float xOut);
		
		/// <summary>
		/// Delivers ten pairs of raw and heat values in one call.
		/// </summary>
		void CalibrationLump(double time, float pRaw0, float pHeat0, float pRaw1, float pHeat1, float pRaw2, float pHeat2, float pRaw3, float pHeat3, float pRaw4, float pHeat4, float pRaw5, float pHeat5, float pRaw6, float pHeat6, float pRaw7, float pHeat7, float pRaw8, float pHeat8, float pRaw9, float pHeat9);

		void LaplaceRegulation(double time, double pHeaterEst, double pRemainder, double pEstHeaterFuture);
	}
}
