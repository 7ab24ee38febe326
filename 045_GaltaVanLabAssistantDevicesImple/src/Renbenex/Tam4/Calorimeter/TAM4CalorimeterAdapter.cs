/*
 * Gives a base class for calorimeter listeners in which every callback is a virtual method with an
 * empty body. A subclass overrides only the notifications it handles and inherits no-ops for the
 * rest; HeaterCalibrator's Listener derives from it and overrides just HeaterMeasurement.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary>
	/// Calorimeter listener with empty implementations of all callbacks.
	/// </summary>
	public class TAM4CalorimeterAdapter : TAM4CalorimeterListener
	{
		/// <summary>
		/// Has no state to set up; subclasses such as the calibrator's Listener take their own
		/// owner reference in their constructors.
		/// </summary>
		public TAM4CalorimeterAdapter()
		{
		}

		/// <summary>
		/// Methods ending in Callback take the time as their first argument, named _time;
		/// CalibrateCallback also takes a separate time argument after power.
		/// </summary>
		public virtual void SetRegulationHeaterCallback(double _time, int counterHeater, int regHeater, int calibrationHeater, double counterPower)
		{
		}

		public virtual void SetRegulationMethodCallback(double _time, int method, double data1, double data2, double data3)
		{
		}

		public virtual void SetRegulationQualityFilterCallback(double _time, double tau, double maxFilterTau)
		{
		}

		public virtual void SetHeaterLaplaceTransformCallback(double _time, int laplaceTableLength, int heaterDelay, float minTau, float maxTau)
		{
		}

		public virtual void SetLaplaceTimingCallback(double _time, int impulseLength, int regulationTimeOffset)
		{
		}

		public virtual void CalibrateCallback(double _time, double power, double time)
		{
		}

		public virtual void ResetIntegralCallback(double _time)
		{
		}

		public virtual void SetHeaterFeedbackMUXCallback(double _time, int point, bool negate)
		{
		}

		public virtual void SetADCoefficientsCallback(double _time, double adOffset, double uToP)
		{
		}

		public virtual void SetHeatflowCorrectionCallback(double _time, double gain, double offset)
		{
		}

		public virtual void SetSingleHeaterADConstantsCallback(double _time, int indexHeater, double uRefHeaterFeedback, double rRefHeaterFeedback)
		{
		}

		public virtual void SetHeaterDAConstantsCallback(double _time, int heater, double resistance, double currentReference)
		{
		}

		public virtual void SetHeaterGainAndOffsetCallback(double _time, int heater, double gain, double offset)
		{
		}

		public virtual void SetDifferentialMeasurementCallback(double _time, bool useDifferentialMeasurement)
		{
		}

		public virtual void SetTwinAdGainCallback(double _time, bool hiGain, double gain, double adAdditionalOffset)
		{
		}

		/// <summary>
		/// Takes a heater index and a DA value, the same pair HeaterCalibrator passes to
		/// SetDAOutputOverride for heaters 0 to 2.
		/// </summary>
		public virtual void SetDAOutputOverrideCallback(double _time, int heater, double da)
		{
		}

		public virtual void setCoolerDACallback(double _time, float value)
		{
		}

		public virtual void enableCoolerDACallback(double _time, bool enable)
		{
		}

		public virtual void SetCoolerRegDACallback(double _time, float daPeltier)
		{
		}

		public virtual void Clear7568DACallback(double _time)
		{
		}

		public virtual void Set7849DACallback(double _time, int heater, double value)
		{
		}

		public virtual void ResetADCallback(double _time, bool fullReset)
		{
		}

		public virtual void SetBitMuxCallback(double _time, int value)
		{
		}

		/// <summary>
		/// From here on, the methods carry measured or computed data with a leading time argument
		/// instead of a Callback suffix.
		/// </summary>
		public virtual void TwinRaw(double time, double ad, double power, double heat)
		{
		}

		public virtual void TwinSeparateRaw(double time, double powerA, double powerB)
		{
		}

		public virtual void TwinHeaterFeedback(double time, double ad)
		{
		}

		public virtual void CalibrationData(double time, double duration)
		{
		}

		public virtual void Regulation(double time, double da, double outputPower, double pRegulationInput, double correctedFeedback)
		{
		}

		public virtual void RegulationPIDState(double time, double p, double i, double d, double pOutput, double iOutput, double target)
		{
		}

		public virtual void RegulationQuality(double time, double mean, double stdDev, double errorGain)
		{
		}

		/// <summary>
		/// Receives nine readings as floats; HeaterCalibrator's Listener turns each one into an
		/// averager sample, dropping NaN and infinite values.
		/// </summary>
		public virtual void HeaterMeasurement(double time, float uAInternal, float uAExternal, float uBInternal, float uBExternal, float uX, float iRefA, float iRefB, float iRefX, float uRef)
		{
		}

		public virtual void PeltierAD(double time, float uPeltier)
		{
		}

		public virtual void PressureSensorAD(double time, float uPressureSensor)
		{
		}

		public virtual void AmpoulePressureSensorAD(double time, float uAmpoulePressureSensor)
		{
		}

		public virtual void TwinHeaterOutput(double time, float aOut, float bOut, float xOut)
		{
		}

		/// <summary>
		/// Takes ten raw/heat pairs numbered 0 to 9 as twenty separate floats after time, so an
		/// override must list all twenty-one parameters in the same order.
		/// </summary>
		public virtual void CalibrationLump(double time, float pRaw0, float pHeat0, float pRaw1, float pHeat1, float pRaw2, float pHeat2, float pRaw3, float pHeat3, float pRaw4, float pHeat4, float pRaw5, float pHeat5, float pRaw6, float pHeat6, float pRaw7, float pHeat7, float pRaw8, float pHeat8, float pRaw9, float pHeat9)
		{
		}

		public virtual void LaplaceRegulation(double time, double pHeaterEst, double pRemainder, double pEstHeaterFuture)
		{
		}
	}
}
