/*
 * Regulates a Peltier element so that a heatsink follows a target temperature. It turns measured
 * Peltier voltages into temperature differences and writes a drive value to the calorimeter over
 * RPC. Each sample enters through inputPeltierAD, which advances the heatsink model, steps a
 * DISABLED, WAITING, MEASURING, HEATING state machine and then calls Iterate; poll calls Iterate
 * directly when continuous heating is off. Iterate acts at most every half second: it updates the
 * enable state and temperature-dependent constants, sends pending device settings, and computes
 * the output from a quadratic current model or a PID stage, unless the meta regulator supplies it.
 * Device callbacks report the output actually applied, and many entry points hold the server's
 * SyncRoot lock while they touch the shared fields.
 */
using System;
using GaltaVan.DataSets;
using GaltaVan.IO;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.LabAssistant.AnalysisCore.Measurements.Heatsink;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	/// <summary>
	/// All mutable state lives in this one instance and is shared by the sample path, the poll path
	/// and the device callbacks.
	/// </summary>
	class PeltierRegulator {
		private CalorimeterSupervisorServer server;

		/// <summary>
		/// Bit index in the heater measurement mask (1 &lt;&lt; 10 = 1024). Iterate clears this bit
		/// while the cooler DA is enabled and, when the output switches off while regulation is
		/// still enabled, leaves only this bit set.
		/// </summary>
		internal const int BIT_PELTIER_AD = 10;

		/// <summary>
		/// Pairs a caller-supplied context with the mode it requests; Mode returns the mode of the
		/// most recently added entry.
		/// </summary>
		private class ModeOverride {
			private object context;
			private PeltierMode mode;
			internal ModeOverride(object context, PeltierMode mode) {
				this.context = context;
				this.mode = mode;
			}
			internal object Context {
				get {
					return context;
				}
			}
			internal PeltierMode Mode {
				get {
					return mode;
				}
			}
		}
		/// <summary>
		/// Holds ModeOverride entries, at most one per context, because AddModeOverride removes the
		/// context's old entry before appending.
		/// </summary>
		private System.Collections.ArrayList modeOverrides = new System.Collections.ArrayList();
		/// <summary>
		/// While any context is listed here, UpdateTemperatureConstants uses the UI value
		/// peltierUOffset instead of the temperature function.
		/// </summary>
		private System.Collections.ArrayList useUOffsetConstantOverrides = new System.Collections.ArrayList();
		/// <summary>
		/// While any context is listed here, the four-argument GetConstant returns the UI values
		/// and ignores the temperature functions.
		/// </summary>
		private System.Collections.ArrayList useUIConstantsOverrides = new System.Collections.ArrayList();

		/// <summary>
		/// The temperature functions are read once from the server in the constructor; later
		/// parameter updates do not replace them.
		/// </summary>
		private TemperatureConstant uHeatsinkOffsetFunction;
		private TemperatureConstant uHeatsinkToDTFunction;
		private TemperatureConstant tauBathFunction;
		private TemperatureConstant DTBathToDTDtFunction;
		private TemperatureConstant uAToDTDtFunction;
		private TemperatureConstant uBToDTDtFunction;
		private TemperatureCorrectedConstant uToPFunction;

		internal bool HasDetector {
			get {
				return hasDetector;
			}
		}

		/// <summary>
		/// Returns the server's monitor, so this regulator and the server share one lock.
		/// </summary>
		internal TrackedMonitor SyncRoot {
			get {
				return server.SyncRoot;
			}
		}

		/// <summary>
		/// Copies the temperature functions, sets up the two-column sampler, and gives the PID a
		/// proportional gain of 1 with the default integral and filter time constants. Heat cycling
		/// is possible only when the device implements SetCoolerRegDA. The cooler-reg callback is
		/// assumed when the RPC version is at least 65536 + 8 + 27 = 65571. Enable = false runs
		/// last: it leaves the state DISABLED and, because the cached mask starts at
		/// ILLEGAL_MEASUREMENT_MASK, sends a measurement mask of -1 to the device.
		/// </summary>
		public PeltierRegulator(CalorimeterSupervisorServer server) {
			this.server = server;

			TemperatureDynamicsParameters parameters = server.getTemperatureDynamicsParameters();
			this.uHeatsinkOffsetFunction = parameters.uHeatsinkOffset;
			this.uHeatsinkToDTFunction = parameters.uHeatsinkToDT;
			this.tauBathFunction = parameters.tauBath;
			this.DTBathToDTDtFunction = parameters.DTBathToDTDt;
			this.uAToDTDtFunction = parameters.uAToDTDt;
			this.uBToDTDtFunction = parameters.uBToDTDt;
			this.uToPFunction = server.UToPFunction;

			// Bath temperature and dtPeltier are combined by the sampler into one sample, which
			// MultiSampler_SampleAssembled receives.
			multiSampler.AddColumn("bathTemperature", false);
			multiSampler.AddColumn("dtPeltier", true);
			multiSampler.SampleAssembled += new MultiSampleEventHandler(MultiSampler_SampleAssembled);
			
			pidRegulator.setPidPars(1, 0, 0);
			// Derives the PID output span from the default current and DA constants;
			// updateRegulationParameters calls it again after it reads new constants.
			UpdateRegulatorClamp();
			this.dbgSetPIDTau(DEFAULT_OUTPUT_FILTER_TIMECONSTANT);
			this.dbgSetIntegralTau(DEFAULT_INTEGRAL_TIMECONSTANT);
			canHeatCycle = server.calorimeterRPC.implements("SetCoolerRegDA");
			shouldHeatCycle = canHeatCycle && this.wantHeatCycle;
			this.hasCoolerRegCallback = server.calorimeterRPC.getExtensiveRPCInfo().version >= 65536 + 8 + 27;
			Enable = false;
		}

		/// <summary>
		/// Registers every key that updateRegulationParameters later reads, with its default value;
		/// the names in both methods must match. The stored mode default is AUTOMATIC_FAST and the
		/// method default is PID. The meta regulator gets its own "meta" child data sets.
		/// </summary>
		internal static void initializeParameterData(DataSet data, DataSet volatileData) {
			DataSetUtil.addFloatValue(data, "durationWaitBeforeMeasurement", new double?(DEFAULT_DURATION_WAIT_BEFORE_MEASUREMENT));
			DataSetUtil.addFloatValue(data, "durationMeasurement", new double?(DEFAULT_DURATION_MEASUREMENT));
			DataSetUtil.addFloatValue(data, "regulationTimeConstant", new double?(DEFAULT_REGULATION_TIMECONSTANT));
			DataSetUtil.addFloatValue(data, "durationHeating", new double?(DEFAULT_DURATION_HEATING));
			DataSetUtil.addBooleanValue(data, "hasDetector", true);
			DataSetUtil.addFloatValue(data, "heatsinkIntrinsicTimeConstant", new double?(DEFAULT_HEATSINK_INTRINSIC_TIMECONSTANT));
			DataSetUtil.addFloatValue(data, "heatsinkUnregulatedTimeConstant", new double?(DEFAULT_HEATSINK_UNREGULATED_TIMECONSTANT));
			DataSetUtil.addFloatValue(data, "peltierSeebeck", new double?(DEFAULT_PELTIER_SEEBECK));
			DataSetUtil.addFloatValue(data, "peltierUOffset", new double?(DEFAULT_PELTIER_UOFFSET));
			DataSetUtil.addFloatValue(data, "iPeltierToDTDt", new double?(DEFAULT_IPELTIER_TO_DTDT));
			DataSetUtil.addFloatValue(data, "iPeltierPlateau", new double?(DEFAULT_IPELTIER_PLATEAU));
			DataSetUtil.addFloatValue(data, "iPeltierOutputOffset", new double?(DEFAULT_IPELTIER_OUTPUT_OFFSET));
			DataSetUtil.addFloatValue(data, "iPeltierDASpan", new double?(DEFAULT_IPELTIER_DA_SPAN));
			DataSetUtil.addFloatValue(data, "slackerTimeConstant", new double?(DEFAULT_SLACKER_TIME_CONSTANT));
			DataSetUtil.addFloatValue(data, "integralTimeConstant", new double?(DEFAULT_INTEGRAL_TIMECONSTANT));
			DataSetUtil.addFloatValue(data, "outputFilterTimeConstant", new double?(DEFAULT_OUTPUT_FILTER_TIMECONSTANT));
			DataSetUtil.addFloatValue(data, "slackerRegulationTimeConstant", new double?(DEFAULT_SLACKER_REGULATION_TIME_CONSTANT));
			DataSetUtil.addFloatValue(data, "slackerCorrectionTimeConstant", new double?(DEFAULT_SLACKER_CORRECTION_TIME_CONSTANT));
			DataSetUtil.addFloatValue(data, "slackerCorrection", new double?(DEFAULT_SLACKER_CORRECTION));
			DataSetUtil.addBooleanValue(data, "slackerEnabled", false);
			DataSetUtil.addFloatValue(data, "perseverance", new double?(DEFAULT_PERSEVERANCE));
			DataSetUtil.addFloatValue(data, "thresholdTempDeactivation", new double?(DEFAULT_THRESHOLD_TEMPERATURE_AUTOMATIC_DEACTIVATION_MODELED));
			DataSetUtil.addFloatValue(data, "thresholdDADeactivation", new double?(DEFAULT_THRESHOLD_OUTPUT_AUTOMATIC_DEACTIVATION_MODELED));
			DataSetUtil.addFloatValue(data, "thresholdTempActivation", new double?(DEFAULT_THRESHOLD_TEMPERATURE_AUTOMATIC_ACTIVATION));
			DataSet metaData = DataSetUtil.addDataSet(data, "meta");
			DataSet volatileMetaData = DataSetUtil.addDataSet(volatileData, "meta");
			MetaPeltierRegulator3.InitializeParameterData(metaData, volatileMetaData);
			DataSetUtil.addIntegerValue(data, "mode", (int)PeltierMode.AUTOMATIC_FAST);
			DataSetUtil.addIntegerValue(data, "method", (int)PeltierMethod.PID);
			DataSetUtil.addBooleanValue(data, "wantHeatCycle", true);
			DataSetUtil.addBooleanValue(data, "temperatureFunctionsEnabled", true);
		}

		/// <summary>
		/// Copies the stored parameters into the fields. It raises both transmit flags so the next
		/// Iterate resends the timing and the DA zero through UpdateRPC. It ends with
		/// UpdateRegulatorClamp because the PID span depends on the current constants just read.
		/// </summary>
		internal void updateRegulationParameters(DataSet data) {
			durationWaitBeforeMeasurement = data.getRawFloat("durationWaitBeforeMeasurement");
			durationMeasurement = data.getRawFloat("durationMeasurement");
			regulationTimeConstant = data.getRawFloat("regulationTimeConstant");
			durationHeating = data.getRawFloat("durationHeating");
			hasDetector = data.getRawBoolean("hasDetector");
			heatsinkIntrinsicTimeConstant = data.getRawFloat("heatsinkIntrinsicTimeConstant");
			heatsinkUnregulatedTimeConstant = data.getRawFloat("heatsinkUnregulatedTimeConstant");
			peltierSeebeck = data.getRawFloat("peltierSeebeck");
			peltierUOffset = data.getRawFloat("peltierUOffset");
			iPeltierToDTDt = data.getRawFloat("iPeltierToDTDt");
			iPeltierPlateau = data.getRawFloat("iPeltierPlateau");
			this.iPeltierOutputOffset = data.getRawFloat("iPeltierOutputOffset");
			iPeltierDASpan = data.getRawFloat("iPeltierDASpan");

			double integralTimeConstant = data.getRawFloat("integralTimeConstant");
			// The integral gain is the reciprocal of the time constant, e.g. 15 s gives about
			// 0.0667; zero means no integral action and avoids a division by zero.
			if (integralTimeConstant != 0) {
				pidRegulator.SetPIDParsQuietly(1.0, 1.0 / integralTimeConstant, 0.0, false);
			} else {
				pidRegulator.SetPIDParsQuietly(1.0, 0.0, 0.0, false);
			}

			double outputFilterTimeConstant = data.getRawFloat("outputFilterTimeConstant");
			pidFilter.setTimeConstant(outputFilterTimeConstant);

			slackerTimeConstant = data.getRawFloat("slackerTimeConstant");
			slackerRegulationTimeConstant = data.getRawFloat("slackerRegulationTimeConstant");
			slackerCorrectionTimeConstant = data.getRawFloat("slackerCorrectionTimeConstant");
			slackerCorr = data.getRawFloat("slackerCorrection");
			bool newSlackerRegulationEnable = data.getRawBoolean("slackerEnabled");
			SlackerRegulationEnable = newSlackerRegulationEnable;

			perseverance = data.getRawFloat("perseverance");
			thresholdTemperatureAutomaticDeactivation = data.getRawFloat("thresholdTempDeactivation");
			thresholdOutputAutomaticDeactivation = data.getRawFloat("thresholdDADeactivation");
			thresholdTemperatureAutomaticActivation = data.getRawFloat("thresholdTempActivation");

			method = (PeltierMethod)data.getRawInteger("method");
			// This is the base mode only; any entry in modeOverrides takes precedence through
			// Mode.
			this.mode = (PeltierMode)data.getRawInteger("mode");
			wantHeatCycle = data.getRawBoolean("wantHeatCycle");
			this.useTemperatureFunctions = data.getRawBoolean("temperatureFunctionsEnabled");

			needToTransmitTiming = true;
			needToTransmitDAZero = true;
			shouldHeatCycle = canHeatCycle && wantHeatCycle;
			UpdateRegulatorClamp();
		}

		/// <summary>
		/// The dbg setters change only their field; the PID span and the device DA zero are
		/// recomputed only by updateRegulationParameters.
		/// </summary>
		internal void dbgSetSeebeck(double seebeck) {
			peltierSeebeck = seebeck;
		}
		internal void dbgSetDTOverIDt(double DTOverIDt) {
			this.iPeltierToDTDt = DTOverIDt;
		}
		internal void dbgSetPeltierPlateau(double iPeltierPlateau) {
			this.iPeltierPlateau = iPeltierPlateau;
		}
		internal void dbgSetDurations(double waitDuration, double measurementDuration, double heatingDuration) {
			durationWaitBeforeMeasurement = waitDuration;
			durationMeasurement = measurementDuration;
			durationHeating = heatingDuration;
		}
		internal void dbgSetRegulationTimeConstant(double regulationTimeConstant) {
			this.regulationTimeConstant = regulationTimeConstant;
		}
		internal void dbgSetIntrinsicTimeConstant(double intrinsicTimeConstant) {
			this.heatsinkIntrinsicTimeConstant = intrinsicTimeConstant;
		}

		/// <summary>
		/// Computes the actual constants on the first read. After that it returns the value that
		/// Iterate refreshes on every poll.
		/// </summary>
		internal double PeltierSeebeck {
			get {
				if (!areTempConstantsUpdated) UpdateTemperatureConstants(AbsTime.Now);
				return this.peltierSeebeckActual;
			}
		}

		internal double HeatsinkUnregulatedTimeConstant {
			get {
				if (!areTempConstantsUpdated) UpdateTemperatureConstants(AbsTime.Now);
				return this.heatsinkUnregulatedTimeConstantActual;
			}
		}

		internal void dbgSetPeltierOffset(double peltierUOffset) {
			this.peltierUOffset = peltierUOffset;
		}
		internal void dbgSetPeltierOutputOffset(double peltierIOffset) {
			iPeltierOutputOffset = peltierIOffset;
		}
		internal void dbgSetPeltierOutputISpan(double iSpan) {
			iPeltierDASpan = iSpan;
		}

		/// <summary>
		/// The next inputPeltierAD call with a valid source temperature seeds temperatureSlacker
		/// again from that temperature.
		/// </summary>
		internal void resetSlacker() {
			hasTemperatureSlacker = false;
		}

		/// <summary>
		/// Clearing hasTickRampStart makes DbgRamp restart its step clock on its next call.
		/// </summary>
		internal void ToggleDbgRamp() {
			dbgRamping = !dbgRamping;
			this.hasTickRampStart = false;
		}

		internal void Reset() {
			this.multiSampler.ClearHistory();
			resetSlacker();
		}

		internal void setSlackerTimeConstants(double slackerTimeConstant, double slackerRegulationTimeConstant, double slackerCorrectionTimeConstant) {
			this.slackerTimeConstant = slackerTimeConstant;
			this.slackerRegulationTimeConstant = slackerRegulationTimeConstant;
			this.slackerCorrectionTimeConstant = slackerCorrectionTimeConstant;
		}
		internal void setSlackerCorrection(double slackerCorr) {
			this.slackerCorr = slackerCorr;
		}
		internal bool SlackerRegulationEnable {
			set {
				isSlackerRegulationEnabled = value;
			}
		}
		/// <summary>
		/// 0 selects ModelBased; any other value selects PID.
		/// </summary>
		internal void dbgSetMethod(int method) {
			this.method = method == 0 ? PeltierMethod.ModelBased : PeltierMethod.PID;
		}
		/// <summary>
		/// Same rule as in updateRegulationParameters: a zero tau gives no integral action,
		/// otherwise the integral gain is 1 / tau.
		/// </summary>
		internal void dbgSetIntegralTau(double tau) {
			if (tau == 0) {
				pidRegulator.SetPIDParsQuietly(1, 0, 0, false);
			} else {
				pidRegulator.SetPIDParsQuietly(1.0, 1 / tau, 0.0, false);
			}
		}
		internal void dbgSetPIDTau(double tau) {
			pidFilter.setTimeConstant(tau);
		}

		/// <summary>
		/// Walks backwards so RemoveAt does not skip entries, drops any entry whose context is the
		/// same reference, then appends so that this context's mode becomes the active one.
		/// </summary>
		internal void AddModeOverride(object context, PeltierMode mode) {
			using (SyncRoot.Lock()) {
				int i = modeOverrides.Count;
				while ((--i) >= 0) {
					if (((ModeOverride)modeOverrides[i]).Context == context) modeOverrides.RemoveAt(i);
				}
				modeOverrides.Add(new ModeOverride(context, mode));
			}
		}
		/// <summary>
		/// After removal the next most recent override, or the base mode, is active again.
		/// </summary>
		internal void RemoveModeOverride(object context) {
			using (SyncRoot.Lock()) {
				int i = modeOverrides.Count;
				while ((--i) >= 0) {
					if (((ModeOverride)modeOverrides[i]).Context == context) modeOverrides.RemoveAt(i);
				}
			}
		}
		/// <summary>
		/// Removes the context first, so each context appears at most once and one removal clears
		/// it.
		/// </summary>
		internal void AddUseUOffsetConstantOverride(object context) {
			using (SyncRoot.Lock()) {
				RemoveUseUOffsetConstantOverride(context);
				useUOffsetConstantOverrides.Add(context);
			}
		}
		internal void RemoveUseUOffsetConstantOverride(object context) {
			using (SyncRoot.Lock()) {
				int i = useUOffsetConstantOverrides.Count;
				while ((--i) >= 0) {
					if (useUOffsetConstantOverrides[i] == context) useUOffsetConstantOverrides.RemoveAt(i);
				}
			}
		}
		internal void AddUseUIConstantsOverride(object context) {
			using (SyncRoot.Lock()) {
				RemoveUseUIConstantsOverride(context);
				useUIConstantsOverrides.Add(context);
			}
		}
		internal void RemoveUseUIConstantsOverride(object context) {
			using (SyncRoot.Lock()) {
				int i = useUIConstantsOverrides.Count;
				while ((--i) >= 0) {
					if (useUIConstantsOverrides[i] == context) useUIConstantsOverrides.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Only the automatic modes can be switched on here; ON, FORCED_ON and FORCED_OFF return
		/// false. AUTOMATIC_FAST also stamps timeLastBigErr with the current time, so the
		/// perseverance timeout in UpdateEnable starts from now.
		/// </summary>
		internal bool Activate() {
			using (SyncRoot.Lock()) {
				PeltierMode mode = Mode;
				if (mode == PeltierMode.AUTOMATIC_FAST) {
					Enable = true;
					timeLastBigErr = AbsTime.Now;
					hasTimeLastBigErr = true;
					return true;
				}
				if (mode == PeltierMode.AUTOMATIC_SLOW) {
					Enable = true;
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// Does nothing when regulation is already off. In the non-automatic modes it leaves the
		/// enable state alone, so those modes keep control.
		/// </summary>
		internal void Deactivate() {
			using (SyncRoot.Lock()) {
				if (!isEnabled) return;
				PeltierMode mode = Mode;
				if (mode == PeltierMode.AUTOMATIC_FAST || mode == PeltierMode.AUTOMATIC_SLOW) {
					Enable = false;
				}
			}
		}

		/// <summary>
		/// Turning off sets the state to DISABLED, drops any forced offset, takes the device out of
		/// cooler-reg mode and opens the measurement mask to all bits. RPC failures are swallowed,
		/// so the local state changes even when the device does not answer. Only a real off-to-on
		/// change resets the PID integral and the output filter, and only a change is reported to
		/// the device implementation.
		/// </summary>
		internal bool Enable {
			get {
				return isEnabled;
			}
			set {
				bool changed = isEnabled != value;
				this.isEnabled = value;
				if (!isEnabled) {
					state = State.DISABLED;
					forceUseUOffset = false;
					// disable peltier
					try {
						if (canHeatCycle && isHeatCycleEnabled) {
							server.calorimeterRPC.SetCoolerRegModeEnable(false);
							currentRawOutput = ILLEGAL_OUTPUT;
							isHeatCycleEnabled = false;
						}
						SetMeasurementMask(-1);
					} catch (Exception) {}
				}
				if (isEnabled && (changed)) {
					pidRegulator.reset();
					pidFilter.resetFilter();
				}
				if (changed) {
					server.device.DeviceImpl.ReportPeltierRegulatorEnabledChanged();
				}
			}
		}

		/// <summary>
		/// Setting recomputes the actual constants at once, so the new source takes effect before
		/// the next poll.
		/// </summary>
		internal bool EnableTemperatureDependency {
			get {
				return useTemperatureFunctions;
			}
			set {
				useTemperatureFunctions = value;
				UpdateTemperatureConstants(AbsTime.Now);
			}
		}

		/// <summary>
		/// Ignored while disabled. The forced value wins over all other offset sources at the next
		/// UpdateTemperatureConstants, and disabling clears it.
		/// </summary>
		internal void ForceUseUOffset(double uOffset) {
			if (!isEnabled) return;
			forcedUOffset = uOffset;
			forceUseUOffset = true;
		}

		/// <summary>
		/// The last added override wins; the base mode applies only when the list is empty.
		/// </summary>
		private PeltierMode Mode {
			get {
				if (modeOverrides.Count > 0) {
					return ((ModeOverride)modeOverrides[modeOverrides.Count - 1]).Mode;
				}
				return mode;
			}
		}

		/// <summary>
		/// Starts at a value no real mask uses, so the first SetMeasurementMask call always reaches
		/// the device.
		/// </summary>
		private int currentMeasurementMask = ILLEGAL_MEASUREMENT_MASK;
		private double durationWaitBeforeMeasurement = DEFAULT_DURATION_WAIT_BEFORE_MEASUREMENT;
		private double durationMeasurement = DEFAULT_DURATION_MEASUREMENT;
		private double durationHeating = DEFAULT_DURATION_HEATING;
		private bool wantHeatCycle = true;
		private bool hasDetector = true;
		private double heatsinkIntrinsicTimeConstant = DEFAULT_HEATSINK_INTRINSIC_TIMECONSTANT;
		private double regulationTimeConstant = DEFAULT_REGULATION_TIMECONSTANT;
		private double heatsinkUnregulatedTimeConstant = DEFAULT_HEATSINK_UNREGULATED_TIMECONSTANT;
		private double peltierSeebeck = DEFAULT_PELTIER_SEEBECK;
		/// <summary>
		/// The fields ending in Actual hold the values UpdateTemperatureConstants chose from the
		/// temperature functions or the UI values.
		/// </summary>
		private double peltierSeebeckActual = DEFAULT_PELTIER_SEEBECK;
		private double peltierUOffset = DEFAULT_PELTIER_UOFFSET;
		private double peltierUOffsetActual;
		private double iPeltierToDTDt = DEFAULT_IPELTIER_TO_DTDT;
		private double heatsinkUnregulatedTimeConstantActual = DEFAULT_HEATSINK_UNREGULATED_TIMECONSTANT;
		private double iPeltierPlateau = DEFAULT_IPELTIER_PLATEAU;
		private double iPeltierOutputOffset = DEFAULT_IPELTIER_OUTPUT_OFFSET;
		private double iPeltierDASpan = DEFAULT_IPELTIER_DA_SPAN;
		/// <summary>
		/// Stays NaN until the first valid sample; a NaN error makes the model-based branch leave
		/// the idle output.
		/// </summary>
		private double temperatureHeatsink = double.NaN;
		/// <summary>
		/// Infinity places no current limit beyond the ±1 DA range.
		/// </summary>
		private double iClamp = double.PositiveInfinity;
		private bool isEnabled;
		private State state = State.DISABLED;
		private double timeLastPoll = 0;

		private RCFilter gradientFilter = new RCFilter(DEFAULT_HEATSINK_INTRINSIC_TIMECONSTANT);
		private DoubleDelta heatIntegralDeltaTimer = new DoubleDelta();

		private double thresholdTemperatureAutomaticDeactivation = DEFAULT_THRESHOLD_TEMPERATURE_AUTOMATIC_DEACTIVATION_MODELED;
		private double thresholdOutputAutomaticDeactivation = DEFAULT_THRESHOLD_OUTPUT_AUTOMATIC_DEACTIVATION_MODELED;
		private double thresholdTemperatureAutomaticActivation = DEFAULT_THRESHOLD_TEMPERATURE_AUTOMATIC_ACTIVATION;

		private bool forceUseUOffset;
		private double forcedUOffset;

		private double perseverance = DEFAULT_PERSEVERANCE;

		double slackerTimeConstant = DEFAULT_SLACKER_TIME_CONSTANT;
		double slackerRegulationTimeConstant = DEFAULT_SLACKER_REGULATION_TIME_CONSTANT;
		double slackerCorrectionTimeConstant = DEFAULT_SLACKER_CORRECTION_TIME_CONSTANT;
		double slackerCorr = DEFAULT_SLACKER_CORRECTION;

		AbsTime timeLastBigErr;
		bool hasTimeLastBigErr;

		AbsTime timeLastBigOutput;
		bool hasTimeLastBigOutput;

		/// <summary>
		/// currentRawOutput is the last value sent with setCoolerDA, currentOutput the last
		/// computed output, and actualOutput the value the device reported through
		/// peltierOutputCallback.
		/// </summary>
		double currentRawOutput;
		double currentOutput = 0;
		double actualOutput = 0;
		bool currentOutputEnable;
		bool actualOutputEnable = true;

		/// <summary>
		/// zeroOutputCount counts consecutive iterations at the idle output; lowOutputCount counts
		/// iterations close to idle. Either can force a new measurement.
		/// </summary>
		int zeroOutputCount;
		int lowOutputCount;

		double timeLastOutputReport;
		double timeLastOutputTransmit;

		double actualRegOutput = 0;

		private PeltierMethod method = PeltierMethod.PID;
		private PeltierMode mode = PeltierMode.AUTOMATIC_SLOW;
		private MultiSampler multiSampler = new MultiSampler(0.0);
		private bool isEnableCallbackImplemented;
		private bool canHeatCycle;
		private bool shouldHeatCycle;
		private bool hasCoolerRegCallback;
		private bool isHeatCycleEnabled;
		private bool useTemperatureFunctions;
		private bool areTempConstantsUpdated;

		/// <summary>
		/// Raised by updateRegulationParameters and cleared by UpdateRPC after one attempt, whether
		/// or not that send succeeds.
		/// </summary>
		private bool needToTransmitTiming;
		private bool needToTransmitDAZero;

		private double lastUA;
		private double lastUB;

		private bool dbgRamping;
		private AbsTime tickRampStart;
		private bool hasTickRampStart;

		

		/// <summary>
		/// Reused row for the fitter: a constant term and the exponential decay term.
		/// </summary>
		private double[] tmpLine = new double[2];

		private double lastOutput;

		#region PID Controller fields
		PidRegulator pidRegulator = new PidRegulator();
		RCFilter pidFilter = new RCFilter(DEFAULT_OUTPUT_FILTER_TIMECONSTANT);
		#endregion

		#region Ramp Dynamics


		/// <summary>
		/// Heatsink rate predicted from the last PID output, scaled by the heating fraction; the
		/// slacker correction compares the measured rate against it.
		/// </summary>
		private double lastEstimatedOutputDTDt;

		private int nSteps = 10;
		private int currentRampStep = -1;
		#endregion

		/// <summary>
		/// Slowly filtered copy of the modelled heatsink temperature; the slacker terms in Iterate
		/// pull the setpoint toward it.
		/// </summary>
		private double temperatureSlacker;
		private bool hasTemperatureSlacker;

		private double lastTemperatureHeatsink;
		private double timeLastTemperatureHeatsink;
		private bool hasLastTemperatureHeatsink;

		/// <summary>
		/// Two unknowns: an asymptotic temperature and the amplitude of the exponential decay;
		/// result[0] is the asymptote.
		/// </summary>
		private LeastSquareFitter leastSquareFitter = new LeastSquareFitter(2);

		private double timeStartMeasurement;
		private bool hasTimeStartMeasurement;
		private double timeMeasurement;
		private double timeStable;
		private bool isSlackerRegulationEnabled;
		private bool needPIDThink;
		private double pidOutput;
		private double hackUPeltier;

		/// <summary>
		/// With a temperature reporter present, the heatsink input is reported from the assembled
		/// sampler samples when the method is PID or regulation is off; otherwise inputPeltierAD
		/// reports each sample directly with the modelled temperature.
		/// </summary>
		private bool ReportOnCompleteSample {
			get {
				if (!server.HasTemperatureReporter) return false;
				return method == PeltierMethod.PID || !isEnabled;
			}
		}

		// uses these parameters to filter the bath temperature before adding it to dt
		private RCFilter bathFilter = new RCFilter();

		/// <summary>
		/// A request for the mask already cached sends nothing; RPC failures are swallowed.
		/// </summary>
		private void SetMeasurementMask(int measurementMask) {
			if (measurementMask == currentMeasurementMask) return;
			currentMeasurementMask = measurementMask;
			try {
				server.calorimeterRPC.SetHeaterMeasurementMask(measurementMask);
			} catch (Exception) {}
		}

		/// <summary>
		/// Reads the corrected constant at the given time and maps NaN to zero.
		/// </summary>
		private double GetConstant(TemperatureConstant function, double defaultValue, AbsTime time) {
			double constant = function.getCorrectedConstant(time);
			if (Double.IsNaN(constant)) constant = 0;
			return constant;
		}
		/// <summary>
		/// The temperature function is used only when temperature functions are on and no UI
		/// override is registered; a NaN result falls back to the default.
		/// </summary>
		private double GetConstant(TemperatureConstant function, double uiValue, double defaultValue, AbsTime time) {
			double constant;
			if (useTemperatureFunctions && useUIConstantsOverrides.Count == 0) {
				constant = function.getCorrectedConstant(time);
			} else {
				constant = uiValue;
			}
			if (Double.IsNaN(constant)) constant = defaultValue;
			return constant;
		}
		/// <summary>
		/// Offset precedence, lowest first: function or UI value, then the UI value while a UOffset
		/// override exists, then a forced offset. Seebeck and the unregulated time constant are
		/// passed as reciprocals and inverted back, e.g. a UI Seebeck of -0.05 enters as -20 and
		/// comes back as -0.05.
		/// </summary>
		private void UpdateTemperatureConstants(AbsTime time) {
			peltierUOffsetActual = GetConstant(uHeatsinkOffsetFunction, peltierUOffset, DEFAULT_PELTIER_UOFFSET, time);
			if (useUOffsetConstantOverrides.Count > 0) peltierUOffsetActual = peltierUOffset;
			if (forceUseUOffset) peltierUOffsetActual = forcedUOffset;
			peltierSeebeckActual = 1 / GetConstant(uHeatsinkToDTFunction, 1 / peltierSeebeck, 1 / DEFAULT_PELTIER_SEEBECK, time);
			heatsinkUnregulatedTimeConstantActual = 1 / GetConstant(DTBathToDTDtFunction, 1 / heatsinkUnregulatedTimeConstant, 1 / DEFAULT_HEATSINK_UNREGULATED_TIMECONSTANT, time);
			areTempConstantsUpdated = true;
		}

		/// <summary>
		/// True only for the PID method with heat cycling wanted and available, and only while this
		/// regulator or the meta regulator is enabled.
		/// </summary>
		private bool ContinuousHeating {
			get {
				if (!isEnabled && !server.MetaPeltierRegulator3.Enabled) return false;
				if (method == PeltierMethod.PID && shouldHeatCycle) {
					return true;
				}
				return false;
			}
		}
		/// <summary>
		/// Steps the raw cooler DA every 20 time units, starting 10 codes below 2047. When the step
		/// index exceeds 20 the clock restarts, so codes 2037 to 2058 are sent. Each step is
		/// reported twice, with the old value just before the new one, so the recorded output shows
		/// a clean step.
		/// </summary>
		private void DbgRamp(double time) {
			if (!hasTickRampStart) {
				tickRampStart = AbsTime.Now;
				hasTickRampStart = true;
			}
			double ticksSinceStart = AbsTime.Now.ToDouble() - tickRampStart.ToDouble();
			int currentStep = (int)Math.Floor(ticksSinceStart / 20.0);

			if (currentStep > nSteps * 2) {
				hasTickRampStart = false;
			}
			if (currentStep != currentRampStep) {
				server.ReportPeltierOutput(time - 0.001, lastOutput);
				currentRampStep = currentStep;
				// Converts the 12-bit code to the ±1 scale, e.g. 2047 gives 2047/4095 ≈ 0.49988
				// and then about -0.000244. The check below converts that back to a code and
				// compares it with the code requested.
				int daRead = 2047 + currentStep - nSteps;
				double uDa = daRead / 4095.0;
				uDa *= 1.000001;
				float daDouble = (float)(uDa / 0.5 - 1.0);
				server.calorimeterRPC.setCoolerDA(daDouble);
				lastOutput = daDouble;
				float daFloat = (daDouble + 1) * 0.5f;
				int daReadFixed = (int)(daFloat * 4095f);
				int offset = daReadFixed - daRead;
				if (offset != 0) {
					Console.WriteLine("Nu blev det fel");
				}
				server.ReportPeltierOutput(time, lastOutput);
			}
		}

		/// <summary>
		/// The heat integral advances on every call; the remaining work is skipped until 0.5 time
		/// units have passed since the last poll.
		/// </summary>
		private void Iterate(double time) {
			iterateIntegral(time);

			if (dbgRamping) {
				DbgRamp(time);
			}

			const double pollInterval = 0.5;
			if (time - timeLastPoll < pollInterval) return;
			timeLastPoll = time;

			AbsTime absTime = server.calorimeterRPC.toAbsTime(time);
			UpdateEnable(absTime);
			UpdateTemperatureConstants(absTime);
			UpdateRPC();
			// now iterate

			bool useContinuousHeating = ContinuousHeating;

			// Idle DA value that gives zero current: the output offset divided by the span and
			// clamped to ±1, e.g. 0.12 / 1.2 = 0.1. Under continuous heating the idle value is 0.
			double iMax = iPeltierOutputOffset / iPeltierDASpan;
			iMax = DoubleUtilities.clamp(iMax, -1.0, 1.0);
			if (useContinuousHeating) iMax = 0;
			double outputDA = iMax;
			
			// DISABLED starts a WAITING phase once regulation is enabled. HEATING starts a new
			// measurement when its heating period has run out, except under continuous heating.
			switch (state) {
				case State.DISABLED:
					hasLastTemperatureHeatsink = false;
					SetMeasurementMask(-1);
					if (isEnabled) {
						initiateMeasurement(time);
					}
					break;
				case State.HEATING:
					if (time > timeMeasurement && !useContinuousHeating) { // maybe new heating period
						initiateMeasurement(time);
						break;
					}
					switch (method) {
						// Requested rate = error / regulation time constant, e.g. 0.1 K / 0.5 s =
						// 0.2 K/s. That rate is inverted to a current, limited by iClamp and
						// mapped to DA as (current + offset) / span, clamped to ±1.
						case PeltierMethod.ModelBased: {
							double targetTemperature = getTargetTemperature(absTime);
							if (hasTemperatureSlacker && slackerTimeConstant > 0.0 && isSlackerRegulationEnabled) {
								// With the defaults the gain is 1000 / 150 - 1 ≈ 5.67. The
								// correction is limited to 1.5 times the rate reachable at the
								// limited output times the regulation time constant. The final
								// target is then kept within 5 K of the source temperature.
								double slackerConstant = slackerTimeConstant / slackerRegulationTimeConstant - 1.0; // the "- 1" is correct since we also have to regulate the heatsinkTemperature
								double setPointCorrection = -slackerConstant * (temperatureSlacker - targetTemperature);
								double limitingOutput = calculateIPeltierOutput(-setPointCorrection);
								double limitedOutput = DoubleUtilities.clamp(limitingOutput / iPeltierDASpan, -1.0, 1.0) * iPeltierDASpan;
								double limitedDTDt = calculateDTDt(limitedOutput);
								double slewLimit = Math.Abs(limitedDTDt * slackerRegulationTimeConstant * 1.5);
								setPointCorrection = DoubleUtilities.clamp(setPointCorrection, -slewLimit, slewLimit);
								targetTemperature += setPointCorrection;

								double actualTemperatureHeatsink = getTemperature(absTime);
								targetTemperature = DoubleUtilities.clamp(targetTemperature, actualTemperatureHeatsink - 5.0, actualTemperatureHeatsink + 5.0);
							}
							double errorTemperature = targetTemperature - temperatureHeatsink;
							// A NaN error leaves outputDA at the idle value.
							if (Double.IsNaN(errorTemperature)) break;
							double requestedDTDt = errorTemperature / regulationTimeConstant;
							double requestedIPeltier = calculateIPeltierOutput(requestedDTDt);
							double limitedIPeltier = DoubleUtilities.clamp(requestedIPeltier, -iClamp, iClamp);
							outputDA = (limitedIPeltier + iPeltierOutputOffset) / iPeltierDASpan;
							outputDA = DoubleUtilities.clamp(outputDA, -1.0, 1.0);
							break;
						}
						// A new output is computed only after a fresh measurement has set
						// needPIDThink; between measurements the previous pidOutput is repeated.
						case PeltierMethod.PID: { // use...PID!!!
							if (needPIDThink) {
								double targetTemperature2 = getTargetTemperature(absTime);
								if (hasTemperatureSlacker && slackerTimeConstant > 0.0 && isSlackerRegulationEnabled) {
									double slackerConstant = slackerTimeConstant / slackerRegulationTimeConstant - 1.0; // the "- 1" is correct since we also have to regulate the heatsinkTemperature
									double setPointCorrection = -slackerConstant * (temperatureSlacker - targetTemperature2);
									double limitingOutput = calculateIPeltierOutput(-setPointCorrection);
									double limitedOutput = DoubleUtilities.clamp(limitingOutput / iPeltierDASpan, -1.0, 1.0) * iPeltierDASpan;
									double limitedDTDt = calculateDTDt(limitedOutput);
									double slewLimit = Math.Abs(limitedDTDt * slackerRegulationTimeConstant * 1.5);
									setPointCorrection = DoubleUtilities.clamp(setPointCorrection, -slewLimit, slewLimit);
									targetTemperature2 += setPointCorrection;

									double actualTemperatureHeatsink2 = getTemperature(absTime);
									targetTemperature2 = DoubleUtilities.clamp(targetTemperature2, actualTemperatureHeatsink2 - 5.0, actualTemperatureHeatsink2 + 5.0);
								}
								double errorTemperature2 = targetTemperature2 - temperatureHeatsink;
								if (!Double.IsNaN(errorTemperature2)) {
									// The measured heatsink rate is compared with the rate
									// predicted from the last output. The difference, times
									// slackerCorr, is added to the heatsink temperature and
									// blended into the slacker with ratio exp(-dt / tau), e.g. dt
									// 0.5 and tau 300 give about 0.99833.
									if (hasLastTemperatureHeatsink && slackerCorrectionTimeConstant > 0.0) {
										double dt = time - timeLastTemperatureHeatsink;
										double heatsinkRateOfChange = (temperatureHeatsink - lastTemperatureHeatsink) / dt;
										double correction = heatsinkRateOfChange - lastEstimatedOutputDTDt;
										double slackerCorrectionFactor = slackerCorr;
										double slackerCorrection = temperatureHeatsink + correction * slackerCorrectionFactor;
										double slackerFilterRatio = Math.Exp(-dt / slackerCorrectionTimeConstant);
										temperatureSlacker = temperatureSlacker * slackerFilterRatio + slackerCorrection * (1.0 - slackerFilterRatio);
									}
									lastTemperatureHeatsink = temperatureHeatsink;
									timeLastTemperatureHeatsink = time;
									hasLastTemperatureHeatsink = true;

									// With the default durations the fraction is 3 / (3 + 2 + 1) =
									// 0.5. The requested rate is multiplied by its inverse, here
									// doubled, and the rate estimated from the output is scaled
									// back by the fraction.
									double heatingFraction = durationHeating / (durationHeating + durationWaitBeforeMeasurement + durationMeasurement);
									double inverseHeatingFraction = 1.0 / heatingFraction;
									double requestedDTDt = inverseHeatingFraction * errorTemperature2 / regulationTimeConstant;
									// The PID receives the negated requested rate, and its output
									// is smoothed by the RC filter before being turned into a
									// current. The current actually applied is then rebuilt from
									// the clamped DA value to estimate the rate it gives.
									double pidCorrection = pidRegulator.inputAbsolute(-requestedDTDt, time);
									double filteredCorrection = pidFilter.filterAbsolute(pidCorrection, time);
									double requestedIPeltier = calculateIPeltierOutput(filteredCorrection);
									double limitedIPeltier = DoubleUtilities.clamp(requestedIPeltier, -iClamp, iClamp);
									outputDA = (limitedIPeltier + iPeltierOutputOffset) / iPeltierDASpan;
									outputDA = DoubleUtilities.clamp(outputDA, -1.0, 1.0);
									pidOutput = outputDA;
									double actualIPeltier = outputDA * iPeltierDASpan - iPeltierOutputOffset;
									double dTDt = calculateDTDt(actualIPeltier);
									lastEstimatedOutputDTDt = dTDt * heatingFraction;
									needPIDThink = false;
								}
							} else {
								outputDA = pidOutput;
							}
						} break;
					}
					break;
			}

			// When the meta regulator is enabled its result replaces outputDA completely, whatever
			// the state or method.
			if (server.MetaPeltierRegulator3.Enabled) {
				double sourceTemperature = getTargetTemperature(absTime);
				double heatsinkTemperature = getTemperature(absTime);
				double uA = lastUA;
				double uB = lastUB;
				outputDA = server.MetaPeltierRegulator3.Test(
					absTime, 
					sourceTemperature, 
					heatsinkTemperature,
					hackUPeltier,
					uA, 
					uB,
					actualRegOutput
				);
			}
		
			// For PID any difference from idle enables the output. The model-based method needs
			// more than 1/2048, about one DA code on the ±1 scale (2/4095). Below that the output
			// snaps back to idle.
			bool newOutputEnable = false;
			if (method == PeltierMethod.PID) {
				newOutputEnable = outputDA != iMax;
			} else {
				newOutputEnable = Math.Abs(outputDA - iMax) > 1.0 / 2048;
			}
			if (!newOutputEnable) outputDA = iMax;
			// Entering cooler-reg mode resets currentRegOutput to the sentinel, so the first value
			// is always sent; afterwards only changes are sent. Without the reg callback the
			// commanded value is reported as the actual one. Any exception turns heat cycling off
			// for this instance, because canHeatCycle is set only in the constructor.
			if (useContinuousHeating) {
				try {
					if (!isHeatCycleEnabled) {
						server.calorimeterRPC.SetCoolerRegModeEnable(true);
						currentRegOutput = ILLEGAL_OUTPUT;
						isHeatCycleEnabled = true;
					}
					if (outputDA != currentRegOutput) {
						server.calorimeterRPC.SetCoolerRegDA((float)outputDA);
						currentRegOutput = outputDA;
						timeLastOutputTransmit = time;
					}
					if (!hasCoolerRegCallback) {
						actualRegOutput = outputDA;
						server.ReportPeltierOutput(time, actualRegOutput);
						timeLastOutputReport = time;
					}
					currentOutput = outputDA;
				} catch (Exception) {
					this.canHeatCycle = false;
					this.shouldHeatCycle = false;
				}
			} else {
				// Leaving cooler-reg mode sets currentRawOutput to the sentinel, so the direct DA
				// write below is forced.
				if (canHeatCycle && isHeatCycleEnabled) {
					server.calorimeterRPC.SetCoolerRegModeEnable(false);
					currentRawOutput = ILLEGAL_OUTPUT;
					isHeatCycleEnabled = false;
				}
				if (currentRawOutput != outputDA) {
					server.calorimeterRPC.setCoolerDA((float)outputDA);
					// When the output switches on, the Peltier AD bit is cleared from the mask
					// before the DA is enabled, e.g. ~(1 << 10) keeps every bit except 1024. When
					// it switches off, the mask is only that bit while regulating, otherwise all
					// bits.
					if (newOutputEnable && !currentOutputEnable) {
						SetMeasurementMask(~(1 << BIT_PELTIER_AD));
					}
					server.calorimeterRPC.enableCoolerDA(newOutputEnable);
					if (!newOutputEnable) {
						SetMeasurementMask(isEnabled ? 1 << BIT_PELTIER_AD : -1);
					}

					currentRawOutput = outputDA;
					currentOutputEnable = newOutputEnable;
				}

				currentOutput = outputDA;
				if (newOutputEnable) {
					zeroOutputCount = 0;
				} else {
					zeroOutputCount++;
				}
				// Counts as low when within 10% of min(1, iClamp) of idle, e.g. within 0.1 when
				// iClamp is infinite.
				if (Math.Abs(currentOutput - iMax) > 0.1 * Math.Min(1.0, iClamp)) {
					lowOutputCount = 0;
				} else {
					lowOutputCount++;
				}
			}

			if (outputDA != iMax && !newOutputEnable) {
				lastEstimatedOutputDTDt = 0.0;
			}

			if (state == State.HEATING) {
				// More than 5 idle or more than 20 low iterations while heating forces a fresh
				// measurement.
				if (zeroOutputCount > 5 || lowOutputCount > 20) {
					initiateMeasurement(time); // take a new measurement
				}
			}

			if (hasTemperatureSlacker) {
				server.ReportSlackerTemperature(time, temperatureSlacker);
			}
		}

		/// <summary>
		/// ON and FORCED_OFF turn regulation off, FORCED_ON turns it on. In the automatic modes an
		/// enabled regulator stamps the last time the error or the output magnitude exceeded its
		/// threshold. It switches off once both stamps are older than perseverance, 3600 by
		/// default. Only AUTOMATIC_SLOW switches on by itself, when the error exceeds the
		/// activation threshold (0.005 K by default).
		/// </summary>
		private void UpdateEnable(AbsTime absTime) {
			switch (Mode) {
				case PeltierMode.ON:
				case PeltierMode.FORCED_OFF:
					if (isEnabled) {
						Enable = false;
					}
					break;
				case PeltierMode.FORCED_ON:
					if (!isEnabled) {
						Enable = true;
					}
					break;
				case PeltierMode.AUTOMATIC_SLOW:
				case PeltierMode.AUTOMATIC_FAST:
					double targetTemperature = getTargetTemperature(absTime);
					double heatsinkTemperature = temperatureHeatsink;
					double temperatureDifference = Math.Abs(targetTemperature - heatsinkTemperature);
					if (isEnabled) {
						if (!hasTimeLastBigErr || temperatureDifference > thresholdTemperatureAutomaticDeactivation) {
							timeLastBigErr = absTime;
							hasTimeLastBigErr = true;
						}

						bool currentAbove
							= Math.Abs(currentOutput) > thresholdOutputAutomaticDeactivation;
						if (!hasTimeLastBigOutput || currentAbove) {
							timeLastBigOutput = absTime;
							hasTimeLastBigOutput = true;
						}
							
						if (
							absTime.ToDouble() - timeLastBigErr.ToDouble() > perseverance
							&&
							absTime.ToDouble() - timeLastBigOutput.ToDouble() > perseverance
						) {
							Enable = false;
						}
					} else {
						// turn on automatically
						if (Mode == PeltierMode.AUTOMATIC_SLOW) {
							if (temperatureDifference > thresholdTemperatureAutomaticActivation) {
								Enable = true;
							}
						}
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Sends the settings marked by updateRegulationParameters, and only when heat cycling is
		/// possible.
		/// </summary>
		private void UpdateRPC() {
			if (needToTransmitTiming) {
				if (canHeatCycle) {
					// With the defaults: heating 3 s gives 3000, wait 2 s gives 2000, and
					// measurement 1 s gives 50.
					int heatingTiming = (int)(durationHeating * 1000.0);
					int waitTiming = (int)(durationWaitBeforeMeasurement * 1000.0);
					int measurementTiming = (int)(durationMeasurement * 50.0);
					try {
						server.calorimeterRPC.SetCoolerRegTiming(heatingTiming, waitTiming, measurementTiming);
					} catch (Exception) {}
				}
				needToTransmitTiming = false;
			}
			if (needToTransmitDAZero) {
				if (canHeatCycle) {
					double outputOffset = iPeltierOutputOffset;
					// Maps the output offset to a 12-bit DA zero, e.g. offset 0 gives 0.5 × 4095 =
					// 2047.5.
					double uZero = outputOffset / iPeltierDASpan / 2.0 + 0.5;
					double daZero = uZero * 4095.0;
					try {
						server.calorimeterRPC.SetCoolerDAZero((float)daZero);
					} catch (Exception) {}
				}
				needToTransmitDAZero = false;
			}
		}

		/// <summary>
		/// Clearing hasTimeStartMeasurement makes the next inputPeltierAD call set the end of the
		/// wait from that sample's time.
		/// </summary>
		private void initiateMeasurement(double time) {
			hasTimeStartMeasurement = false;
			state = State.WAITING;
		}

		/// <summary>
		/// dT/dt = k·I - k·I² / (2·plateau), whose slope is zero at the plateau current. With k =
		/// -28 and plateau 1.2, I = 0.6 gives -16.8 + 4.2 = -12.6.
		/// </summary>
		private double calculateDTDt(double iPeltier) {
			double linear = iPeltier * iPeltierToDTDt;
			double oooh = -iPeltierToDTDt / (2 * iPeltierPlateau);
			double square = iPeltier * iPeltier * oooh;
			double dTdt = linear + square;
			return dTdt;
		}

		/// <summary>
		/// Solves the same quadratic for I. Here pHalf equals the plateau current, and the
		/// smaller-magnitude root is taken. For -12.6 with the defaults, q = 1.44 - 1.08 = 0.36,
		/// the roots are 0.6 and 1.8, and 0.6 is returned. A negative q means the rate lies beyond
		/// the curve's extreme, and the plateau current is returned.
		/// </summary>
		private double calculateIPeltierOutput(double dTDt) {
			double oooh = -iPeltierToDTDt / (2 * iPeltierPlateau);
			// use this oooh to reverse engineer the polynome that genereated the royal dTDt
			double pHalf = -iPeltierToDTDt / (2 * oooh);
			double q = pHalf * pHalf + dTDt / oooh;
			if (q < 0) {
				return iPeltierPlateau;
			}
			double rootTerm = Math.Sqrt(q);
			double x1 = pHalf - rootTerm;
			double x2 = pHalf + rootTerm;

			// no, we want a small current
			double x = Math.Abs(x1) < Math.Abs(x2) ? x1 : x2;
			return x;
		}

		/// <summary>
		/// Returns 0 when the server has no temperature source or the reading is NaN.
		/// </summary>
		private double getTemperature(AbsTime absTime) {
			TemperatureSource heatsink = server.getTemperatureSource();
			if (heatsink == null) {
				return 0;
			} else {
				double temperature = heatsink.getTemperature(absTime);
				if (Double.IsNaN(temperature)) return 0;
				return temperature;
			}
		}

		/// <summary>
		/// Runs a rate through current clamping, DA clamping and 12-bit quantization, then back,
		/// giving the rate the device can actually reach.
		/// </summary>
		private double ClampDTDt(double dTdt) {
			double iPeltier = calculateIPeltierOutput(dTdt);
			double clamped = DoubleUtilities.clamp(iPeltier, -iClamp, iClamp);
			double daPeltier = (clamped + iPeltierOutputOffset) / iPeltierDASpan;
			daPeltier = DoubleUtilities.clamp(daPeltier, -1.0, 1.0);
			daPeltier = DAMax543QuantizeDA(daPeltier); // go into transmittable space so that forward and reverse iPeltierOutputs match
			double actualIPeltier = daPeltier * iPeltierDASpan - iPeltierOutputOffset;
			double actualDTdt = calculateDTDt(actualIPeltier);
			return actualDTdt;
		}
		/// <summary>
		/// With the defaults, -1e6 takes the q &lt; 0 branch and ends at DA +1, 1.2 A and -16.8;
		/// +1e6 ends at DA -1, -1.2 A and 50.4. So the PID output span is [-16.8, 50.4].
		/// </summary>
		private void UpdateRegulatorClamp() {
			double minimumDTdt = ClampDTDt(-1000000);
			double maximumDTdt = ClampDTDt(1000000);
			pidRegulator.setOutputSpan(minimumDTdt, maximumDTdt);
			pidRegulator.IntegralClampingEnabled = true;
		}

		/// <summary>
		/// A nonzero counter power adds P·(uA + uB) / tau, with P = current / k, when the tau
		/// constant is positive. A TargetTemperatureSource gives its target minus rate ×
		/// unregulated time constant, clamped to within 5 K of the current reading. Any other
		/// source gives the current reading plus the correction. A missing source or NaN gives 0.
		/// </summary>
		private double getTargetTemperature(AbsTime absTime) {
			TemperatureSource heatsink = server.getTemperatureSource();
			if (heatsink == null) return 0;
			double temperature = heatsink.getTemperature(absTime);
			if (Double.IsNaN(temperature)) return 0;
			double bathCorrection = 0;
			double scopeCurrent = server.CurrentCounterPower;
			if (scopeCurrent != 0) {
				double k = uToPFunction.getCorrectedConstant(absTime);
				double uASig = uAToDTDtFunction.getCorrectedConstant(absTime);
				double uBSig = uBToDTDtFunction.getCorrectedConstant(absTime);
				double tauSig = DTBathToDTDtFunction.getCorrectedConstant(absTime);
				if (tauSig > 0) {
					double P = scopeCurrent / k;
					double wantDT = P * (uASig + uBSig);
					double wantDTDt = wantDT / tauSig;
					bathCorrection = wantDTDt;
				}
			}
			if (heatsink is TargetTemperatureSource) {
				TargetTemperatureSource sourceHeatsink = (TargetTemperatureSource)heatsink;
				double targetTemperature = sourceHeatsink.GetTargetTemperature(absTime);
				double targetTemperatureSlew = sourceHeatsink.GetTargetTemperatureRate(absTime);
				if (Double.IsNaN(targetTemperature) || Double.IsNaN(targetTemperatureSlew)) return 0;
				double bigTarget = targetTemperature 
					- targetTemperatureSlew * heatsinkUnregulatedTimeConstantActual
					+ bathCorrection;
				double clampedBigTarget = DoubleUtilities.clamp(bigTarget, temperature - 5, temperature + 5);
				return clampedBigTarget;
			}
			return temperature + bathCorrection;
		}

		/// <summary>
		/// Maps ±1 to 0..1, truncates to a 12-bit code and maps back, e.g. 0.1 gives 0.55, then
		/// code 2252, then about 0.099878.
		/// </summary>
		private double DAMax543QuantizeDA(double output) {
			double uOut = (output + 1.0) * 0.5;
			uOut = DoubleUtilities.clamp(uOut, 0.0, 1.0);
			int daOut = (int)(uOut * 4095.0);
			double qu = daOut / 4095.0 * 2.0 - 1.0;
			return qu;
		}

		/// <summary>
		/// Starts at the sentinel so the first cooler-reg write always reaches the device.
		/// </summary>
		private double currentRegOutput = ILLEGAL_OUTPUT;

		/// <summary>
		/// Runs at every sample and callback so the model integrates over each interval with the
		/// output that held during it. The device-reported output is quantized and turned into a
		/// current, which is forced to 0 when the device reports the output disabled. Only the
		/// model-based method adds the predicted rate; both methods then relax toward the source
		/// temperature at rate DT·tauB.
		/// </summary>
		private void iterateIntegral(double time) {
			AbsTime absTime = server.calorimeterRPC.toAbsTime(time);
			double outputDA = DAMax543QuantizeDA(actualOutput);
			gradientFilter.filterAbsolute(outputDA, time);
			double dt = heatIntegralDeltaTimer.delta(time);
			double outputIPeltier = outputDA * iPeltierDASpan - iPeltierOutputOffset;
			if (!actualOutputEnable) outputIPeltier = 0;
			if (!isEnableCallbackImplemented && this.zeroOutputCount == 0 && actualOutput == 0) outputIPeltier = 0;
			double dTdt = calculateDTDt(outputIPeltier);
			if (method == PeltierMethod.ModelBased) {
				temperatureHeatsink += dTdt * dt;
			}

			TemperatureDynamicsParameters p = server.getTemperatureDynamicsParameters();
			if (p != null) {
				TemperatureConstant DTBathToDTDt = p.DTBathToDTDt;
				if (DTBathToDTDt != null) {
					double tauB = DTBathToDTDt.getCorrectedConstant(absTime);
					if (!Double.IsNaN(tauB) && !Double.IsInfinity(tauB) && tauB != 0.0) {
						// dT/dt = (T_B - T) * tauB
						double T_B = getTemperature(absTime);
						double DT = T_B - temperatureHeatsink;
						double dtdt = DT * tauB;
						temperatureHeatsink += dtdt * dt;
					}
				}
			}				

			if (hasTemperatureSlacker && !Double.IsNaN(temperatureHeatsink)) {
				double actualTemperature = server.getTemperature(absTime);
				if (Double.IsNaN(actualTemperature)) {
					hasTemperatureSlacker = false;
					return;
				}
				// A non-positive slacker time constant gives ratio 0, so the slacker simply
				// follows the modelled heatsink temperature.
				double slackerFilterRatio = slackerTimeConstant > 0.0 ? Math.Exp(-dt / slackerTimeConstant) : 0.0;
				temperatureSlacker = temperatureSlacker * slackerFilterRatio + temperatureHeatsink * (1 - slackerFilterRatio);
			}
		}
		/// <summary>
		/// Main per-sample entry, run under the lock. (u - offset) / Seebeck gives a temperature
		/// difference, e.g. -0.01 V / -0.05 V/K = 0.2 K, which is added to the source temperature
		/// to give the measured heatsink temperature. Invalid voltages skip the state machine but
		/// still reach the sampler and Iterate.
		/// </summary>
		internal void inputPeltierAD(double time, double uPeltier) {
			using (SyncRoot.Lock()) {
				iterateIntegral(time);
				AbsTime absTime = server.calorimeterRPC.toAbsTime(time);
				hackUPeltier = uPeltier;
				double measuredIPeltier = (uPeltier - peltierUOffsetActual) / peltierSeebeckActual;

				double temperature = getTemperature(absTime);
				double measuredTemperatureHeatsink = temperature + measuredIPeltier;
				if (!hasTemperatureSlacker && !Double.IsNaN(temperature)) {
					temperatureSlacker = temperature;
					hasTemperatureSlacker = true;
				}

				if (!Double.IsNaN(uPeltier) && !Double.IsInfinity(uPeltier)) {
					// The wait deadline is set from the first sample after initiateMeasurement;
					// the first sample at or past it starts MEASURING and opens the fit.
					if (state == State.WAITING) {
						if (!hasTimeStartMeasurement) {
							timeStartMeasurement = time + durationWaitBeforeMeasurement;
							hasTimeStartMeasurement = true;
						}
						if (time >= timeStartMeasurement) {
							state = State.MEASURING;
							timeStable = time + durationMeasurement;
							leastSquareFitter.beginFit();
						}
					}
					// endif waiting
					if (state == State.MEASURING) {
						switch (method) {
							// Fits T = a + b·exp(-(t - t0) / intrinsic tau) over the measuring
							// window; when it closes, the asymptote a becomes the heatsink
							// temperature and heating starts.
							case PeltierMethod.ModelBased:
								tmpLine[0] = 1.0;
								tmpLine[1] = Math.Exp(-(time - timeStartMeasurement) / heatsinkIntrinsicTimeConstant);
								leastSquareFitter.addLine(tmpLine, measuredTemperatureHeatsink);
								if (time > timeStable) {

									double[] result = leastSquareFitter.solve();
									double newTemperatureHeatsink = result[0];
									temperatureHeatsink = newTemperatureHeatsink;

									state = State.HEATING;
									timeMeasurement = time + durationHeating;
									zeroOutputCount = 0;
									lowOutputCount = 0;
								}
								break;
							case PeltierMethod.PID:
								temperatureHeatsink = measuredTemperatureHeatsink;
								state = State.HEATING;
								timeMeasurement = time + durationHeating;
								zeroOutputCount = 0;
								lowOutputCount = 0;
								needPIDThink = true;
								break;
							default:
								break;
						}
					}
					// endif measuring
					if (state == State.HEATING && method == PeltierMethod.PID && shouldHeatCycle) {
						temperatureHeatsink = measuredTemperatureHeatsink;
						needPIDThink = true;

					}

					if (!isEnabled) {
						this.temperatureHeatsink = measuredTemperatureHeatsink;
					}
				}
				// valid uPeltier
				multiSampler.Input("dtPeltier", absTime, measuredIPeltier);

				try {
					if (!ReportOnCompleteSample) {
						server.ReportPeltierInput(absTime, measuredIPeltier, temperatureHeatsink);
					}
					// Output is reported at most once per time unit; under continuous heating only
					// after 0.4 × 50 = 20 units without a transmit. Without the enable callback
					// the local enable flag decides whether 0 is reported.
					if (time - timeLastOutputReport > 1.0) {
						if (!ContinuousHeating || time - timeLastOutputTransmit > 0.4 * 50) {
							if (isHeatCycleEnabled) {
								server.ReportPeltierOutput(time, actualRegOutput);
							} else {
								double actual = actualOutput;
								if (isEnableCallbackImplemented) {
									if (!actualOutputEnable) actual = 0;
								} else {
									if (!currentOutputEnable) actual = 0;
								}
								server.ReportPeltierOutput(time, actual);
							}
							timeLastOutputReport = time;
						}
					}
				} catch (GaltaVan.LabAssistant.Devices.Com.Rpc.RPCException) {
					// ignore, since we want to regulate the peltier again ASAP
				}
				Iterate(time);
			}
		}
		/// <summary>
		/// Under continuous heating Iterate is driven only by inputPeltierAD.
		/// </summary>
		internal void poll(double time) {
			if (!ContinuousHeating) {
				Iterate(time);
			}
		}

		internal void InputBathTemperature(AbsTime time, double temperature) {
			using (SyncRoot.Lock()) {
				multiSampler.Input("bathTemperature", time, temperature);
			}
		}

		/// <summary>
		/// Stores the last signals under the lock; the meta regulator reads them in Iterate.
		/// </summary>
		internal void InputNonDifferentialSignal(AbsTime time, double uA, double uB, bool outOfRange) {
			using (SyncRoot.Lock()) {
				lastUA = uA;
				lastUB = uB;
			}
		}

		/// <summary>
		/// Low-passes the bath temperature with the bath tau (negative values clamped to 0) and
		/// adds dtPeltier to it to get the reported heatsink temperature.
		/// </summary>
		void MultiSampler_SampleAssembled(object source, MultiSampleEventArgs e) {
			if (ReportOnCompleteSample) {
				double dtPeltier = e.GetValueOf("dtPeltier");
				double bathTemperature = e.GetValueOf("bathTemperature");
				double tauB = GetConstant(tauBathFunction, 0.0, e.Time);
				if (tauB < 0) tauB = 0;
				this.bathFilter.TimeConstant = tauB;
				double averagedBathTemperature = bathFilter.FilterAbsolute(bathTemperature, e.Time);

				double hsTemp = averagedBathTemperature + dtPeltier;
				server.ReportPeltierInput(e.Time, dtPeltier, hsTemp);
			}
		}

		/// <summary>
		/// Integrates first, so the interval up to this callback uses the previous output, then
		/// records the new one.
		/// </summary>
		internal void peltierOutputCallback(double time, double daPeltier) {
			iterateIntegral(time);
			actualOutput = daPeltier;
			double outputDA = daPeltier;
			if (isEnableCallbackImplemented) {
				if (!actualOutputEnable) outputDA = 0;
			}
			server.ReportPeltierOutput(time, outputDA);
			timeLastOutputReport = time;
		}
		/// <summary>
		/// The first call marks the device as reporting enable changes, which changes how
		/// iterateIntegral and output reporting treat a disabled output from then on.
		/// </summary>
		internal void peltierOutputEnableCallback(double time, bool enable) {
			isEnableCallbackImplemented = true;
			iterateIntegral(time);
			actualOutputEnable = enable;
		}

		internal void PeltierRegOutputCallback(double time, double daPeltier) {
			this.actualRegOutput = daPeltier;
			server.ReportPeltierOutput(time, actualRegOutput);
			timeLastOutputReport = time;
		}

		/// <summary>
		/// DISABLED, then WAITING for the settle time, then MEASURING the heatsink, then HEATING
		/// with the computed output, then back to WAITING.
		/// </summary>
		private enum State {
			DISABLED, WAITING, MEASURING, HEATING
		}

		/// <summary>
		/// Lies outside the ±1 output range, so any real output compares unequal and is sent.
		/// </summary>
		private const int ILLEGAL_OUTPUT = -73;
		/// <summary>
		/// Differs from -1 and from both masks Iterate uses, so the first request always sends.
		/// </summary>
		const int ILLEGAL_MEASUREMENT_MASK = unchecked(0x7FFFFFFF);

		private const double MAX_DT_FORESIGHT = 5.0; // [K]

		private const double DEFAULT_DURATION_WAIT_BEFORE_MEASUREMENT = 2.0; // [s]
		private const double DEFAULT_DURATION_MEASUREMENT = 1.0; // [s]
		private const double DEFAULT_DURATION_HEATING = 3.0; // [s]

		private const double DEFAULT_HEATSINK_INTRINSIC_TIMECONSTANT = 35.0; // [s]
		private const double DEFAULT_REGULATION_TIMECONSTANT = 0.5; // [s]
		private const double DEFAULT_HEATSINK_UNREGULATED_TIMECONSTANT = 6000; // [s]

		public const double DEFAULT_PELTIER_SEEBECK = -0.05; // [V/K]
		private const double DEFAULT_PELTIER_UOFFSET = 0.0; // [V]
		private const double DEFAULT_IPELTIER_TO_DTDT = -28; // K/s / A
		private const double DEFAULT_IPELTIER_PLATEAU = 1.2; // [A]
		private const double DEFAULT_IPELTIER_OUTPUT_OFFSET = 0.0; // [V]
		private const double DEFAULT_IPELTIER_DA_SPAN = 1.2; // [V]
		private const double DEFAULT_INTEGRAL_TIMECONSTANT = 15; // [s]
		private const double DEFAULT_OUTPUT_FILTER_TIMECONSTANT = 10; // [s]
		private const double DEFAULT_PERSEVERANCE = 60.0 * 60.0; // [s]
		private const double DEFAULT_SLACKER_TIME_CONSTANT = 1000.0; // [s]
		private const double DEFAULT_SLACKER_REGULATION_TIME_CONSTANT = 150.0; // [s]
		private const double DEFAULT_SLACKER_CORRECTION_TIME_CONSTANT = 300.0; // [s]
		private const double DEFAULT_SLACKER_CORRECTION = 1.0;

		/// <summary>
		/// Default thresholds for automatic switching: temperature values are in K and output
		/// values in DA quanta, as their comments state.
		/// </summary>
		private const double DEFAULT_THRESHOLD_TEMPERATURE_AUTOMATIC_DEACTIVATION_MODELED = 0.0005; // [K]
		private const double DEFAULT_THRESHOLD_OUTPUT_AUTOMATIC_DEACTIVATION_MODELED = 0.004; // [DA quanta]
		private const double DEFAULT_THRESHOLD_TEMPERATURE_AUTOMATIC_DEACTIVATION_PID = 0.0001; // [K]
		private const double DEFAULT_THRESHOLD_OUTPUT_AUTOMATIC_DEACTIVATION_PID = 0.004; // [DA quanta]
		private const double DEFAULT_THRESHOLD_TEMPERATURE_AUTOMATIC_ACTIVATION = 0.005; // [K]
	}
}
