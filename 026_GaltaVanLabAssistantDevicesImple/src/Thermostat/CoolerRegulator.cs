/*
 * Regulates a bath's Peltier element so that the fine heater settles at a target duty (targetDA),
 * and also drives the Peltier fan, an optional additional heater and an optional prethermostat
 * setpoint. Duty reports reach the nested BathListener, which forwards them to inputHeaterDA;
 * there a heat-balance estimate (load, bath heat capacity, target temperature rate) is combined
 * with feedback on the fine heater's deviation in fast or slow mode, then filtered, rate-limited
 * and sent through TransmitOutput and DoTransmitOutput. Model constants come from a DataSet via
 * updateRegulationParameters and can be re-fitted from calibration points by CalculateConstants.
 * start must run before reports arrive, because it creates the prethermostat retriever and
 * registers the listener; stop undoes both.
 */
using System;

using GaltaVan.Diagnostics;
using GaltaVan.Util;
using GaltaVan.Util.ClassUtil;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Periphery;
using StdMath = GaltaVan.Util.StdMath;
using TAM3BathRegulatorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorRPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class CoolerRegulator
	{
		private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(CoolerRegulator));

		/// <summary>
		/// Longest gap, in the callback's time units, between two transmissions; inputHeaterDA also
		/// transmits sooner when the filtered output moves by more than 0.1.
		/// </summary>
		const double TRANSMIT_INTERVAL = 1.0;
		/// <summary>
		/// Fallback when a calibration point has no room temperature, the fan's reference
		/// temperature in regulateFan, and the floor for prethermostat recommendations above it.
		/// </summary>
		const double DEFAULT_ROOM_TEMPERATURE = 25.0;
		/// <summary>
		/// Widest distance of the prethermostat window above the zero-rate recommendation;
		/// EstimateMaxSpeedRange also uses it in both directions around the bath temperature.
		/// </summary>
		const double PreThermostatMaxPositiveDelta = 10.0;
		const double PreThermostatMaxNegativeDelta = 20.0;
		/// <summary>
		/// Prethermostat targets are rounded to multiples of this step, and changes smaller than it
		/// are not sent.
		/// </summary>
		const double PrethermostatTempQuantum = 0.1;

		const double DefaultTargetDA = 0.15;
		const double DEFAULT_BATH_HEATCAPACITY = 40000.0;
		const double DEFAULT_THERMOSTAT_FLOW_PER_KELVIN = 2.5;
		const double DEFAULT_PELTIER_COOLER_MAX_POWER = 90.0;
		const double DEFAULT_PELTIER_HEATER_MAX_POWER = 180.0;
		const double DefaultAdditionalHeaterMaxDA = 1.0;
		const bool DEFAULT_WANT_TO_USE_ADDITIONAL_HEATER = true;
		const double DefaultPeltierMinDA = -1.0;
		const bool DefaultShareOutputTimeSlots = true;

		private BathSupervisorServer server;
		private TAM3BathRegulatorRPC bathRegulator;
		private AbsoluteBathRegulator absoluteBathRegulator;

		private DoubleDelta deltaTime = new DoubleDelta();
		private EventTimer rtReportTimer = new EventTimer(2.0);

		/// <summary>
		/// Setpoint for the fine heater duty; NaN or infinity makes inputHeaterDA return before
		/// computing anything, which turns regulation off.
		/// </summary>
		double m_targetDA = 0.15;
		/// <summary>
		/// Last fan command in 0..1. It persists between calls because regulateFan only pushes it
		/// up or down near the output margins, and it is fed back as the fan rate in the load
		/// estimate.
		/// </summary>
		double fanOutput = 1.0;
		/// <summary>
		/// In relay mode, a polarity change asked for with a magnitude below this is held back and
		/// sent as zero on the old polarity.
		/// </summary>
		const double RelaySwitchProtectionThreshold = 0.03;

		/// <summary>
		/// Width of the output bands near 0 and near 1 of Peltier heating in which regulateFan
		/// ramps the fan.
		/// </summary>
		double fanPeltierMarginThreshold = 0.10;
		double fanMinimumOutput = 0.0;

		const double PreThermostatTempSubtract = 10.0;
		const double PreThermostatTempSubtractThreshold = 25.0;

		/// <summary>
		/// Smooths the Peltier command; its time constant is reset from outputTimeConstant only in
		/// updateRegulationParameters.
		/// </summary>
		RCFilter outputFilter = new RCFilter(30);

		/// <summary>
		/// Time for a full swing of the Peltier command: TransmitOutput allows 2*dt/this per call,
		/// capped at 0.5, so dt 1 with 10 gives 0.2 per call.
		/// </summary>
		double m_minDurationTransitionPeltierCurrentLimit = 10.0;
		double bathHeatCapacity = 40e3; //defined in Ws / K
		/// <summary>
		/// Bath temperature at which the modelled load is zero; guesstimateLoad lowers it by
		/// nullFluxSlowPumpDecrease while the pump runs slowly.
		/// </summary>
		double temperatureNullFlux = 40.0; //in W
		double nullFluxSlowPumpDecrease = 10.0; //in W
		double thermostatFlowPerKelvin = 2.5; //W/K
		double fanFlowPerKelvin = 0.0; //W/K

		/// <summary>
		/// Full-scale fine heater power; the target duty times this is the heat the fine heater is
		/// expected to supply.
		/// </summary>
		double heaterMaxPower = 175.0; //in W
		double peltierCoolerMaxPower = 90.0; //in W
		double peltierHeaterMaxPower = 180.0; //in W
		double additionalHeaterMaxPower = 175.0; //in W
		/// <summary>
		/// Upper duty for the additional heater before time-slot sharing and temperature derating
		/// in CalculateActualAdditionalHeaterMaxDA.
		/// </summary>
		double additionalHeaterMaxDA = 1.0;
		
		/// <summary>
		/// Null disables derating; below the minimum the additional heater is off, and between it
		/// and the full temperature its duty scales linearly.
		/// </summary>
		private static readonly double? DefaultMinTempAdditionalHeater = null;
		private double? m_minTempAdditionalHeater = DefaultMinTempAdditionalHeater;

		private static readonly double? DefaultTempFullAdditionalHeater = null;
		private double? m_tempFullAdditionalHeater = DefaultTempFullAdditionalHeater;

		private bool wantToUseAdditionalHeater = true;

		/// <summary>
		/// Starts at -1 so that the first computed value, which is never negative, differs and is
		/// sent; it is also what gets reported to the server.
		/// </summary>
		double lastAdditionalOutput = -1.0;
		/// <summary>
		/// Starts at -1 so that the first UpdateFineHeaterMaxDA always sends; the sharing flag
		/// starts at true, matching its default, so it is only sent once it differs.
		/// </summary>
		double lastTransmittedFineHeaterMaxDA = -1.0;
		bool lastTransmittedShareTimeSlots = true;

		/// <summary>
		/// Rate limiter state for TransmitOutput; the last output starts at 0, so the first
		/// commands ramp up from zero.
		/// </summary>
		DoubleDelta m_outputDeltaTimer = new DoubleDelta();
		double m_lastFiltOutput;

		/// <summary>
		/// Proportional gain on the normalized fine heater error in fast mode; it must also be
		/// above zero for a panic to force the output to a limit.
		/// </summary>
		double fastPTerm = 0.5;
		/// <summary>
		/// Lag with which slowPeltierSignal follows the fast-mode output, so slow mode takes over
		/// from roughly where fast mode was.
		/// </summary>
		double tutorTimeConstant = 30.0;
		/// <summary>
		/// Integration time constant of slow mode.
		/// </summary>
		double regulationTimeConstant = 360.0;
		/// <summary>
		/// Fast mode hands over to slow mode once the target rate has stayed unchanged this long;
		/// zero or less keeps fast mode.
		/// </summary>
		double durationStableBeforeSlowdown = 360.0;

		double outputTimeConstant = 30.0;

		/// <summary>
		/// regulateFan estimates the Peltier's far-side temperature as water temperature minus
		/// output times this.
		/// </summary>
		double peltierHeaterDeltaTemp = 40.0;
		double prethermostatFlowPerKelvin = 5.0;

		double preThermostatMinTemp = 10.0;
		double preThermostatMaxTemp = 70.0;

		/// <summary>
		/// Lowest Peltier command, where negative values cool; every output path clamps to
		/// [peltierMinDA, 1].
		/// </summary>
		double peltierMinDA = -1.0;

		/// <summary>
		/// Fast mode adds a proportional term to the heat-balance estimate; slow mode integrates
		/// the fine heater error into slowPeltierSignal.
		/// </summary>
		enum Mode
		{
			fast,
			slow,
		}

		/// <summary>
		/// Set in start from whether the regulator implements setAdditionalHeaterDA, and cleared
		/// when that call throws an RPCException.
		/// </summary>
		bool canUseAdditionalHeater = true;
		/// <summary>
		/// Share of output time slots kept by the fine heater while slots are shared; an RPC
		/// failure on the additional heater raises it to 1.0.
		/// </summary>
		double fineHeaterMaxDA = 0.3;
		bool shareOutputTimeSlots = true;

		/// <summary>
		/// Keeps the server's bath regulator and builds the listener, but registers it only in
		/// start.
		/// </summary>
		internal CoolerRegulator(BathSupervisorServer server)
		{
			this.server = server;
			bathRegulator = server.bathRegulator;

			bathListener = new BathListener(this);
		}

		/// <summary>
		/// When true, the signed output is sent as one analog value; otherwise as a magnitude plus
		/// relay polarity.
		/// </summary>
		bool useAnalogOut;
		/// <summary>
		/// Integrator state for slow mode, kept tracking the output during fast mode.
		/// </summary>
		double slowPeltierSignal;

		/// <summary>
		/// Default enum value, so a new regulator starts in fast mode.
		/// </summary>
		Mode mode;
		bool hasTimeFastStart;
		/// <summary>
		/// Time at which fast mode began or the target rate last changed; it measures how long the
		/// rate has been steady.
		/// </summary>
		double timeFastStart;
		double lastDTDt;

		/// <summary>
		/// Set when fast mode is entered as a panic; while set and the fine heater is saturated,
		/// the output is forced to a limit, and it is cleared once the heater duty is back inside
		/// its range.
		/// </summary>
		bool stillPanicking = false;

		bool hasTimeLastTransmit;
		double timeLastTransmit;
		double lastPeltierTransmit;

		bool regulatePrethermostat;

		/// <summary>
		/// Polarity last sent to the relay; it stays invalid until the first relay transmission, so
		/// that one is never held back.
		/// </summary>
		GaltaVan.Util.BooleanEx lastRelaySet;

		/// <summary>
		/// Previous clamped heat-balance estimate; its change is shifted into the output filter.
		/// </summary>
		double lastClampedEstimate;
		bool hasLastClampedEstimate = false;

		double timeLastPrethermostatThink;

		bool hasLastSetPrethermoTemp;
		double lastSetPrethermoTemp;

		/// <summary>
		/// Calls after the first are ignored until stop. The retriever is created before the
		/// listener is added because every callback reads it.
		/// </summary>
		internal void start(	
		)
		{
			if (isStarted)
			{
				return;
			}

			isStarted = true;

			deltaTime.reset();
			hasTimeLastTransmit = false;

			// Checked again on every start, so an RPC failure that cleared the flag can be undone
			// by restarting.
			canUseAdditionalHeater = server.bathRegulator.implements("setAdditionalHeaterDA");

			absoluteBathRegulator = server.AbsoluteBathRegulator;
			prethermostatBathTemperatureRetriever = new FastFloatRetriever(server.device.prethermostatBathTemperatureSetter.Value);

			bathRegulator.addListener(bathListener);

		}

		/// <summary>
		/// The listener is removed before the retriever is disposed, so no further reports are
		/// routed to inputHeaterDA once it is released.
		/// </summary>
		internal void stop(
		)
		{
			if (!isStarted)
			{
				return;
			}

			bathRegulator.removeListener(bathListener);

			isStarted = false;

			prethermostatBathTemperatureRetriever.Dispose();
		}

		/// <summary>
		/// Declares every key that updateRegulationParameters and TransferRegulationParsToDataSet
		/// use; the key "additonalHeaterMaxDA" is spelled this way in all three places, and the
		/// spellings must stay matched.
		/// </summary>
		internal static void initializeParameterData(GaltaVan.DataSets.DataSet data)
		{
			DataSetUtil.addFloatValue(data, "targetDA", DefaultTargetDA);
			DataSetUtil.addFloatValue(data, "fanPeltierMarginThreshold", 0.10);
			DataSetUtil.addFloatValue(data, "fanMinimumOutput", 0.0);

			DataSetUtil.addFloatValue(data, "minDurationTransitionPeltierCurrentLimit", 10.0);
			DataSetUtil.addFloatValue(data, "bathHeatCapacity", DEFAULT_BATH_HEATCAPACITY);
			DataSetUtil.addFloatValue(data, "temperatureNullFlux", 40.0);
			DataSetUtil.addFloatValue(data, "nullFluxSlowPumpDecrease", 10.0);
			DataSetUtil.addFloatValue(data, "thermostatFlowPerKelvin", DEFAULT_THERMOSTAT_FLOW_PER_KELVIN);
			DataSetUtil.addFloatValue(data, "fanFlowPerKelvin", 0.0);
			DataSetUtil.addFloatValue(data, "heaterMaxPower", 175.0);
			DataSetUtil.addFloatValue(data, "peltierCoolerMaxPower", DEFAULT_PELTIER_COOLER_MAX_POWER);
			DataSetUtil.addFloatValue(data, "peltierHeaterMaxPower", DEFAULT_PELTIER_HEATER_MAX_POWER);
			DataSetUtil.addFloatValue(data, "additionalHeaterMaxPower", 175.0);
			DataSetUtil.addFloatValue(data, "additonalHeaterMaxDA", DefaultAdditionalHeaterMaxDA);
			DataSetUtil.addFloatValue(data, "minTempAdditionalHeater", DefaultMinTempAdditionalHeater);
			DataSetUtil.addFloatValue(data, "tempFullAdditionalHeater", DefaultTempFullAdditionalHeater);
			DataSetUtil.addBooleanValue(data, "wantToUseAdditionalHeater", DEFAULT_WANT_TO_USE_ADDITIONAL_HEATER);
			DataSetUtil.addFloatValue(data, "fastPTerm", 0.5);
			DataSetUtil.addFloatValue(data, "tutorTimeConstant", 30.0);
			DataSetUtil.addFloatValue(data, "regulationTimeConstant", 360.0);
			DataSetUtil.addFloatValue(data, "durationStableBeforeSlowdown", 360);
			DataSetUtil.addFloatValue(data, "outputTimeConstant", 30.0);
			DataSetUtil.addFloatValue(data, "peltierHeaterDeltaTemp", 40.0);
			DataSetUtil.addFloatValue(data, "prethermostatFlowPerKelvin", 5.0);
			DataSetUtil.addFloatValue(data, "prethermostatMinTemp", 10.0);
			DataSetUtil.addFloatValue(data, "prethermostatMaxTemp", 70.0);
			DataSetUtil.addFloatValue(data, "peltierMinDA", DefaultPeltierMinDA);
			DataSetUtil.addBooleanValue(data, "shareOutputTimeSlots", DefaultShareOutputTimeSlots);
		}

		/// <summary>
		/// On any exception the warning is logged and val keeps its old value, so a missing or
		/// unreadable key leaves the current setting in place.
		/// </summary>
		private void GetFloatParameter(GaltaVan.DataSets.DataSet data, string key, ref double val)
		{
			try
			{
				val = data.getRawFloat(key);
			}
			catch (Exception e)
			{
				dbgLogger.Warn(string.Format("Failed to get float value \"{0}\"", key), e);
			}
		}

		/// <summary>
		/// Nullable variant: an undefined float becomes null through ToNullable, which switches off
		/// additional heater derating.
		/// </summary>
		private void GetFloatParameter(GaltaVan.DataSets.DataSet data, string key, ref double? val)
		{
			try
			{
				val = data.GetFloat(key).ToNullable();
			}
			catch (Exception e)
			{
				dbgLogger.Warn(string.Format("Failed to get float value \"{0}\"", key), e);
			}
		}


		/// <summary>
		/// The two boolean reads are not wrapped like the float reads, so if one of them throws,
		/// the remaining reads and the filter time constant update are skipped and the exception
		/// propagates.
		/// </summary>
		internal void updateRegulationParameters(
			GaltaVan.DataSets.DataSet data
		)
		{
			GetFloatParameter(data, "targetDA", ref m_targetDA);
			GetFloatParameter(data, "fanPeltierMarginThreshold", ref fanPeltierMarginThreshold);
			GetFloatParameter(data, "fanMinimumOutput", ref fanMinimumOutput);
			GetFloatParameter(data, "minDurationTransitionPeltierCurrentLimit", ref m_minDurationTransitionPeltierCurrentLimit);
			GetFloatParameter(data, "bathHeatCapacity", ref bathHeatCapacity);
			GetFloatParameter(data, "temperatureNullFlux", ref temperatureNullFlux);
			GetFloatParameter(data, "nullFluxSlowPumpDecrease", ref nullFluxSlowPumpDecrease);
			GetFloatParameter(data, "thermostatFlowPerKelvin", ref thermostatFlowPerKelvin);
			GetFloatParameter(data, "fanFlowPerKelvin", ref fanFlowPerKelvin);
			GetFloatParameter(data, "heaterMaxPower", ref heaterMaxPower);
			GetFloatParameter(data, "peltierCoolerMaxPower", ref peltierCoolerMaxPower);
			GetFloatParameter(data, "peltierHeaterMaxPower", ref peltierHeaterMaxPower);
			GetFloatParameter(data, "additionalHeaterMaxPower", ref additionalHeaterMaxPower);
			GetFloatParameter(data, "additonalHeaterMaxDA", ref additionalHeaterMaxDA);
			GetFloatParameter(data, "minTempAdditionalHeater", ref m_minTempAdditionalHeater);
			GetFloatParameter(data, "tempFullAdditionalHeater", ref m_tempFullAdditionalHeater);
			wantToUseAdditionalHeater = data.getRawBoolean("wantToUseAdditionalHeater");
			GetFloatParameter(data, "fastPTerm", ref fastPTerm);
			GetFloatParameter(data, "tutorTimeConstant", ref tutorTimeConstant);
			GetFloatParameter(data, "regulationTimeConstant", ref regulationTimeConstant);
			GetFloatParameter(data, "durationStableBeforeSlowdown", ref durationStableBeforeSlowdown);
			GetFloatParameter(data, "outputTimeConstant", ref outputTimeConstant);
			GetFloatParameter(data, "peltierHeaterDeltaTemp", ref peltierHeaterDeltaTemp);
			GetFloatParameter(data, "prethermostatFlowPerKelvin", ref prethermostatFlowPerKelvin);
			GetFloatParameter(data, "prethermostatMinTemp", ref preThermostatMinTemp);
			GetFloatParameter(data, "prethermostatMaxTemp", ref preThermostatMaxTemp);
			GetFloatParameter(data, "peltierMinDA", ref peltierMinDA);
			shareOutputTimeSlots = data.getRawBoolean("shareOutputTimeSlots");
			
			outputFilter.setTimeConstant(outputTimeConstant);
		}

		/// <summary>
		/// Writes back exactly the keys that updateRegulationParameters reads, using the same
		/// spellings.
		/// </summary>
		internal void TransferRegulationParsToDataSet(
			GaltaVan.DataSets.DataSet data
		)
		{
			DataSetUtil.SetFloat(data, "targetDA", m_targetDA);
			DataSetUtil.SetFloat(data, "fanPeltierMarginThreshold", fanPeltierMarginThreshold);
			DataSetUtil.SetFloat(data, "fanMinimumOutput", fanMinimumOutput);
			DataSetUtil.SetFloat(data, "minDurationTransitionPeltierCurrentLimit", m_minDurationTransitionPeltierCurrentLimit);
			DataSetUtil.SetFloat(data, "bathHeatCapacity", bathHeatCapacity);
			DataSetUtil.SetFloat(data, "temperatureNullFlux", temperatureNullFlux);
			DataSetUtil.SetFloat(data, "nullFluxSlowPumpDecrease", nullFluxSlowPumpDecrease);
			DataSetUtil.SetFloat(data, "thermostatFlowPerKelvin", thermostatFlowPerKelvin);
			DataSetUtil.SetFloat(data, "fanFlowPerKelvin", fanFlowPerKelvin);
			DataSetUtil.SetFloat(data, "heaterMaxPower", heaterMaxPower);
			DataSetUtil.SetFloat(data, "peltierCoolerMaxPower", peltierCoolerMaxPower);
			DataSetUtil.SetFloat(data, "peltierHeaterMaxPower", peltierHeaterMaxPower);
			DataSetUtil.SetFloat(data, "additionalHeaterMaxPower", additionalHeaterMaxPower);
			DataSetUtil.SetFloat(data, "additonalHeaterMaxDA", additionalHeaterMaxDA);
			DataSetUtil.SetFloat(data, "minTempAdditionalHeater", m_minTempAdditionalHeater);
			DataSetUtil.SetFloat(data, "tempFullAdditionalHeater", m_tempFullAdditionalHeater);
			DataSetUtil.SetBoolean(data, "wantToUseAdditionalHeater", wantToUseAdditionalHeater);
			DataSetUtil.SetFloat(data, "fastPTerm", fastPTerm);
			DataSetUtil.SetFloat(data, "tutorTimeConstant", tutorTimeConstant);
			DataSetUtil.SetFloat(data, "regulationTimeConstant", regulationTimeConstant);
			DataSetUtil.SetFloat(data, "durationStableBeforeSlowdown", durationStableBeforeSlowdown);
			DataSetUtil.SetFloat(data, "outputTimeConstant", outputTimeConstant);
			DataSetUtil.SetFloat(data, "peltierHeaterDeltaTemp", peltierHeaterDeltaTemp);
			DataSetUtil.SetFloat(data, "prethermostatFlowPerKelvin", prethermostatFlowPerKelvin);
			DataSetUtil.SetFloat(data, "prethermostatMinTemp", preThermostatMinTemp);
			DataSetUtil.SetFloat(data, "prethermostatMaxTemp", preThermostatMaxTemp);
			DataSetUtil.SetFloat(data, "peltierMinDA", peltierMinDA);
			DataSetUtil.SetBoolean(data, "shareOutputTimeSlots", shareOutputTimeSlots);
		}

		/// <summary>
		/// Refreshed on every inputHeaterDA call from whether the retriever holds a valid value.
		/// </summary>
		bool hasReceivedPrethermostatTemp = false;

		private bool HasPrethermostat {
			get {
				return hasReceivedPrethermostatTemp;
			}
		}

		internal bool RegulatePrethermostat {
			get {
				return regulatePrethermostat;
			}
			set {
				regulatePrethermostat = value;
			}
		}

		private double GetRoomTemp(HeatflowCalibrationPoint pt)
		{
			DoubleEx roomTemperature = pt.RoomTemperature;
			if (!roomTemperature.Valid)
				return DEFAULT_ROOM_TEMPERATURE;
			else
				return roomTemperature.Value;
		}

		FastFloatRetriever prethermostatBathTemperatureRetriever;

		BathListener bathListener;

		/// <summary>
		/// Fits model constants from calibration points with normal pump speed. It returns null
		/// unless points show the fine heater on, Peltier heating and Peltier cooling, or when a
		/// fit cannot be solved. Stationary points (dT/dt exactly 0) fit the steady-state balance;
		/// the others, if any, fit the bath heat capacity. The result is only returned and never
		/// written to the fields.
		/// </summary>
		internal ParameterSet CalculateConstants(HeatflowCalibrationPoint[] calibrationPoints, bool bold)
		{
			bool foundFineHeater = false;
			bool foundAdditionalHeater = false;
			bool foundPeltierHeater = false;
			bool foundPeltierCooler = false;
			bool foundChangeTemp = false;
			int nTemperatureConstPoints = 0;

			for (int i = 0;i < calibrationPoints.Length;i++)
			{
				HeatflowCalibrationPoint pt = calibrationPoints[i];
				if (!pt.PumpSpeedLow)
				{
					if (pt.DAFineHeater > 0)
						foundFineHeater = true;
					if (pt.DAAdditionalHeater > 0)
						foundAdditionalHeater = true;
					if (pt.DAPeltier > 0)
						foundPeltierHeater = true;
					if (pt.DAPeltier < 0)
						foundPeltierCooler = true;
					if (pt.DTemperatureDTime != 0.0)
						foundChangeTemp = true;
					else
						nTemperatureConstPoints ++;
				}
			}

			if (!foundFineHeater || !foundPeltierHeater || !foundPeltierCooler)
			{
				return null;
			}

			ParameterSetBuilder builder = new ParameterSetBuilder();

			// With bold and the additional heater in use, four unknowns are fitted, Peltier heater
			// power among them, so at least four stationary points and additional heater data are
			// required.
			if (bold && UseAdditionalHeater)
			{
				if (nTemperatureConstPoints < 4)
					// underdetermined
					return null;

				if (!foundAdditionalHeater || nTemperatureConstPoints < 4)
					return null;

				StdMath.LeastSquareFitter fitter = new StdMath.LeastSquareFitter(4);

				for (int i = 0;i < calibrationPoints.Length;i++)
				{
					HeatflowCalibrationPoint pt = calibrationPoints[i];

					if (pt.DTemperatureDTime != 0.0 || pt.PumpSpeedLow)
						continue;

					double roomTemp = GetRoomTemp(pt);
					double[] coeff = new double[4];
					// Each row is res0 + res1*(T - room) + res2*positive Peltier duty +
					// res3*negative Peltier duty = -heat, where heat is the known power from the
					// heaters, less fan loss, plus prethermostat inflow.
					coeff[0] = 1;
					coeff[1] = (pt.Temperature - roomTemp);
					if (pt.DAPeltier > 0) 
						coeff[2] = pt.DAPeltier;
					if (pt.DAPeltier < 0)
						coeff[3] = pt.DAPeltier;

					double heat = pt.DAAdditionalHeater * additionalHeaterMaxPower +
						pt.DAFineHeater * heaterMaxPower;

					// heat loss from fan
					heat -= pt.DAPeltierFan * (pt.Temperature - roomTemp) * fanFlowPerKelvin;

					DoubleEx prether = pt.PrethermostatTemperature;
					if (prether.Valid)
					{
						heat += (pt.PrethermostatTemperature.Value - pt.Temperature) * prethermostatFlowPerKelvin;
					}

					fitter.addLine(coeff, -heat);
				}

				double[] res = fitter.solve();

				if (res == null)
				{
					return null;
				}

				// The load line res0 + res1*(T - room) is zero at T - room = -res0/res1, which is
				// placed on a 25 degree room; for example res0 37.5 and res1 -2.5 give a null flux
				// of 40 and a flow of 2.5 W/K.
				double temperatureNullFlux = 25.0 - res[0] / res[1];
				double thermostatFlowPerKelvin = -res[1];
				double peltierHeaterMaxPower = res[2];
				double peltierCoolerMaxPower = res[3];
				builder.Add("temperatureNullFlux", temperatureNullFlux);
				builder.Add("thermostatFlowPerKelvin", thermostatFlowPerKelvin);
				builder.Add("peltierHeaterMaxPower", peltierHeaterMaxPower);
				builder.Add("peltierCoolerMaxPower", peltierCoolerMaxPower);
			}
			else
			{
				// Without the bold fit, Peltier heating power is taken from the field and added to
				// the known heat, so only cooling power is fitted.
				StdMath.LeastSquareFitter fitter = new StdMath.LeastSquareFitter(3);

				for (int i = 0;i < calibrationPoints.Length;i++)
				{
					HeatflowCalibrationPoint pt = calibrationPoints[i];

					if (pt.DTemperatureDTime != 0.0 || pt.PumpSpeedLow)
						continue;

					double roomTemp = GetRoomTemp(pt);

					double[] coeff = new double[3];
					coeff[0] = 1;
					coeff[1] = (pt.Temperature - roomTemp);
					if (pt.DAPeltier < 0)
						coeff[2] = pt.DAPeltier;


					double heat = pt.DAAdditionalHeater * additionalHeaterMaxPower +
						pt.DAFineHeater * heaterMaxPower;

					// heat loss from fan
					heat -= pt.DAPeltierFan * (pt.Temperature - roomTemp) * fanFlowPerKelvin;
					if (pt.DAPeltier > 0)
						heat += pt.DAPeltier * peltierHeaterMaxPower;

					DoubleEx prether = pt.PrethermostatTemperature;
					if (prether.Valid)
					{
						heat += (pt.PrethermostatTemperature.Value - pt.Temperature) * prethermostatFlowPerKelvin;
					}

					fitter.addLine(coeff, -heat);
				}

				double[] res = fitter.solve();

				if (res == null)
				{
					return null;
				}

				double temperatureNullFlux = 25.0 - res[0] / res[1];
				double thermostatFlowPerKelvin = -res[1];
				double peltierCoolerMaxPower = res[2];
				builder.Add("temperatureNullFlux", temperatureNullFlux);
				builder.Add("thermostatFlowPerKelvin", thermostatFlowPerKelvin);
				builder.Add("peltierCoolerMaxPower", peltierCoolerMaxPower);
			}

			// Prints each stationary point's heat balance error; it uses the instance fields, so
			// it reflects the parameters in use, not those just fitted.
			for (int i = 0;i < calibrationPoints.Length;i++)
			{
				HeatflowCalibrationPoint pt = calibrationPoints[i];

				if (pt.DTemperatureDTime != 0.0 || pt.PumpSpeedLow)
					continue;

				double dev = 0.0;

				dev -= (pt.Temperature - temperatureNullFlux) * thermostatFlowPerKelvin;
				dev += pt.DAFineHeater * heaterMaxPower;
				dev += pt.DAAdditionalHeater * additionalHeaterMaxPower;
				// heat loss from fan
				dev -= pt.DAPeltierFan * (pt.Temperature - temperatureNullFlux) * fanFlowPerKelvin;

				DoubleEx prether = pt.PrethermostatTemperature;
				if (prether.Valid)
				{
					dev += (pt.PrethermostatTemperature.Value - pt.Temperature) * prethermostatFlowPerKelvin;
				}

				if (pt.DAPeltier > 0)
					dev += pt.DAPeltier * peltierHeaterMaxPower;
				else
					dev += pt.DAPeltier * peltierCoolerMaxPower;

				System.Console.WriteLine("Heatflow error: " + dev + " at " + pt.Temperature);
			}

			System.Console.WriteLine("Done");

			// Fits dT/dt = (power - flux) / C with one unknown; for example 40 W net and 0.001 K/s
			// give 1/C = 2.5e-5 and a capacity of 40000.
			if (foundChangeTemp)
			{
				StdMath.LeastSquareFitter changeFitter = new StdMath.LeastSquareFitter(1);

				for (int i = 0;i < calibrationPoints.Length;i++)
				{
					HeatflowCalibrationPoint pt = calibrationPoints[i];

					if (pt.DTemperatureDTime == 0.0 || pt.PumpSpeedLow)
						continue;

					double[] coeff = new double[1];
					double power = 0.0;

					power += pt.DAAdditionalHeater * additionalHeaterMaxPower;
					power += pt.DAFineHeater * heaterMaxPower;
					if (pt.DAPeltier > 0.0)
					{
						power += pt.DAPeltier * peltierHeaterMaxPower;
					}
					if (pt.DAPeltier < 0.0)
					{
						power += pt.DAPeltier * peltierCoolerMaxPower;
					}

					double flux = (pt.Temperature - temperatureNullFlux) * thermostatFlowPerKelvin;
					flux += (pt.Temperature - temperatureNullFlux) * fanFlowPerKelvin;

					DoubleEx prether = pt.PrethermostatTemperature;
					if (prether.Valid)
					{
						flux += (pt.Temperature - pt.PrethermostatTemperature.Value) * prethermostatFlowPerKelvin;
					}

					double dp = power - flux;

					coeff[0] = dp;

					changeFitter.addLine(coeff, pt.DTemperatureDTime);
				}

				double[] changeResult = changeFitter.solve();

				// If this fit fails, only the capacity is left out; the other constants are still
				// returned.
				if (changeResult != null)
				{

					double bathHeatCapacity = 1.0 / changeResult[0];

					builder.Add("bathHeatCapacity", bathHeatCapacity);
				}
			}

			return builder.GetParameterSet();
		}

		internal double getTargetDA()
		{
			return m_targetDA;
		}

		/// <summary>
		/// Restarts the steady-rate timer. The panic flag is only ever set here; clearing it
		/// happens in inputHeaterDA.
		/// </summary>
		private void goModeFast(
			bool panic
		)
		{
			mode = Mode.fast;

			hasTimeFastStart = false;

			if (panic)
				stillPanicking = true;
		}

		/// <summary>
		/// Called from outside, this always enters fast mode as a panic.
		/// </summary>
		internal void goModeFast()
		{
			goModeFast(true);
		}

		internal void goModeSlow()
		{
			mode = Mode.slow;
		}

		private bool UseAdditionalHeater
		{
			get
			{
				return wantToUseAdditionalHeater && canUseAdditionalHeater;
			}
		}

		/// <summary>
		/// The fine heater keeps every slot (1.0) unless the additional heater is usable and slots
		/// are shared.
		/// </summary>
		public double FineHeaterMaxDA 
		{
			get 
			{
				if (!UseAdditionalHeater || !shareOutputTimeSlots) 
				{
					return 1.0;
				} 
				else 
				{
					return fineHeaterMaxDA;
				}
			}
		}

		/// <summary>
		/// Caps the duty by the slots the fine heater leaves free, then derates by temperature; for
		/// example max 1, fine share 0.3, bounds 30 to 40 and temperature 35 give 0.7 * 0.5 = 0.35.
		/// At or above the full temperature, or without a valid upper bound, no scaling applies.
		/// </summary>
		private double CalculateActualAdditionalHeaterMaxDA(double temperature)
		{
			double efValue = additionalHeaterMaxDA;
			if (shareOutputTimeSlots) 
			{
				efValue = Math.Min (1.0 - fineHeaterMaxDA, efValue);
			}

			double? minTemp = m_minTempAdditionalHeater;
			double? maxTemp = m_tempFullAdditionalHeater;
			if (minTemp != null)
			{
				if (temperature < minTemp) 
				{
					efValue = 0;
				}
				else if (maxTemp != null && maxTemp > minTemp && temperature < maxTemp)
				{
					double tempWeight = (temperature - minTemp.Value) / (maxTemp - minTemp).Value;
					efValue *= tempWeight;
				}
			}

			return efValue;
		}

		/// <summary>
		/// Predicted rate of temperature change: (power minus load) divided by heat capacity; for
		/// example 90 W at the null flux temperature with no prethermostat gives 90/40000 =
		/// 0.00225.
		/// </summary>
		private double EstimateRate(double temperature, DoubleEx prethermostatTemperature, double power, double fanRate)
		{
			double currentFlowPerKelvin = thermostatFlowPerKelvin + fanRate * fanFlowPerKelvin;
			double flux = (temperature - temperatureNullFlux) * currentFlowPerKelvin;
			if (prethermostatTemperature.Valid)
			{
				flux += (temperature - prethermostatTemperature.Value) * prethermostatFlowPerKelvin;
			}
			double dp = power - flux;
			double res = dp / bathHeatCapacity;
			return res;
		}

		/// <summary>
		/// Heating assumes full Peltier heating and heater duties with the fan off; cooling assumes
		/// full Peltier cooling with the fan at 1. A prethermostat, if present, is assumed 10 above
		/// or below the bath, clamped to its range. Returns cool..heat.
		/// </summary>
		internal Range EstimateMaxSpeedRange(double temperature)
		{
			double peltierHeater = peltierHeaterMaxPower;
			double additionalHeaterDA;
			if (UseAdditionalHeater)
			{
				additionalHeaterDA = CalculateActualAdditionalHeaterMaxDA(temperature);
				peltierHeater += additionalHeaterDA * additionalHeaterMaxPower + fineHeaterMaxDA * heaterMaxPower;
			}
			else
			{
				peltierHeater += heaterMaxPower;
			}
			DoubleEx prethermostatTempHigh = DoubleEx.Undefined;
			DoubleEx prethermostatTempLow = DoubleEx.Undefined;
			if (HasPrethermostat) 
			{
				prethermostatTempHigh = (DoubleEx)DoubleUtilities.clamp(temperature + PreThermostatMaxPositiveDelta, preThermostatMinTemp, preThermostatMaxTemp);
				prethermostatTempLow = (DoubleEx)DoubleUtilities.clamp(temperature - PreThermostatMaxPositiveDelta, preThermostatMinTemp, preThermostatMaxTemp);
			}

			double heat = EstimateRate(temperature, prethermostatTempHigh, peltierHeater, 0.0);

			double peltierCooler = peltierCoolerMaxPower;
			double cool = EstimateRate(temperature, prethermostatTempLow, -peltierCooler, 1);

			return new Range(cool, heat);
		}

		internal Bounds EstimateMaxSpeedBounds(double temperature)
		{
			Range range = EstimateMaxSpeedRange(temperature);
			return new Bounds(range.From, range.To);
		}

		/// <summary>
		/// Returns the output actually applied, zero when relay protection holds a polarity change
		/// back; if the Peltier call fails, the requested output is returned.
		/// </summary>
		private double DoTransmitOutput(double output, double currTemperature)
		{
			try
			{
				double myOutput = output;

				if (useAnalogOut)
				{
					// Maps -1..1 onto 0..1, so zero output is sent as 0.5.
					bathRegulator.setPeltierCooler((float)(((output + 1.0) / 2)), false);
				}
				else
				{
					bool wantedValue = (output > 0);
					bool useValue = wantedValue;
					// For example, after positive polarity a request of -0.02 is sent as 0 on
					// positive polarity, while -0.05 switches and sends 0.05.
					if (lastRelaySet.Valid && wantedValue != lastRelaySet.Value && Math.Abs (output) < RelaySwitchProtectionThreshold) 
					{
						myOutput = 0.0;
						useValue = lastRelaySet.Value;
					}
					
					bathRegulator.setPeltierCooler((float)Math.Abs(myOutput), useValue);
					lastRelaySet = (GaltaVan.Util.BooleanEx)useValue;
				}

				double additionalOutput = 0;
				if (UseAdditionalHeater)
				{
					double efValue = CalculateActualAdditionalHeaterMaxDA(currTemperature);

					// Only positive output drives the additional heater; for example 0.5 with a
					// derated maximum of 0.7 gives 0.35, and any cooling output gives 0.
					additionalOutput = output * efValue;
					if (additionalOutput < 0)
						additionalOutput = 0;
				}

				try
				{
					if (additionalOutput != lastAdditionalOutput)
					{
						lastAdditionalOutput = additionalOutput;
						bathRegulator.setAdditionalHeaterDA((float)additionalOutput);
					}
				}
				catch (RPCException)
				{
					canUseAdditionalHeater = false;
					fineHeaterMaxDA = 1.0;
				}

				return myOutput;
			}
			catch (RPCException)
			{
			}
			return output;
		}

		/// <summary>
		/// The step limit uses the time since the previous transmission; the limited value is kept
		/// even when DoTransmitOutput sends zero instead.
		/// </summary>
		private double TransmitOutput(double time, double output, double currTemperature)
		{
			double deltaGT = m_outputDeltaTimer.delta(time);
			double clampedOutput;

			if (m_minDurationTransitionPeltierCurrentLimit > 0.0) 
			{
				double maxStepSize = Math.Min ((2.0 * deltaGT) / m_minDurationTransitionPeltierCurrentLimit, 0.5);
				clampedOutput = DoubleUtilities.clamp (output, m_lastFiltOutput - maxStepSize, m_lastFiltOutput + maxStepSize);
			} 
			else 
			{
				clampedOutput = output;
			}
			m_lastFiltOutput = clampedOutput;
			return DoTransmitOutput (clampedOutput, currTemperature);
		}

		/// <summary>
		/// Cooling always runs the fan at full, as does heating while the estimated far side is
		/// below room temperature. Otherwise, with a threshold of 0.1, output 0.03 keeps the fan at
		/// least 0.7 and output 0.95 caps it at 0.5; in between the previous value is held, then
		/// floored by fanMinimumOutput and clamped to 0..1.
		/// </summary>
		private void regulateFan(
			double peltierOutput, 
			double waterTemperature
		)
		{
			if (double.IsNaN(fanOutput) || double.IsInfinity(fanOutput))
			{
				fanOutput = 1.0;
			}

			if (peltierOutput < 0.0)
			{
				fanOutput = 1.0;
			}
			else
			{
				// For example water at 60, output 0.5 and a delta of 40 give 40, above room, so
				// the ramp rules apply.
				double peltierTemperature = waterTemperature - peltierOutput * peltierHeaterDeltaTemp;

				double roomTemperature = DEFAULT_ROOM_TEMPERATURE;

				if (peltierTemperature < roomTemperature)
					fanOutput = 1.0;
				else
				{
					if (peltierOutput < fanPeltierMarginThreshold)
						fanOutput = Math.Max(1.0 - peltierOutput / fanPeltierMarginThreshold, fanOutput);

					if (peltierOutput > 1.0 - fanPeltierMarginThreshold)
						fanOutput = Math.Min((1.0 - peltierOutput) / fanPeltierMarginThreshold, fanOutput);

					if (fanOutput < fanMinimumOutput)
						fanOutput = fanMinimumOutput;
				}
				fanOutput = DoubleUtilities.clamp(fanOutput, 0, 1);
			}
			
			try
			{
				bathRegulator.setPeltierCoolerFan((float)fanOutput);
			}
			catch (RPCException)
			{
			}

		}

		/// <summary>
		/// A zero value gives false.
		/// </summary>
		private static bool areOppositeSigns(double val1, double val2)
		{
			return (val1 * val2 < 0.0);
		}

		/// <summary>
		/// Heat the bath loses in W, positive above the reference temperature; for example 50 with
		/// a reference of 40 and 2.5 W/K gives 25 W. A slow pump lowers the reference by
		/// nullFluxSlowPumpDecrease, raising that to 50 W with a decrease of 10.
		/// </summary>
		private double guesstimateLoad(double currentTemperature, DoubleEx prethermostatTemperature, double fanRate)
		{
			double roomTemp = temperatureNullFlux;

			if (server.PumpController.IsPumpSpeedLow)
				roomTemp -= nullFluxSlowPumpDecrease;
			
			double fanFlowPerKelvin2 = thermostatFlowPerKelvin + fanRate * fanFlowPerKelvin;

			double load = (currentTemperature - roomTemp) * fanFlowPerKelvin2;
			if (prethermostatTemperature.Valid)
			{
				load += (currentTemperature - prethermostatTemperature.Value) * prethermostatFlowPerKelvin;
			}
			return load;
		}

		/// <summary>
		/// Positive heat flow is divided by Peltier heating plus derated additional heater power
		/// and clamped to 0..1; negative flow is divided by cooling power and clamped to
		/// peltierMinDA..0, so -45 W over 90 W gives -0.5.
		/// </summary>
		private double calculateOutputFromHeatflow(double heatflow, double temperature)
		{
			if (heatflow > 0.0)
			{
				double maxPower = peltierHeaterMaxPower;

				if (UseAdditionalHeater)
				{
					double adda = CalculateActualAdditionalHeaterMaxDA(temperature);
					maxPower += additionalHeaterMaxPower * adda;
				}
				
				double wantedOutput = heatflow / maxPower;

				wantedOutput = DoubleUtilities.clamp(wantedOutput, 0, 1);
				return wantedOutput;
			}
			else
			{
				double wantedOutput = heatflow / peltierCoolerMaxPower;
				wantedOutput = DoubleUtilities.clamp(wantedOutput, peltierMinDA, 0);

				return wantedOutput;
			}
		}

		/// <summary>
		/// The Peltier must supply C times the wanted rate plus the load minus the fine heater's
		/// share at target duty; for example a rate of 0, a load of 25 W and 0.15 * 175 = 26.25 W
		/// give -1.25 W, about -0.014.
		/// </summary>
		private double calculateEstimatedOutput(
			double currentTemperature,
			DoubleEx prethermostatTemperature,
			double wantedDTDt,
			double wantedHeaterDA,
			double wantedFanOutput
			)
		{

			/*

				heat + peltier - load = change (W/K * A = W)
				load = (temp - 25.0) * fanFlowPerKelvin + (temp - 25.0) * thermostatFlowPerKelvin

			*/

			double load = guesstimateLoad(currentTemperature, prethermostatTemperature, wantedFanOutput);

			double fromChange = (wantedDTDt * bathHeatCapacity);

			double heater = wantedHeaterDA * heaterMaxPower;

			double heatflow = fromChange + load - heater;

			double wantedOutput = calculateOutputFromHeatflow(heatflow, currentTemperature);

			return wantedOutput;
		}

		/// <summary>
		/// Prethermostat temperature whose coupling delivers the heat flow; above room it is
		/// lowered by 10, but not below room. For example bath 30, 100 W and 5 W/K give 50, reduced
		/// to 40, before the range clamp.
		/// </summary>
		private double CalculateRecommendedPrethermostatFromHeatflow(double currentTemperature, double heatflow, RangeEx temperatureClampRange)
		{
			double tempDiff = heatflow / prethermostatFlowPerKelvin;
			double outTemp = currentTemperature + tempDiff;
			if (outTemp > DEFAULT_ROOM_TEMPERATURE)
				outTemp = Math.Max(outTemp - PreThermostatTempSubtract, DEFAULT_ROOM_TEMPERATURE);

			return temperatureClampRange.Clamp(outTemp);
		}

		private double CalculateRecommendedPrethermostatTemperature(
			double currentTemperature, 
			double wantedDTDt, 
			double wantedHeaterDA, 
			RangeEx temperatureClampRange
			)
		{
			// The load here assumes a fan at half and leaves out the prethermostat's current
			// temperature.
			double wantedFanOutput = 0.5;

			double load = guesstimateLoad(currentTemperature, DoubleEx.Undefined, wantedFanOutput);

			double fromChange = (wantedDTDt * bathHeatCapacity);

			double fromHeat = wantedHeaterDA * heaterMaxPower;

			double heatflow = fromChange + load - fromHeat;

			double recommendedPrethermostat = CalculateRecommendedPrethermostatFromHeatflow(currentTemperature, heatflow, temperatureClampRange);

			return recommendedPrethermostat;
		}

		/// <summary>
		/// Two passes: the zero-rate recommendation sets a window from 20 below to 10 above it,
		/// clamped to the prethermostat range, and the rate-aware recommendation is clamped to that
		/// window, bounding how far a wanted rate can push it.
		/// </summary>
		private double CalculateRecommendedPrethermostatTemperature(
			double currentTemperature, 
			double wantedDTDt, 
			double wantedHeaterDA 
			)
		{
			double prethermCalc = CalculateRecommendedPrethermostatTemperature(
				currentTemperature,
				0.0,
				wantedHeaterDA,
				default(RangeEx)
			);

			double clampMax = DoubleUtilities.clamp(prethermCalc + PreThermostatMaxPositiveDelta, preThermostatMinTemp, preThermostatMaxTemp);
			double clampMin = DoubleUtilities.clamp(prethermCalc - PreThermostatMaxNegativeDelta, preThermostatMinTemp, preThermostatMaxTemp);

			RangeEx temperatureClampRange = new RangeEx((DoubleEx)clampMin, (DoubleEx)clampMax);

			double recommendedPrethermostat = CalculateRecommendedPrethermostatTemperature(
				currentTemperature,
				wantedDTDt,
				wantedHeaterDA,
				temperatureClampRange
			);

			return recommendedPrethermostat;
		}

		/// <summary>
		/// The cached values are updated before the RPC, so a failed send is not retried until the
		/// value changes again.
		/// </summary>
		private void UpdateFineHeaterMaxDA() 
		{
			double newValue = FineHeaterMaxDA;
			if (newValue != lastTransmittedFineHeaterMaxDA) 
			{
				lastTransmittedFineHeaterMaxDA = newValue;

				try
				{
					bathRegulator.setFineHeaterMaxDA((float)newValue);
				}
				catch (RPCException)
				{
				}
			}
			if (shareOutputTimeSlots != lastTransmittedShareTimeSlots) 
			{
				lastTransmittedShareTimeSlots = shareOutputTimeSlots;
				
				try
				{
					bathRegulator.setTimeSlotSharingEnabled(shareOutputTimeSlots);
				}
				catch (RPCException)
				{
				}
			}
		}

		/// <summary>
		/// Main regulation step for each fine heater duty report.
		/// </summary>
		private void inputHeaterDA(
			double time,
			double da
		)
		{
			UpdateFineHeaterMaxDA();
			double setForTime = deltaTime.delta(time);

			double setDA = getTargetDA();
			if (double.IsNaN(setDA) || double.IsInfinity(setDA))
			{
				// regulation disabled
				return;
			}

			// Error da - setDA is normalized by the headroom on its side, so it spans -1..1 while
			// da stays within 0..FineHeaterMaxDA; with target 0.15 and maximum 0.3, da 0.225 gives
			// 0.5 and da 0 gives -1.
			double FandaPastTaDA_Tget = da - setDA;
			double relChange;
			if (FandaPastTaDA_Tget >= 0.0)
			{
				relChange = (((FineHeaterMaxDA) - setDA));
			}
			else
			{
				relChange = setDA;
			}

			double relevantEra = FandaPastTaDA_Tget / relChange;

			double waterTemp = absoluteBathRegulator.getCurrentTemperature();
			double targetTempRate = absoluteBathRegulator.GetFilteredTargetTemperatureRate(time);
			// The report is dropped without any output or transmission when the bath temperature
			// or target rate is NaN.
			if (double.IsNaN(waterTemp) || double.IsNaN(targetTempRate))
			{
				// Ignore this, hopefully nothing bad will happen.
				return;
			}

			DoubleEx prethermostatWaterTemp = prethermostatBathTemperatureRetriever.Value;
			hasReceivedPrethermostatTemp = prethermostatWaterTemp.Valid;

			// The previous fan command serves as the fan rate in the load estimate.
			double lastFanRate = fanOutput;

			double estOutput = calculateEstimatedOutput(
				waterTemp, 
				prethermostatWaterTemp,
				targetTempRate,
				setDA,
				lastFanRate
			);

			double clampedEstOutput = DoubleUtilities.clamp(estOutput, peltierMinDA, 1);

			// After shifting by the estimate's change, a filter value outside [peltierMinDA, 1] is
			// set back to the bound.
			if (hasLastClampedEstimate)
			{
				outputFilter.shift(clampedEstOutput - lastClampedEstimate);
				double check = outputFilter.Get();
				if (DoubleUtilities.IsValid(check))
				{
					double clampedCheck = DoubleUtilities.clamp(check, peltierMinDA, 1);
					if (clampedCheck != check) 
					{
						outputFilter.Set(clampedCheck);
					}
				}
			}
			lastClampedEstimate = clampedEstOutput;
			hasLastClampedEstimate = true;

			double newDA;

			if (mode == Mode.fast)
			{
				// A positive error (fine heater above target) raises the output toward heating;
				// for example -0.014 + 0.5 * 0.5 gives about 0.236.
				double wantedDA = clampedEstOutput + relevantEra * fastPTerm;
				double limitedOutput = DoubleUtilities.clamp(wantedDA, peltierMinDA, 1);

				// First-order lag: with dt 1 and 30, slowPeltierSignal closes about 3.3 percent of
				// its gap per call.
				slowPeltierSignal = limitedOutput + (slowPeltierSignal - limitedOutput) * Math.Exp(-setForTime / tutorTimeConstant);
				if (!hasTimeFastStart)
				{
					timeFastStart = time;
					hasTimeFastStart = true;
				}
				// Any change of the target rate restarts the timer, so slow mode begins only after
				// the rate has been steady long enough.
				if (targetTempRate != lastDTDt)
				{
					timeFastStart = time;
				}
				lastDTDt = targetTempRate;

				if (time - timeFastStart > durationStableBeforeSlowdown && durationStableBeforeSlowdown > 0)
				{
					goModeSlow();
				}
				newDA = limitedOutput;
			}
			else
			{
				double wantedDA = slowPeltierSignal + FandaPastTaDA_Tget;
				// Acts as an integrator: each call adds roughly error * dt / T, so error 0.075, dt
				// 1 and T 360 add about 0.0002.
				slowPeltierSignal = wantedDA + (slowPeltierSignal - wantedDA) * Math.Exp(-setForTime / regulationTimeConstant);
				newDA = slowPeltierSignal;
				newDA = DoubleUtilities.clamp(newDA, peltierMinDA, 1);
			}

			DoubleEx limitEnforceOutput = DoubleEx.Undefined;

			double clampFindheaterMaxDA = ((FineHeaterMaxDA) * 0.999);			
			// A fine heater at zero or within 0.1 percent of its maximum puts feedback out of
			// range, so fast mode is re-entered with the current panic state; while panicking with
			// fastPTerm above zero, zero duty forces full cooling and full duty forces 1.0,
			// bypassing the filter.
			if (da == 0.0 || da >= clampFindheaterMaxDA)
			{
				bool stillPanicking = this.stillPanicking;

				if (da == 0.0)
				{
					if (fastPTerm > 0.0 && this.stillPanicking)
					{
						newDA = peltierMinDA;
						limitEnforceOutput = (DoubleEx)peltierMinDA;
					}
					goModeFast(stillPanicking);
				}

				if (da >= clampFindheaterMaxDA)
				{
					if (fastPTerm > 0.0 && this.stillPanicking)
					{
						newDA = 1.0;
						limitEnforceOutput = (DoubleEx)1.0;
					}
					goModeFast(stillPanicking);
				}
			}
			else
			{
				this.stillPanicking = false;
			}

			if (HasPrethermostat && RegulatePrethermostat) 
			{
				// The prethermostat target is recomputed every 60 time units, or every 1 while the
				// estimate's magnitude is above 0.1.
				if (time - timeLastPrethermostatThink > 60.0 || (Math.Abs (lastClampedEstimate) > 0.1 && time - timeLastPrethermostatThink > 1.0)) 
				{
					timeLastPrethermostatThink = time;

					double recommendedPrethermostat = CalculateRecommendedPrethermostatTemperature(waterTemp, targetTempRate, setDA);

					double limitedRecPreth;
					// Hysteresis: a recommendation within 0.1 of the last one keeps it, otherwise
					// it is rounded to 0.1; with a last value of 35.0, 34.96 keeps 35.0 and 35.17
					// becomes 35.2.
					if (hasLastSetPrethermoTemp && Math.Abs (recommendedPrethermostat - lastSetPrethermoTemp) < PrethermostatTempQuantum)
					{
						limitedRecPreth = lastSetPrethermoTemp;
					}
					else
					{
						limitedRecPreth = PrethermostatTempQuantum * Math.Round (recommendedPrethermostat / PrethermostatTempQuantum);	
					}
					
					server.PreThermostatManager.SetTargetTemperature(limitedRecPreth);
					
					lastSetPrethermoTemp = limitedRecPreth;
					hasLastSetPrethermoTemp = true;
				}
			}

			newDA = DoubleUtilities.clamp(newDA, peltierMinDA, 1);

			// The filter runs on every call; a forced panic limit then replaces its value.
			double filtDA = outputFilter.filterAbsolute(newDA, time);
			
			if (limitEnforceOutput.Valid)
			{
				filtDA = limitEnforceOutput.Value;
			}

			// Sends on the first call, after TRANSMIT_INTERVAL, or when the output moves by more
			// than 0.1; between sends only state updates.
			if (!hasTimeLastTransmit || time - timeLastTransmit > TRANSMIT_INTERVAL || Math.Abs(filtDA - lastPeltierTransmit) > 0.1)
			{
				double daReallyUsed = TransmitOutput(
					time, 
					filtDA,
					waterTemp
				);

				// The fan follows the filtered command, not the possibly suppressed output that
				// was sent.
				regulateFan(filtDA, waterTemp);

				AbsTime reportTime = bathRegulator.toAbsTime(time);

				server.ReportCoolerDA(reportTime, daReallyUsed, lastAdditionalOutput, fanOutput);

				lastPeltierTransmit = filtDA;
				timeLastTransmit = time;
				hasTimeLastTransmit = true;
			}
		}

		/// <summary>
		/// Routes bath regulator callbacks to inputHeaterDA from two sources; after detector
		/// calibration data, direct fine heater reports are ignored while the event timer counts it
		/// as recent.
		/// </summary>
		class BathListener : TAM3BathRegulatorAdapter
		{
			private CoolerRegulator owner;

			internal BathListener(CoolerRegulator owner)
			{
				this.owner = owner;
			}

			private double getAdAvg(
				int ad0,
				int ad1,
				int ad2,
				int ad3,
				int ad4,
				int ad5,
				int ad6,
				int ad7
			)
			{
				// Casting ad1 makes the sum and the division by 8 floating point, so no fraction
				// is lost.
				double set = (ad0 + (double)ad1 + ad2 + ad3
					+ ad4 + ad5 + ad6 + ad7) / 8;
				return set;
			}

			public override void postDetectorDynCalData(
				double time,
				int heater0,
				int post0,
				int heater1,
				int post1,
				int heater2,
				int post2,
				int heater3,
				int post3,
				int heater4,
				int post4,
				int heater5,
				int post5,
				int heater6,
				int post6,
				int heater7,
				int post7
			)
			{
				// Marks the event that suppresses fineHeaterDA for the window of the timer, built
				// with 2.0.
				owner.rtReportTimer.trigEvent(time);

				double val = getAdAvg(
					heater0,
					heater1,
					heater2,
					heater3,
					heater4,
					heater5,
					heater6,
					heater7
				);
				// Maps readings of 0..65535 onto a duty of 0..1.
				double val2 = val / 65535;

				owner.inputHeaterDA(
					time,
					val2
				);

			}

			public override void fineHeaterDA(
				double time,
				double da
			)
			{
				if (owner.rtReportTimer.isEventRecent(time))
					return;

				owner.inputHeaterDA(
					time,
					da
				);
			}
		}

		/// <summary>
		/// Guards start and stop so that each runs only once per cycle.
		/// </summary>
		private bool isStarted;
	}
}
