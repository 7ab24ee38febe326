/*
 * Runs the server side of a calorimeter instrument link. It turns settings and calibration
 * constants held in the device's data set into RPC calls to the instrument, and it turns
 * instrument callbacks into filtered signals appended to the device's histories. The constructor
 * calls init, which builds temperature-corrected constants and registers CalorimeterListener.
 * initialize, run later, subscribes data-set listeners that resend regulation, AD, heater and
 * heatflow data on change, and sets enableReceive; until then most data callbacks return early.
 * Offset and gain changes share linTransformSyncRoot with the callbacks, so samples are dropped
 * while a new heatflow correction is pending. Calibrators are started and stopped here one at a
 * time.
 */
using System;
using System.Collections;
using System.Runtime.Remoting.Lifetime;
using GaltaVan.Util;
using GaltaVan.Com.Socket;
using GaltaVan.Com;
using GaltaVan.LabAssistant;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters;
using GaltaVan.LabAssistant.Devices.Implementations.HP.Multimeters.HP34970a;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Util.Tasks;

using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter.Api;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using TAM4CalorimeterMeasurementType = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.TAM3CalorimeterMeasurementType;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	/// <summary> 
	/// This is the class representing the TAM IV/III instrument  .NET code .
	/// </summary>
	public class CalorimeterSupervisorServer :
        CalorimeterSupervisorServerRPC {
		#region Constants

		/// <summary>
		/// Window size given to feedbackDynamicCorrector's DynamicCorrector in the field
		/// initializer below.
		/// </summary>
		private const int DEFAULT_REGULATION_WINDOW_SIZE = 20;
		private const int DEFAULT_ESTIMATOR_HISTORY_LENGTH = 1000;
		private const int DEFAULT_ESTIMATOR_NONREDUCEDHISTORY = 10;
		private const int DEFAULT_ESTIMATOR_REDUCTIONHALFCOUNT = 5;
		/// <summary>
		/// Polynomial degree passed to every TemperaturePolynomialInterpolator built in init, so
		/// each temperature-corrected constant is fitted as a degree-2 polynomial in temperature
		/// over its calibration points.
		/// </summary>
		private const int TempCorrPolyDegree = 2;
		/// <summary>
		/// Seeds CalorimeterListener.hasDoneHackReset as its negation; while this is true, the
		/// one-time AD reset in TwinRaw can run for instruments flagged by the version check in the
		/// listener's constructor.
		/// </summary>
		private const bool HackResetEnabled = true;

		#endregion
		#region private privata

		protected string idDevice;
		/// <summary>
		/// Owning server device. It supplies the data sets, histories, RPC proxy, lock and success
		/// or failure reporting that most methods here use.
		/// </summary>
		internal CalorimeterServerDevice device;
		protected GaltaVan.Com.Socket.SocketProvider provider;

		protected GaltaVan.LabAssistant.Devices.Com.Rpc.ExtensiveRPCInfo rpcInfo;
		/// <summary>
		/// Only used for initialization.
		/// 
		/// </summary>
		internal TAM4CalorimeterRPC calorimeterRPC;
		/// <summary>
		/// Set once in the constructor from implements("SetBrezenhamEnable"). sendHeaterAssignments
		/// calls SetBrezenhamEnable only when this is true, so instruments without that call are
		/// never sent it.
		/// </summary>
		private bool m_rpcImplementsSetBrezenhamEnable;

		#endregion

		private CalorimeterListener calorimeterListener;
		/// <summary>
		/// Starts as an empty array and is replaced, not changed in place, on each add or remove,
		/// so an enumeration in CalibrationLump keeps walking the array it started with.
		/// </summary>
		CalibrationLumpListener[] calibrationLumpListeners = new CalibrationLumpListener[0];
		/// <summary>
		/// Stays false until initialize runs. The data callbacks that check it return before
		/// touching any history, so nothing is recorded before the data-set subscriptions are in
		/// place.
		/// </summary>
		private bool enableReceive;
		private FuzzyRegulationDataListener fuzzyRegulationDataListener;
		private RegulationDataListener regulationDataListener;
		private ADDataListener adDataListener;
		private HeaterDataListener heaterDataListener;
		private HeaterAdDataListener heaterAdDataListener;
		private HeatflowCorrListener heatflowCorrListener;

		/// <summary>
		/// Bath temperature source used for resend monitoring, steady-state sampling and the
		/// getTemperature accessors.
		/// </summary>
		private TemperatureRetriever temperatureSource;
		/// <summary>
		/// Separate source that feeds every temperature-corrected constant built in init.
		/// EnableTemperatureCorrection toggles only this one, so disabling correction makes those
		/// constants receive NaN as temperature while temperatureSource keeps reading the bath.
		/// </summary>
		private TemperatureRetriever corrConstantTemperatureSource;

		private FuzzyPIDRegulator fuzzyPIDRegulator;
		/// <summary>
		/// Corrects the feedback signal in Regulation. UpdateDynamicModel sets only its first time
		/// constant, from feedbackDynamicCorrection.tau, with the second fixed at zero.
		/// </summary>
		private DynamicCorrector feedbackDynamicCorrector = new DynamicCorrector(
			new RCDifferentiator(2),
			DEFAULT_REGULATION_WINDOW_SIZE);
		/// <summary>
		/// rawFilter and corrFilter smooth the uncorrected and the dynamically corrected raw signal
		/// in TwinRaw. Both are shifted on an offset change and reset on a gain change in the
		/// unregulated modes.
		/// </summary>
		private TwinRCFilter rawFilter = new TwinRCFilter(10.0);
		private TwinRCFilter corrFilter = new TwinRCFilter(10.0);
		/// <summary>
		/// feedbackFilter and dynCorrFeedbackFilter are typed as Filter because UpdateFilters may
		/// replace a WindowFilter with a new instance; a reference kept elsewhere can go stale, so
		/// read them through the fields.
		/// </summary>
		private Filter feedbackFilter = new WindowFilter(10.0);
		private Filter dynCorrFeedbackFilter = new WindowFilter(10.0);
		/// <summary>
		/// This differentiator is shared with rawDynamicCorrector, built in init, so retuning it in
		/// UpdateFilters also changes the raw dynamic correction.
		/// </summary>
		private RCDifferentiator rawDynamicCorrectorDifferentiator = new RCDifferentiator(10.0);
		private DynamicCorrector rawDynamicCorrector;
		private GainSelector gainSelector;
		private HeaterGainSelector heaterGainSelector;
		private AmpouleTemperatureEstimator ampouleTemperatureEstimator;
		private PeltierRegulator peltierRegulator;
		private FlashManager flashManager;
		private MetaPeltierRegulator metaPeltierRegulator;
		private MetaPeltierRegulator3 metaPeltierRegulator3;
		private GainCalibrationSupervisor gainCalibrationSupervisor;
		private AmplifierResetter amplifierResetter;
		private HeaterCalibrator heaterCalibrator;
		private HeaterADCalibrator heaterADCalibrator;
        private GainRatioCalibrator gainRatioCalibrator;
		private RawDynamicsCalibrator rawDynCalibrator;
		private ICalibrator uToPCalibrator;
		private TemperatureDynamicsCalibrator temperatureDynamicsCalibrator;
		private TemperatureRangeCalibrationHandler temperatureRangeCalibrationHandler;
		private PressureDataMonitor pressureDataMonitor;
		private PressureDataMonitor ampoulePressureDataMonitor;

		/// <summary>
		/// Indexed 0 = A, 1 = B, 2 = external, as getHeaterName and HeaterIdToIndex map them. init
		/// fills each entry with temperature-corrected resistance and current reference.
		/// </summary>
		private HeaterParameters[] heaterParameters = new HeaterParameters[3];
		/// <summary>
		/// Monitors that let pollTemperatureChange decide when to resend AD constants and heater
		/// constants; init sets their minimum temperature-resend intervals to 10.0 and 30.0.
		/// </summary>
		private TemperatureAndTimeMonitor adResendMonitor = new TemperatureAndTimeMonitor();
		private TemperatureAndTimeMonitor heaterResendMonitor = new TemperatureAndTimeMonitor();

		/// <summary>
		/// Each inhibit list holds the callers currently blocking a resend. An object added twice
		/// must be removed twice, since ArrayList.Remove removes one occurrence, and the held-back
		/// data is sent when the list empties. measurementTypeOverrides is instead a stack whose
		/// last entry wins, and the list instance is also the lock for the cached measurement type.
		/// </summary>
		private ArrayList heaterResendInhibits = new ArrayList();
		private ArrayList measurementTypeOverrides = new ArrayList();
		private ArrayList regulationResendInhibits = new ArrayList();
		private ArrayList adResendInhibits = new ArrayList();

		private TemperatureDynamicsParameters temperatureDynamicsParameters = new TemperatureDynamicsParameters();

		/// <summary>
		/// Evaluated at the sample time by getADConstants, DoTransmitADData, TwinRaw and
		/// TwinSeparateRaw.
		/// </summary>
		private TemperatureCorrectedConstant uToPConstant;
		private TemperatureConstant offsetConstant;
		bool canSetDiffCode = true;

		/// <summary>
		/// localHeatflowOffset is subtracted from each feedback sample in Regulation.
		/// pendingLocalHeatflowOffset is the value DoTransmitADData wants next; it is copied over
		/// only when the instrument confirms the correction or when no correction is sent, so the
		/// local offset changes together with the instrument's correction.
		/// </summary>
		private double localHeatflowOffset;
		private double pendingLocalHeatflowOffset;
		/// <summary>
		/// Guards isHeatflowCorrectionCallbackPending, isUpdatingOffset and the two offsets above
		/// against the data callbacks. While either flag is set, TwinRaw, TwinSeparateRaw and
		/// Regulation drop their samples.
		/// </summary>
		private TrackedMonitor linTransformSyncRoot = new TrackedMonitor();

		/// <summary>
		/// Cache for CurrentMeasurementType, valid while hasCachedMeasurementType is true. Override
		/// changes, SetMeasurementType and RegulationDataListener clear it.
		/// </summary>
		private TAM4CalorimeterMeasurementType cachedMeasurementType;
		private bool hasCachedMeasurementType;
		private bool isHeatflowCorrectionCallbackPending;
		private bool isUpdatingOffset = false;
        /// <summary>
        /// Instrument time of the last CalibrationLump. isChunkBetter uses it to skip single-sample
        /// appends for 3 s after a chunk.
        /// </summary>
        private bool hasTimeLastChunkReport;
        private double timeLastChunkReport;
		/// <summary>
		/// Serves both as the remoting ClientSponsor that keeps a registered pulse listener's lease
		/// renewed until it is told the pulse ended, and as the lock guarding
		/// heaterPulseCompletedReporter and each reporter's listener.
		/// </summary>
		private ClientSponsor clientSponsor = new ClientSponsor();
		private HeaterPulseCompletedReporter heaterPulseCompletedReporter;
		/// <summary>
		/// Power and heater of the latest StartHeaterPulse. GetCurrentHeaterOutput and
		/// GetActualHeaterOutput predict delivered power from them and return undefined until a
		/// pulse has been requested.
		/// </summary>
		private DoubleEx currentRequestedPulseOutput;
		private HeaterId currentRequestedPulseHeater;
		/// <summary>
		/// Last very-low-gain state sent. An undefined value forces DoTransmitADData to send again,
		/// which is how TrigResendVeryLowGain works.
		/// </summary>
		private BooleanEx lastSentEnableVeryLowGain;
        /// <summary>
        /// End time of a timed heater pulse, set in StartHeaterPulse and cleared by
        /// CalibrationData; GetRemainingDurationCalibration folds it into the remaining time.
        /// </summary>
        private AbsTime estTimeEndHeaterPulse;
        private bool hasEstTimeEndHeaterPulse;

        /// <summary>
        /// Copies the device's RPC proxy and id, builds the RPC info from them, probes once for
        /// SetBrezenhamEnable, then runs init. The device's calorimeterRPC must already be set,
        /// since the probe, the RPC info and init all use it.
        /// </summary>
        internal CalorimeterSupervisorServer(
            CalorimeterServerDevice device,
            GaltaVan.Com.Socket.ReceiverSocket receiver,
            GaltaVan.Com.Socket.SocketProvider provider
            ) : base(receiver) {
          
			this.device = device;
            this.calorimeterRPC = device.calorimeterRPC;
			this.idDevice = device.IdDevice;
			this.provider = provider;
			this.rpcInfo = createExtensiveRPCInfo(device.calorimeterRPC, device.IdDevice);
			this.m_rpcImplementsSetBrezenhamEnable = calorimeterRPC.implements("SetBrezenhamEnable");
			init();
		}

		/// <summary>
		/// Builds every helper and temperature-corrected constant, registers calorimeterListener
		/// with the RPC proxy, and pushes the peltier parameters and filter constants; data-set
		/// subscriptions are left to initialize. Each constant pairs a degree-2 interpolator over a
		/// calibration vector, read at the column named by its path, with the public value of the
		/// same name and corrConstantTemperatureSource as the temperature input.
		/// </summary>
		private void init() {
			// Minimum intervals, in the monitors' own units, between temperature-triggered resends
			// of AD data and of heater constants.
			this.adResendMonitor.MinIntervalTemperatureResend = 10.0;
			this.heaterResendMonitor.MinIntervalTemperatureResend = 30.0;

			this.fuzzyRegulationDataListener = new FuzzyRegulationDataListener(this);
			this.regulationDataListener = new RegulationDataListener(this);
			this.adDataListener = new ADDataListener(this);
			this.heaterDataListener = new HeaterDataListener(this);
			this.heaterAdDataListener = new HeaterAdDataListener(this);
			this.heatflowCorrListener = new HeatflowCorrListener(this);
			this.temperatureSource = new TemperatureRetriever(this);
			this.corrConstantTemperatureSource = new TemperatureRetriever(this);

			this.calorimeterListener = new CalorimeterListener(this);
			this.fuzzyPIDRegulator = new FuzzyPIDRegulator(this);
			this.rawDynamicCorrector = new DynamicCorrector(this.rawDynamicCorrectorDifferentiator, 0.0, 0.0);
			this.gainSelector = new GainSelector(device);
			this.heaterGainSelector = new HeaterGainSelector(this);

			this.pressureDataMonitor = new PressureDataMonitor(this,
				"persistentData.publicData.pressureSensor");
			this.ampoulePressureDataMonitor = new PressureDataMonitor(this,
				"persistentData.publicData.ampoulePressureSensor");

			// If any data-set lookup in this try throws, the exception goes to
			// Unexpected.exception, the constants not yet built stay unassigned, and the helpers
			// after the try are still created.
			DataSet calData = this.device.CalData;
			try {
				DataSet publicData = calData.getDataSet("persistentData.publicData");
				VectorValue tempCalVec = calData
					.getVector("persistentData.privateData.temperatureCalibrationVector");
				DataSet tempCalSet = calData
					.getDataSet("persistentData.privateData.temperatureCalibration");

				// uToP is wrapped in TemperatureScaledConstant, unlike the other constants here,
				// which all use TemperatureConstant.
				TemperatureFunction uToPFun = new TemperaturePolynomialInterpolator(
					 tempCalVec, "adCoefficients.uToP", TempCorrPolyDegree);
				this.uToPConstant = new TemperatureScaledConstant(uToPFun,
					publicData.getDataSet("adCoefficients"), "uToP",
					this.corrConstantTemperatureSource);

				// The AD offset comes from its own adOffset vector in temperatureCalibration, not
				// from temperatureCalibrationVector; SampleAndAddSteadyState adds points to that
				// same vector.
				VectorValue adOffsetVec = tempCalSet
					.getVector("adOffset");
				TemperatureFunction offsetFun = new TemperaturePolynomialInterpolator(
					adOffsetVec, "value", TempCorrPolyDegree);
				this.offsetConstant = new TemperatureConstant(offsetFun,
					publicData.getDataSet("adCoefficients"), "offset",
					this.corrConstantTemperatureSource);

				// Builds the three heaters A, B and external, each reading
				// heaterData.<name>.resistance and .currentReference as both a calibration-vector
				// column and a public value.
				for (int i = 0; i < 3; i++) {
					HeaterParameters pars = new HeaterParameters();
					string heaterName = getHeaterName(i);
					string path = "heaterData." + heaterName;
					TemperatureFunction resFun = new TemperaturePolynomialInterpolator(
						tempCalVec, path + ".resistance", TempCorrPolyDegree);
					pars.resistance = new TemperatureConstant(resFun,
						publicData.getDataSet(path), "resistance",
						this.corrConstantTemperatureSource);
					TemperatureFunction refFun = new TemperaturePolynomialInterpolator(
						tempCalVec, path + ".currentReference", TempCorrPolyDegree);
					pars.currentReference = new TemperatureConstant(refFun,
						publicData.getDataSet(path), "currentReference",
						this.corrConstantTemperatureSource);

					this.heaterParameters[i] = pars;
				}
				// Seven temperature dynamics parameters follow, each built from the column of the
				// same name in the calibration vector and the public temperatureDynamics value of
				// the same name.
				this.temperatureDynamicsParameters.uAToDTDt = new TemperatureConstant(
					 new TemperaturePolynomialInterpolator(tempCalVec, "temperatureDynamics.uAToDTDt",
					 TempCorrPolyDegree),
					 publicData.getDataSet("temperatureDynamics"), "uAToDTDt",
					 this.corrConstantTemperatureSource);
				this.temperatureDynamicsParameters.uBToDTDt = new TemperatureConstant(
					 new TemperaturePolynomialInterpolator(tempCalVec, "temperatureDynamics.uBToDTDt",
					 TempCorrPolyDegree),
					 publicData.getDataSet("temperatureDynamics"), "uBToDTDt",
					 this.corrConstantTemperatureSource);
				this.temperatureDynamicsParameters.uAToDT = new TemperatureConstant(
					 new TemperaturePolynomialInterpolator(tempCalVec, "temperatureDynamics.uAToDT",
					 TempCorrPolyDegree),
					 publicData.getDataSet("temperatureDynamics"), "uAToDT",
					 this.corrConstantTemperatureSource);
				this.temperatureDynamicsParameters.uBToDT = new TemperatureConstant(
					 new TemperaturePolynomialInterpolator(tempCalVec, "temperatureDynamics.uBToDT",
					 TempCorrPolyDegree),
					 publicData.getDataSet("temperatureDynamics"), "uBToDT",
					 this.corrConstantTemperatureSource);
				this.temperatureDynamicsParameters.DTBathToDTDt = new TemperatureConstant(
					 new TemperaturePolynomialInterpolator(tempCalVec, "temperatureDynamics.DTBathToDTDt",
					 TempCorrPolyDegree),
					 publicData.getDataSet("temperatureDynamics"), "DTBathToDTDt",
					 this.corrConstantTemperatureSource);
				this.temperatureDynamicsParameters.tauBath = new TemperatureConstant(
					 new TemperaturePolynomialInterpolator(tempCalVec, "temperatureDynamics.tauBath",
					 TempCorrPolyDegree),
					 publicData.getDataSet("temperatureDynamics"), "tauBath",
					 this.corrConstantTemperatureSource);
				this.temperatureDynamicsParameters.uHeatsinkToDT = new TemperatureConstant(
					 new TemperaturePolynomialInterpolator(tempCalVec, "temperatureDynamics.uHeatsinkToDT",
					 TempCorrPolyDegree),
					 publicData.getDataSet("temperatureDynamics"), "uHeatsinkToDT",
					 this.corrConstantTemperatureSource);
				// Like adOffset, uHeatsinkOffset has its own vector, filled by
				// SampleAndAddSteadyState; unlike the others it gets 0.0 instead of a public data
				// set as its uncorrected value.
				VectorValue uHeatsinkOffsetVec = tempCalSet
					.getVector("uHeatsinkOffset");
				this.temperatureDynamicsParameters.uHeatsinkOffset = new TemperatureConstant(
					 new TemperaturePolynomialInterpolator(uHeatsinkOffsetVec, "value",
					 TempCorrPolyDegree),
					 0.0,
					 this.corrConstantTemperatureSource);

			} catch (DataSetException e) {
				Unexpected.exception(e);
			}

			this.ampouleTemperatureEstimator = new AmpouleTemperatureEstimator(this);
			this.peltierRegulator = new PeltierRegulator(this);
			this.flashManager = new FlashManager(this);
			this.metaPeltierRegulator = new MetaPeltierRegulator(this);
			this.metaPeltierRegulator3 = new MetaPeltierRegulator3(this);
			this.gainCalibrationSupervisor = new GainCalibrationSupervisor(this);

			// Registering here means callbacks can arrive before initialize; the callbacks that
			// check enableReceive ignore them until then.
			this.calorimeterRPC.addListener(this.calorimeterListener);
			// Pushes the stored peltier settings once; later changes reach the regulator through
			// PeltierRegulatorParameters_ValueChanged, subscribed in initialize.
			this.peltierRegulator.updateRegulationParameters(calData.getDataSet("persistentData.publicData.peltierRegulationData"));

			// Applies the stored filter time constants to the filters created by the field
			// initializers, replacing the default 10.0 windows when the stored width differs.
			UpdateFilters();
		}

		/// <summary>
		/// Initializes calorimeter data
		/// </summary>
		/// <param name="calorimeterData"></param>
		static internal void InitDataSet(DataSet calorimeterData) {
			// Creates the peltier configuration and state data sets and lets PeltierRegulator fill
			// them. init later reads persistentData.publicData.peltierRegulationData, so this has
			// to have run on the data set first.
			DataSet confParams = calorimeterData
				.addDataSet("persistentData.publicData.peltierRegulationData");
			DataSet stateParams = calorimeterData
				.addDataSet("volatileData.publicData.peltierRegulationState");
			PeltierRegulator.initializeParameterData(confParams, stateParams);
		}

		internal TrackedMonitor SyncRoot {
			get { return this.device.SyncRoot; }
		}

		/// <summary>
		/// Opens the RPC server on the socket provider with this object and the RPC info built in
		/// the constructor.
		/// </summary>
		public void startOpener() {
			RPCServerOpener opener = new RPCServerOpener(this.provider, this, this.rpcInfo);
			opener.Start();
		}

		/// <summary>
		/// Stops the fuzzy PID regulator and both gain selectors before closing the RPC server.
		/// </summary>
		protected void stop() {
			this.fuzzyPIDRegulator.stop();
			this.gainSelector.stop();
			this.heaterGainSelector.Stop();
			this.close();
		}

		/// <summary>
		/// Is called when rpcOpenerStart has been called on this device.
		/// </summary>
		internal void initialize() {
			// Subscribes listeners to the public data: regulation settings resend regulation data,
			// adCoefficients resends AD data, heaterData resends heater constants, heaterAdData
			// resends heater AD constants, regulationData updates fuzzy parameters and
			// linTransformData resends the heatflow correction. measurementType has two
			// subscribers, so a type change resends both regulation data and heatflow correction.
			try {
				DataSet calorimeterData = this.device.calorimeterData;
				DataSet publicData = calorimeterData
					.getDataSet("persistentData.publicData");
				publicData.getValue("measurementType")
					.subscribe(this.regulationDataListener);
				publicData.getValue("differentialMeasurement")
					.subscribe(this.regulationDataListener);
				publicData.getValue("shortCircuitOverride")
					.subscribe(this.regulationDataListener);
				publicData.getValue("slowRegulationPID")
					.subscribe(this.regulationDataListener);
				publicData.getValue("regulationMethodData")
					.subscribe(this.regulationDataListener);
				publicData.getValue("regulationFilterData")
					.subscribe(this.regulationDataListener);
				publicData.getValue("adCoefficients")
					.subscribe(this.adDataListener);
				publicData.getValue("heaterData")
					.subscribe(this.heaterDataListener);
				publicData.getValue("heaterAdData")
					.subscribe(this.heaterAdDataListener);
				publicData.getValue("regulationData")
					.subscribe(this.fuzzyRegulationDataListener);
				publicData.getValue("linTransformData")
					.subscribe(this.heatflowCorrListener);
				publicData.getValue("measurementType")
					.subscribe(this.heatflowCorrListener);

                publicData.getValue("peltierRegulationData").ValueChanged += new ValueChangedEventHandler(PeltierRegulatorParameters_ValueChanged);
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}

            // Set before the gain selectors start, so callbacks arriving from here on are
            // processed.
            this.enableReceive = true;
			this.gainSelector.start();
			this.heaterGainSelector.Start();
			try {
				bool gainSelectorEnabled = this.device.calorimeterData.getRawBoolean("persistentData.publicData.gainSelectorEnabled");
				// Enabled maps to gain selector mode 0 and disabled to mode 2, the same mapping
				// the GainSelectorEnabled setter uses.
				this.gainSelector.setMode(gainSelectorEnabled ? 0 : 2);
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}
			this.UpdateHeaterGainData();
			this.flashManager.Start();
			this.gainCalibrationSupervisor.Start();
			// Starts the short-circuit procedure last; while it runs, TwinRaw and TwinSeparateRaw
			// return without filtering or reporting.
			this.gainSelector.InitiateShortcircuitProcedure();
		}

		internal PeltierRegulator PeltierRegulator {
			get { return this.peltierRegulator; }
		}

        
        internal MetaPeltierRegulator3 MetaPeltierRegulator3 {
            get { return this.metaPeltierRegulator3; }
        }

        /// <summary>
		/// Resets the temperature estimator
		/// 
		/// </summary>
		internal void ResetTemperatureState() {
			// Resets the peltier regulator and the ampoule temperature estimator, the latter with
			// fullyStable false.
			peltierRegulator.Reset();
			ampouleTemperatureEstimator.reset(false);
		}

		/// <summary>
		/// Fills fixed identification fields and derives the server id as the numeric device id
		/// plus 131072, so id "3" gives 131075; Int32.Parse throws for a non-numeric id. timeStart
		/// is taken from the instrument's own RPC info when a proxy is given, otherwise it is the
		/// current time.
		/// </summary>
		private static ExtensiveRPCInfo createExtensiveRPCInfo(
			TAM4CalorimeterRPC calorimeter, string idDevice) {
            ExtensiveRPCInfo rpcInfo = new ExtensiveRPCInfo();
			rpcInfo.idProduct = 9240;
			rpcInfo.version = 65536;
			rpcInfo.rpcProtocolVersion = 65537;
			rpcInfo.location = 2;
			rpcInfo.slot = 0;
			int _id = Int32.Parse(idDevice);
			rpcInfo.idRPCServer = _id + 131072;
			rpcInfo.timeStart = AbsTime.Now;
			if (calorimeter != null) {
				rpcInfo.timeStart = calorimeter.getExtensiveRPCInfo().timeStart;
			}
			return rpcInfo;
		}

        internal FlashManager FlashManager {
            get { return flashManager; }
        }

		/// <summary>
		/// Enables CalibrationLump reports on the instrument only while at least one listener is
		/// registered; an RPCException is ignored.
		/// </summary>
		internal void sendReportCalibrationLump() {
			try {
				bool enabled = this.calibrationLumpListeners.Length > 0;
				this.device.calorimeterRPC.SetReportEnable("CalibrationLump", enabled);
			} catch (RPCException) {
			}
		}

		/// <summary>
		/// Add and remove both resend the report enable, so the first listener switches the reports
		/// on and removing the last switches them off.
		/// </summary>
		internal void addCalibrationLumpListener(CalibrationLumpListener listener) {
			calibrationLumpListeners = ArrayUtilities.Add(
				calibrationLumpListeners, listener);
			sendReportCalibrationLump();
		}

		internal void removeCalibrationLumpListener(CalibrationLumpListener listener) {
			calibrationLumpListeners = ArrayUtilities.Remove(
				calibrationLumpListeners, listener);
			sendReportCalibrationLump();
		}

		/// <summary>
		/// Overrides are keyed by the caller's object, which must be passed again to remove them.
		/// </summary>
		internal void addGainOverride(Object _object, bool hiGain) {
			this.gainSelector.addOverride(_object, hiGain);
		}

		internal void removeGainOverride(Object _object) {
			this.gainSelector.removeOverride(_object);
		}

		internal void AddHeaterGainOverride(Object _object, bool largeRange) {
			this.heaterGainSelector.AddOverride(_object, largeRange);
		}

		internal void RemoveHeaterGainOverride(Object _object) {
			this.heaterGainSelector.RemoveOverride(_object);
		}

		/// <summary>
		/// Blocks sendRegulationData and sendHeaterAssignments until the same object is removed.
		/// </summary>
		internal void AddRegulationResendInhibit(Object _object) {
			this.regulationResendInhibits.Add(_object);
		}

		/// <summary>
		/// Removing the last inhibit sends regulation data and heater assignments at once, so
		/// changes made while inhibited reach the instrument.
		/// </summary>
		internal void RemoveRegulationResendInhibit(Object _object) {
			this.regulationResendInhibits.Remove(_object);
			if (this.regulationResendInhibits.Count == 0) {
				sendRegulationData();
				sendHeaterAssignments();
			}
		}

		/// <summary>
		/// Blocks sendADData until the same object is removed; removing the last one sends AD data
		/// at once.
		/// </summary>
		internal void AddADResendInhibit(Object _object) {
			this.adResendInhibits.Add(_object);
		}

		internal void RemoveADResendInhibit(Object _object) {
			this.adResendInhibits.Remove(_object);
			if (this.adResendInhibits.Count == 0) {
				sendADData();
			}
		}

		/// <summary>
		/// Maps a heater index to its data-set name; indexes outside 0 to 2 give an empty string.
		/// </summary>
		internal string getHeaterName(int index) {
			switch (index) {
				case 0:
					return "A";
				case 1:
					return "B";
				case 2:
					return "external";
				default:
					return "";
			}
		}

		/// <summary>
		/// Copies the alert, meek and plain PID sets, thresholds, I-inhibit and maximum time
		/// constant from regulationData into the fuzzy PID regulator, and sets its sign flip from
		/// the regulation heater. A DataSetException stops part way, leaving the settings read
		/// before it applied.
		/// </summary>
		internal void setFuzzyParameters() {
			try {
				DataSet regulationData = this.device.calorimeterData.getDataSet("persistentData.publicData.regulationData");

				DataSet alertPID = regulationData.getDataSet("alertPID");
				this.fuzzyPIDRegulator.setPIDFast(
					alertPID.getRawFloat("p"),
					alertPID.getRawFloat("i"),
					alertPID.getRawFloat("d"),
					alertPID.getRawFloat("filter"));

				DataSet meekPID = regulationData.getDataSet("meekPID");
				this.fuzzyPIDRegulator.setPIDSlow(
					meekPID.getRawFloat("p"),
					meekPID.getRawFloat("i"),
					meekPID.getRawFloat("d"),
					meekPID.getRawFloat("filter"));

				DataSet thresholds = regulationData.getDataSet("thresholds");
				this.fuzzyPIDRegulator.setThresholds(
					thresholds.getRawFloat("mean"),
					thresholds.getRawFloat("stdDev"),
					thresholds.getRawFloat("peak"));
				this.fuzzyPIDRegulator.setIInhibit(
					regulationData.getRawFloat("braceIInhibitTau"),
					regulationData.getRawFloat("braceIInhibitAmplitude"));
				this.fuzzyPIDRegulator.setMaxTimeConstant(
					regulationData.getRawFloat("maxTimeConstant"));

				DataSet heaterData = this.device.calorimeterData.getDataSet("persistentData.publicData.heaterData");
				// A side B regulation heater, internal or external, flips the sign;
				// TwinHeaterOutput likewise feeds A minus B to the regulator.
				HeaterId heater = (HeaterId)heaterData.getRawInteger("regulationHeater");
				bool doFlip = heater == HeaterId.INTERNAL_B
						   || heater == HeaterId.EXTERNAL_B;
				this.fuzzyPIDRegulator.setRegulationFlip(doFlip);
				
				DataSet plainPID = regulationData.getDataSet("plainPID");
				this.fuzzyPIDRegulator.SetPIDPlain(
					plainPID.getRawFloat("p"),
					plainPID.getRawFloat("i"),
					plainPID.getRawFloat("d"),
					plainPID.getRawFloat("filter"));
				
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Internal and external heaters on side A share index 0 and on side B index 1, so they
		/// share one HeaterParameters entry; EXTERNAL is 2 and any other id throws
		/// ArgumentException.
		/// </summary>
		internal int HeaterIdToIndex(HeaterId idHeater) {
			switch (idHeater) {
				case HeaterId.INTERNAL_A:
				case HeaterId.EXTERNAL_A:
					return 0;
				case HeaterId.INTERNAL_B:
				case HeaterId.EXTERNAL_B:
					return 1;
				case HeaterId.EXTERNAL:
					return 2;
				default:
					throw new ArgumentException("Unknown HeaterId");
			}
		}

		internal HeaterParameters GetHeaterParameters(int indexHeater) {
			return this.heaterParameters[indexHeater];
		}

		internal HeaterParameters GetHeaterParameters(HeaterId idHeater) {
			int indexHeater = HeaterIdToIndex(idHeater);
			return GetHeaterParameters(indexHeater);
		}

		/// <summary>
		/// Sends the slow PID only in REGULATED mode, negating each term for a side B regulation
		/// heater, so p = 2 is sent as -2; other modes send nothing. Data-set errors go to
		/// Unexpected.exception and RPC errors are ignored.
		/// </summary>
		internal void sendSlowPID() {
			try {
				DataSet calorimeterData = this.device.calorimeterData;
				TAM4CalorimeterMeasurementType measurementType = this.CurrentMeasurementType;
				if (measurementType == TAM4CalorimeterMeasurementType.REGULATED) {
					DataSet heaterData = 
                        this.device.calorimeterData.getDataSet(
                        "persistentData.publicData.heaterData") ;
					HeaterId regHeater = (HeaterId)heaterData.getRawInteger(
						"regulationHeater");
					bool doFlip = regHeater == HeaterId.INTERNAL_B
						       || regHeater == HeaterId.EXTERNAL_B;
					DataSet PIDState = calorimeterData.getDataSet(
						"persistentData.publicData.slowRegulationPID");
					double p = flip(PIDState.getRawFloat("p"), doFlip);
					double i = flip(PIDState.getRawFloat("i"), doFlip);
					double d = flip(PIDState.getRawFloat("d"), doFlip);
					calorimeterRPC.SetRegulationPID(0, p, i, d);
				}
			} catch (DataSetException e) {
				GaltaVan.Util.Unexpected.exception(
					e);
			} catch (RPCException) {
			}
		}

		/// <summary>
		/// Returns the calibration heater when it is on the same side as idHeater, otherwise
		/// idHeater unchanged. INTERNAL_A with calibration EXTERNAL_A gives EXTERNAL_A; INTERNAL_A
		/// with calibration INTERNAL_B gives INTERNAL_A. EXTERNAL on either side matches nothing.
		/// </summary>
		private HeaterId AvoidHeaterCollision(HeaterId idHeater, HeaterId idCalibrationHeater) {
			if (idCalibrationHeater == HeaterId.INTERNAL_A
				|| idCalibrationHeater == HeaterId.EXTERNAL_A) {
				if (idHeater == HeaterId.INTERNAL_A || idHeater == HeaterId.EXTERNAL_A)
					return idCalibrationHeater;
			}
			if (idCalibrationHeater == HeaterId.INTERNAL_B
				|| idCalibrationHeater == HeaterId.EXTERNAL_B) {
				if (idHeater == HeaterId.INTERNAL_B || idHeater == HeaterId.EXTERNAL_B)
					return idCalibrationHeater;
			}

			return idHeater;
		}

		/// <summary>
		/// Last values passed on by CacheSetRegulationHeater; they start as -1 ids and -1.0 power,
		/// values no normal request carries, so the first call goes through.
		/// </summary>
		HeaterId lastSentCounterHeater = (HeaterId)(-1) /* Undefined */;
		HeaterId lastSentRegulationHeater = (HeaterId)(-1) /* Undefined */;
		HeaterId lastSentCalibrationHeater = (HeaterId)(-1) /* Undefined */;
		double lastSentCounterPower = -1.0;
		/// <summary>
		/// Skips everything when all four values equal the last ones sent. The heater gain selector
		/// learns of a higher counter power before the instrument and of an equal or lower one
		/// after it, with feedback disabled when the new power is 0. Going from 0.5 to 0.2 sends
		/// the RPC, then SetFeedback(0.2); a first call with 0.0 is above -1.0, so it calls
		/// SetFeedback(0.0) before the RPC.
		/// </summary>
		internal void CacheSetRegulationHeater(HeaterId counterHeater, HeaterId regulationHeater, HeaterId calibrationHeater, double counterPower) {
			if (counterHeater == lastSentCounterHeater
				&& regulationHeater == lastSentRegulationHeater
				&& calibrationHeater == lastSentCalibrationHeater
				&& counterPower == lastSentCounterPower
			) {
				return;
			}
			if (counterPower > lastSentCounterPower) {
				heaterGainSelector.SetFeedback(counterPower);
			}
			// The first argument sent is the counter heater, swapped for the calibration heater if
			// they share a side; the second is the regulation heater adjusted the same way; the
			// unmodified calibration heater goes third.
			HeaterId regulationHeater2 = AvoidHeaterCollision(counterHeater, calibrationHeater);
			HeaterId calibrationHeater2 = AvoidHeaterCollision(regulationHeater, calibrationHeater);
			device.calorimeterRPC.SetRegulationHeater(
				(int)regulationHeater2, (int)calibrationHeater2,
				(int)calibrationHeater, counterPower);
			if (counterPower <= lastSentCounterPower) {
				if (counterPower == 0.0) {
					heaterGainSelector.DisableFeedback();
				} else {
					heaterGainSelector.SetFeedback(counterPower);
				}
			}
			lastSentCounterHeater = counterHeater;
			lastSentRegulationHeater = regulationHeater;
			lastSentCalibrationHeater = calibrationHeater;
			lastSentCounterPower = counterPower;
		}

		/// <summary>
		/// Last counter power passed on, or -1.0 before the first call.
		/// </summary>
		internal double CurrentCounterPower {
			get { return lastSentCounterPower; }
		}

		/// <summary>
		/// Does nothing while regulation resend is inhibited; otherwise it also resends the slow
		/// PID and fuzzy parameters. Unregulated modes then send zero counter power and turn off
		/// both Brezenham channels. Feedback modes send the stored counterPower and enable only
		/// channel 0 for a side A or channel 1 for a side B regulation heater; an EXTERNAL
		/// regulation heater, index 2, enables neither.
		/// </summary>
		private void sendHeaterAssignments() {
			if (this.regulationResendInhibits.Count > 0) {
				return;
			}
			sendSlowPID(); // This is also part of regulation data
			setFuzzyParameters(); // This is also part of regulation data
			try {
				DataSet calorimeterData = this.device.calorimeterData;
				TAM4CalorimeterMeasurementType measurementType = this.CurrentMeasurementType;
				DataSet heaterData = calorimeterData.getDataSet("persistentData.publicData.heaterData");
				HeaterId counterHeater = (HeaterId)heaterData.getRawInteger("counterHeater");
				HeaterId regulationHeater = (HeaterId)heaterData.getRawInteger("regulationHeater");
				HeaterId calibrationHeater = (HeaterId)heaterData.getRawInteger("calibrationHeater");

				switch (measurementType) {
					case TAM4CalorimeterMeasurementType.UNREGULATED:
					case TAM4CalorimeterMeasurementType.UNREGULATED_CORRECTED:
						CacheSetRegulationHeater(counterHeater,
							regulationHeater, calibrationHeater, 0.0);
						if (this.m_rpcImplementsSetBrezenhamEnable) {
							this.calorimeterRPC.SetBrezenhamEnable(0, false);
							this.calorimeterRPC.SetBrezenhamEnable(1, false);
						}
						break;
					case TAM4CalorimeterMeasurementType.REGULATED:
					case TAM4CalorimeterMeasurementType.FIXDA:
					case TAM4CalorimeterMeasurementType.CONTROLLED:
					case TAM4CalorimeterMeasurementType.PLAIN:
						double power = heaterData.getRawFloat("counterPower");
						CacheSetRegulationHeater(counterHeater,
							regulationHeater, calibrationHeater,
							power);
						if (this.m_rpcImplementsSetBrezenhamEnable) {
							bool enableA = HeaterIdToIndex(regulationHeater) == 0;
							bool enableB = HeaterIdToIndex(regulationHeater) == 1;
							this.calorimeterRPC.SetBrezenhamEnable(0, enableA);
							this.calorimeterRPC.SetBrezenhamEnable(1, enableB);
						}
						break;
				}
			} catch (DataSetException e) {
				Unexpected.exception(e);
			} catch (RPCException) {
			}
		}

		private double flip(double value, bool doFlip) {
			if (doFlip)
				return -value;
			else
				return value;
		}

		/// <summary>
		/// Returns the cached type when valid. Otherwise it reads the stored type, replaces it with
		/// the most recently added override if any, and caches the result: stored REGULATED with
		/// overrides [UNREGULATED] gives UNREGULATED.
		/// </summary>
		internal TAM4CalorimeterMeasurementType CurrentMeasurementType {
			get {
				lock (measurementTypeOverrides) {
					if (this.hasCachedMeasurementType) {
						return this.cachedMeasurementType;
					}
				}
				DataSet calorimeterData = this.device.calorimeterData;
				TAM4CalorimeterMeasurementType measurementType =
					(TAM4CalorimeterMeasurementType)calorimeterData
						.getRawInteger("persistentData.publicData.measurementType");
				lock (measurementTypeOverrides) {
					int count = measurementTypeOverrides.Count;
					if (count > 0) {
						MeasurementTypeOverride over = (MeasurementTypeOverride)
							measurementTypeOverrides[count - 1];
						measurementType = over.measurementType;
					}
					this.cachedMeasurementType = measurementType;
					this.hasCachedMeasurementType = true;
				}

				return measurementType;
			}
		}

		/// <summary>
		/// Skipped while inhibited. It sends heater assignments, then sets up regulation for the
		/// current type: unregulated modes stop the fuzzy regulator and zero the instrument PID and
		/// offset; PLAIN, FIXDA and CONTROLLED run the fuzzy regulator in the matching mode;
		/// REGULATED stops it and uses the slow instrument PID. FIXDA, REGULATED and CONTROLLED
		/// force differential measurement on, while the other types keep the stored flag.
		/// </summary>
		internal void sendRegulationData() {
			if (this.regulationResendInhibits.Count > 0) {
				return;
			}
			try {
				sendHeaterAssignments();

				DataSet calorimeterData = this.device.calorimeterData;
				TAM4CalorimeterMeasurementType measurementType = this.CurrentMeasurementType;
				bool differential = calorimeterData.getRawBoolean("persistentData.publicData.differentialMeasurement");
				switch (measurementType) {
					case TAM4CalorimeterMeasurementType.UNREGULATED:
					case TAM4CalorimeterMeasurementType.UNREGULATED_CORRECTED:
						this.fuzzyPIDRegulator.stop();
						this.calorimeterRPC.SetRegulationPID(0, 0.0, 0.0, 0.0);
						this.calorimeterRPC.SetRegulationOffset(0.0);
						break;
					case TAM4CalorimeterMeasurementType.PLAIN:
						this.fuzzyPIDRegulator.Mode = FeedbackMode.Plain;
						this.fuzzyPIDRegulator.start();
						break;
					case TAM4CalorimeterMeasurementType.FIXDA:
						this.fuzzyPIDRegulator.Mode = FeedbackMode.Regulated;
						this.fuzzyPIDRegulator.start();
						differential = true;
						break;
					case TAM4CalorimeterMeasurementType.REGULATED:
						this.fuzzyPIDRegulator.stop();
						sendSlowPID();
						differential = true;
						break;
					case TAM4CalorimeterMeasurementType.CONTROLLED:
						this.fuzzyPIDRegulator.Mode = FeedbackMode.Controlled;
						this.fuzzyPIDRegulator.start();
						differential = true;
						break;
				}
				// The ampoule estimator receives the differential setting as chosen by the
				// measurement type.
				this.ampouleTemperatureEstimator.UsingDifferentialMeasurement = differential;
				ShortCircuitOverride shortCircuitOverride = (ShortCircuitOverride)calorimeterData.getRawInteger("persistentData.publicData.shortCircuitOverride");
				// The mux codes are used as given: one default and one each for the INTERNAL and
				// EXTERNAL short-circuit overrides. Any other override value keeps the default.
				int muxCode = 25483; /* default value */
				switch (shortCircuitOverride) {
					default:
						break;
					case ShortCircuitOverride.INTERNAL:
						muxCode = 25485;
						break;
					case ShortCircuitOverride.EXTERNAL:
						muxCode = 37771;
						break;
				}

				// The diff code is not set; the bit mux is used instead.
				this.canSetDiffCode = false;
				if (this.canSetDiffCode) {
					try {
						this.calorimeterRPC.SetDifferentialMuxCode(muxCode & 0xf0ff);
					} catch (RPCException) {
						this.canSetDiffCode = false;
					}
				}
				// With the diff code unavailable, any non-zero short-circuit override forces
				// differential measurement on and is applied by SetBitMux after
				// SetDifferentialMeasurement; with no override no bit mux is sent.
				if (!this.canSetDiffCode && shortCircuitOverride != 0) {
					differential = true;
				}
				this.calorimeterRPC.SetDifferentialMeasurement(differential);
				if (!this.canSetDiffCode && shortCircuitOverride != 0) {
					this.calorimeterRPC.SetBitMux(muxCode);
				}

				this.calorimeterRPC.SetRegulationMethod(0, 0.0, 0.0, 0.0);

				DataSet filterParams = calorimeterData.getDataSet(
					"persistentData.publicData.regulationFilterData");
				// qualityTau goes both to the instrument's quality filter and to the fuzzy
				// regulator, so their quality time constants stay equal.
				double qualityTau = filterParams.getRawFloat("qualityTau");
				this.calorimeterRPC.SetRegulationQualityFilter(qualityTau,
					filterParams.getRawFloat("qualityPeakTau"));
				this.fuzzyPIDRegulator.QualityTimeConstant = qualityTau;
			} catch (DataSetException e) {
				Unexpected.exception(e);
			} catch (RPCException) {
			}
		}

		internal TemperatureCorrectedConstant UToPFunction {
			get { return this.uToPConstant; }
		}

        internal struct AdConstants {
			internal double uToP, adOffset;
		}

		/// <summary>
		/// Evaluates the AD offset and uToP constants at the given time and returns them as one
		/// pair.
		/// </summary>
		internal AdConstants getADConstants(AbsTime time) {
			double offset = offsetConstant.getCorrectedConstant(time);
			double uToP = uToPConstant.getCorrectedConstant(time);
			var adConstants = new
				AdConstants() { adOffset = offset, uToP = uToP };
			return adConstants;
		}

		/// <summary>
		/// Evaluates offset and uToP now, sends uToP with a fixed 0.5, and folds the AD offset into
		/// the heatflow correction as a common offset. In unregulated modes the stored unregulated
		/// offset goes into the instrument correction and the local offset becomes zero. In
		/// feedback modes the instrument part is zero and the feedback offset is kept locally for
		/// Regulation to subtract. RPC and data-set errors are both swallowed.
		/// </summary>
		private void DoTransmitADData() {
			try {
				DataSet calorimeterData = this.device.calorimeterData;
				DataSet publicData = calorimeterData
					.getDataSet("persistentData.publicData");

				AbsTime now = AbsTime.Now;
				double adOffset = offsetConstant.getCorrectedConstant(now);
				double uToP = uToPConstant.getCorrectedConstant(now);
				TAM4CalorimeterMeasurementType measurementType = this.CurrentMeasurementType;

				DataSet linTransformData = publicData
					.getDataSet("linTransformData");
				double gain =  linTransformData.getRawFloat("gain");
				
				// Example: adOffset 0.6, gain 1 and uToP 100 give 0.1 × 5 × 1 × 100 / 10000 =
				// 0.005. A NaN constant makes the result NaN, which is then treated as zero.
				double uCommonOffset = (adOffset-0.5)*5.0*gain*uToP/10000.0;
				// The multiplier of 5/10000 is due to the 5V ref on
				// port 0, the resolution, and the 100x amplifier
				if (Double.IsNaN(uCommonOffset)) {
					uCommonOffset = 0.0;
				}
                
				double hfOffset = 0.0;
				switch (measurementType) {
					case TAM4CalorimeterMeasurementType.UNREGULATED:
					case TAM4CalorimeterMeasurementType.UNREGULATED_CORRECTED:
						hfOffset = linTransformData.getRawFloat("unregulated.offset");
						this.pendingLocalHeatflowOffset = 0.0;
						break;
					case TAM4CalorimeterMeasurementType.REGULATED:
					case TAM4CalorimeterMeasurementType.FIXDA:
					case TAM4CalorimeterMeasurementType.PLAIN:
					case TAM4CalorimeterMeasurementType.CONTROLLED:
						hfOffset = 0.0;
						this.pendingLocalHeatflowOffset = linTransformData.getRawFloat("feedback.offset");
						break;
				}
				if (!Double.IsNaN(uToP)) {
					calorimeterRPC.SetADCoefficients(0.5, uToP);
				}
				double offset = uCommonOffset + hfOffset;
				// When gain and offset are both valid, the instrument gets the gain and the
				// negated offset, and the pending local offset waits for
				// SetHeatflowCorrectionCallback. Otherwise nothing is sent, and the pending offset
				// is applied and the pending flag cleared at once, so samples are not left
				// blocked.
				bool sendGainTransform = !Double.IsNaN(gain) && !Double.IsNaN(offset);
				if (sendGainTransform) {
					/* 
					 * If we send a gain transform ->
					 * Use a gain transform and report the corrected signal.
					 */
					calorimeterRPC.SetHeatflowCorrection(gain, -offset);
				} else {
					this.localHeatflowOffset = this.pendingLocalHeatflowOffset;
					this.isHeatflowCorrectionCallbackPending = false;
				}
				// Very-low-gain is handled only by instruments implementing EnableVeryLowGainAB,
				// and is resent only when the wanted state changes or TrigResendVeryLowGain has
				// cleared the last sent state.
				if (calorimeterRPC.implements("EnableVeryLowGainAB")) {
					bool hasVeryLowGainAB = this.device.HasVeryLowGain;
					bool wantVeryLowGain = publicData.getRawBoolean("adCoefficients.wantVeryLowGainAB");
					bool enableVeryLowGain = hasVeryLowGainAB && wantVeryLowGain;
					if (!this.lastSentEnableVeryLowGain.Valid
							|| enableVeryLowGain != this.lastSentEnableVeryLowGain.Value) {
						this.lastSentEnableVeryLowGain = enableVeryLowGain;
						// HACK!!! 0.5 won't always (not even often) be ref,
						// must use correct ref on instrument.
						const double refV = 0.5;
						if (enableVeryLowGain) {
							// Full gain used -> 1x gain
							calorimeterRPC.EnableVeryLowGainAB(1.0, refV);
						} else {
							calorimeterRPC.DisableVeryLowGainAB();
						}
					}
				}
				// Records the current bath temperature with the AD resend monitor, passing NaN as
				// time.
				this.adResendMonitor.Set(Double.NaN, getTemperature(AbsTime.Undefined));
			} catch (RPCException) {
			} catch (DataSetException) {
			}
		}

		/// <summary>
		/// Forgets the last sent very-low-gain state, so the next AD transmit sends it again even
		/// when unchanged.
		/// </summary>
		internal void TrigResendVeryLowGain() {
			this.lastSentEnableVeryLowGain = BooleanEx.Undefined;
		}
		
		/// <summary>
		/// Respects AD resend inhibits; sendHeatflowCorrectionData below transmits the same data
		/// without checking them.
		/// </summary>
		internal void sendADData() {
			if (this.adResendInhibits.Count > 0) {
				return;
			}
			DoTransmitADData();
			this.adResendMonitor.Set(Double.NaN, getTemperature(AbsTime.Undefined));
		}

		/// <summary>
		/// Used by offset, gain and heatflow-correction changes; it ignores adResendInhibits.
		/// </summary>
		internal void sendHeatflowCorrectionData() {
			DoTransmitADData();
		}


		/// <summary> Sends the updated information to the tam iv instruemnt.
		/// </summary>
		internal void sendHeaterData() {
			// Respects heater resend inhibits. It resends heater assignments, then sends each of
			// the three heaters' temperature-corrected resistance and current reference, skipping
			// a heater whose constants are NaN.
			if (this.heaterResendInhibits.Count != 0) {
				return;
			}
			try {
				sendHeaterAssignments();
				DataSet calorimeterData = this.device.calorimeterData;

				for (int i = 0;  i < 3; ++i) {
					HeaterParameters pars = this.heaterParameters[i];
					AbsTime now = AbsTime.Now;
					double res = pars.resistance.getCorrectedConstant(now);
					double cur = pars.currentReference.getCorrectedConstant(now);
					if (!Double.IsNaN(res) && !Double.IsNaN(cur)) {
						this.calorimeterRPC.SetHeaterDAConstants(i, res, cur);
					}
				}

				this.heaterResendMonitor.Set(Double.NaN, getTemperature(AbsTime.Undefined));
			} catch (DataSetException e) {
				Unexpected.exception(e);
			} catch (RPCException) {
			}
		}

		/// <summary>
		/// Sends each heater's uRef and rRef from heaterAdData in index order A, B, external; an
		/// exception stops the loop, so later heaters are not sent.
		/// </summary>
		internal void sendHeaterADData() {
			try {
				DataSet calorimeterData = this.device.calorimeterData;
				DataSet heaterData =
					calorimeterData.getDataSet("persistentData.publicData.heaterAdData");
				for (int i = 0; i < 3; ++i) {
					DataSet heater = heaterData.getDataSet(getHeaterName(i));
					this.calorimeterRPC.SetSingleHeaterADConstants(i,
						heater.getRawFloat("uRef"),
						heater.getRawFloat("rRef"));
				}
			} catch (DataSetException e) {
				Unexpected.exception(e);
			} catch (RPCException) {
			}
		}

        /// <summary>
        /// Switches the temperature input of every temperature-corrected constant on or off; the
        /// bath source used elsewhere is unaffected.
        /// </summary>
        internal bool EnableTemperatureCorrection {
			set {
				this.corrConstantTemperatureSource.Enabled = value;
			}
        }

		/// <summary>
		/// This and getTargetTemperatureSource return the same retriever, typed as its two
		/// interfaces.
		/// </summary>
		internal TemperatureSource getTemperatureSource() {
			return this.temperatureSource;
		}

		internal TargetTemperatureSource getTargetTemperatureSource() {
			return temperatureSource;
		}

		internal double getTemperature(AbsTime time) {
			return this.temperatureSource.getTemperature(time);
		}

        /// <summary>
        /// True when the device has a bath; without one getTemperature returns NaN.
        /// </summary>
        internal bool HasTemperatureReporter {
            get { return !(this.device.Bath == null); }
        }

		internal TemperatureDynamicsParameters getTemperatureDynamicsParameters() {
			return this.temperatureDynamicsParameters;
		}

		/// <summary>
		/// Blocks sendHeaterData until the same object is removed.
		/// </summary>
		internal void addHeaterResendInhibit(object _object) {
			this.heaterResendInhibits.Add(_object);
		}

		/// <summary>
		/// Removing the last heater inhibit resends heater data at once.
		/// </summary>
		internal void removeHeaterResendInhibit(object _object) {
			this.heaterResendInhibits.Remove(_object);
			if (this.heaterResendInhibits.Count == 0) {
				sendHeaterData();
			}
		}

		#region CalorimeterSupervisorServerRPC Members

		public override string GetIdDevice() {
			return this.idDevice;
		}

		#endregion


		/// <summary>
		/// Converts instrument time to absolute time and records the signal both in the signal
		/// history and as the current signal. TwinRaw calls it for the two unregulated types and
		/// Regulation for the four feedback types, so each type has one reporting path.
		/// </summary>
		void ReportSignal(double time, double signal) {
			AbsTime absTime = device.calorimeterRPC.toAbsTime(time);
			device.signalHistory.Append(absTime, signal);
			device.currentSignal.Set(signal, absTime);
		}
		
		/// <summary>
		/// Input the peltier algorithms state from the instrument to the
		/// the AmpouleTemperatureEstimator.
		/// </summary>
		/// <param name="absTime"></param>
		/// <param name="rawDT"></param>
		/// <param name="estimatedTemperature"></param>
		internal void ReportPeltierInput(AbsTime absTime, double rawDT,
										 double estimatedTemperature) {
			device.calorimeterRPC.toRemoteTime(absTime);
			// NaN inputs are kept out of the histories, but the estimated temperature is passed to
			// the estimator even when NaN.
			if (!Double.IsNaN(rawDT)) {
				device.peltierDTHistory.Append(absTime,
					 rawDT);
			}
			if (!Double.IsNaN(estimatedTemperature)) {
				device.peltierHeatsinkTHistory.Append(absTime,
					 estimatedTemperature);
			}
			ampouleTemperatureEstimator.InputHeatsinkTemperature(absTime,
				 estimatedTemperature);
		}

		/// <summary>
		/// NaN slacker temperatures are not recorded.
		/// </summary>
		internal void ReportSlackerTemperature(double time,
											   double slackerTemperature) {
			AbsTime absTime = device.calorimeterRPC.toAbsTime(time);
			if (!Double.IsNaN(slackerTemperature)) {
				device.slackerTHistory.Append(absTime,
					 slackerTemperature);
			}
		}

		internal void ReportPeltierOutput(double time, double daPeltier) {
			AbsTime absTime = device.calorimeterRPC.toAbsTime(time);
			device.daPeltierHistory.Append(absTime, daPeltier);
		}

		internal void ReportQuality(double time, double mean, double stdDev) {
			AbsTime absTime = device.calorimeterRPC.toAbsTime(time);
			device.qualityMeanHistory.Append(absTime, mean);
			device.qualityStdDevHistory.Append(absTime, stdDev);
		}

		internal void ReportTwitchyness(double time, double twitchyness) {
			AbsTime absTime = device.calorimeterRPC.toAbsTime(time);
			device.twitchynessHistory.Append(absTime, twitchyness);
		}
		
		/// <summary>
		/// Appends the heatsink and both ampoule temperatures, then forwards the heatsink value to
		/// the device's heatsink listener when one is set. The listener is read into a local once,
		/// so the check and the call see the same object.
		/// </summary>
		internal void ReportAmpouleTemperatures(AbsTime absTime,
				double heatsinkTemperature,
				AmpouleTemperatureEstimator.AmpouleTemperature temperatures) {
			device.heatsinkTempHistory.Append(absTime, heatsinkTemperature);
			device.ampouleATempHistory.Append(absTime, temperatures.temperatureAmpouleA);
			device.ampouleBTempHistory.Append(absTime, temperatures.temperatureAmpouleB);
			IHeatsinkListener heatsinkListener = device.heatsinkListener;
			if (heatsinkListener != null) {
				heatsinkListener.InputHeatsinkTemperature(absTime, heatsinkTemperature);
			}
		}
		
		/// <summary>
		/// Pushes an override that wins over the stored type and over earlier overrides, clears the
		/// cache, then resends regulation and heatflow data so the instrument follows the new
		/// effective type.
		/// </summary>
		internal void AddMeasurementTypeOverride(object obj, TAM4CalorimeterMeasurementType measurementType) {
			MeasurementTypeOverride over = new MeasurementTypeOverride();
			over._object = obj;
			over.measurementType = measurementType;
			lock (this.measurementTypeOverrides) {
				this.measurementTypeOverrides.Add(over);
				this.hasCachedMeasurementType = false;
			}
			sendRegulationData();
			sendHeatflowCorrectionData();
			this.device.UpdateUIAssembly();
		}

		/// <summary>
		/// Removes the most recent override registered for obj, searching from the end, or nothing
		/// if it has none, then clears the cache and resends as on add. With [X:PLAIN, Y:FIXDA,
		/// X:REGULATED], removing X drops REGULATED and the effective type becomes FIXDA.
		/// </summary>
		internal void RemoveMeasurementTypeOverride(object obj) {
			lock (this.measurementTypeOverrides) {
				for (int i = this.measurementTypeOverrides.Count; --i >= 0; ) {
					MeasurementTypeOverride over = (MeasurementTypeOverride)
						this.measurementTypeOverrides[i];
					if (over._object == obj) {
						this.measurementTypeOverrides.RemoveAt(i);
						break;
					}
				}
				this.hasCachedMeasurementType = false;
			}
			sendRegulationData();
			sendHeatflowCorrectionData();
			this.device.UpdateUIAssembly();
		}
	
		/// <summary>
		/// Stores a new type only when it differs from the stored one, then clears the cache. The
		/// resend relies on RegulationDataListener and HeatflowCorrListener, both subscribed to
		/// measurementType. An active override still wins over the stored value.
		/// </summary>
		internal void SetMeasurementType(TAM4CalorimeterMeasurementType measurementType) {
			try {
				int oldMeasurementType = device.calorimeterData.getRawInteger("persistentData.publicData.measurementType");
				if (oldMeasurementType == (int) measurementType) {
					return;
				}
				this.device.calorimeterData.setInteger("persistentData.publicData.measurementType", (int)measurementType);
				lock (this.measurementTypeOverrides) {
					this.hasCachedMeasurementType = false;
				}
				
				this.device.UpdateUIAssembly();
				this.device.ActionSuccess(string.Format("Measurement type was set to {0}", measurementType));
			} catch (Exception e) {
				this.device.ActionFailure("Failed to set measurement type.", e);
			}
		}

		public override void setMeasurementType(int measurementType) {
			SetMeasurementType((TAM4CalorimeterMeasurementType)measurementType);
		}

		/// <summary>
		/// Aborts any running range calibration handler before creating and returning a new one, so
		/// only one is kept.
		/// </summary>
		internal TemperatureRangeCalibrationHandler startTempRangeCalibrationHandler(
                        UserId idUser, CalibrationLog calibrationLog, bool append) {
			if (this.temperatureRangeCalibrationHandler != null) {
				this.temperatureRangeCalibrationHandler.abort();
			}
			this.temperatureRangeCalibrationHandler =
				new TemperatureRangeCalibrationHandler(this, idUser, calibrationLog, append);
			return this.temperatureRangeCalibrationHandler;
		}

		/// <summary>
		/// Stops and drops the heater AD, raw dynamics, gain, heater and temperature dynamics
		/// calibrators, reporting an abort only for those that were active. The gain ratio
		/// calibrator and the temperature range handler are not touched here.
		/// </summary>
		private void stopAllCalibrators() {
			if (this.heaterADCalibrator != null) {
				bool aborted = this.heaterADCalibrator.IsActive;
				this.heaterADCalibrator.Stop();
				this.heaterADCalibrator =  null;
				if (aborted) {
					this.device.ActionSuccess("Aborted heater AD calibration.");
				}
			}
			if (this.rawDynCalibrator != null) {
				bool aborted = this.rawDynCalibrator.IsActive;
				this.rawDynCalibrator.Stop();
				this.rawDynCalibrator = null;
				if (aborted) {
					this.device.ActionSuccess("Aborted raw dynamics calibration.");
				}
			}
			if (this.uToPCalibrator != null) {
				bool aborted = this.uToPCalibrator.IsActive;
				this.uToPCalibrator.Stop();
				this.uToPCalibrator = null;
				if (aborted) {
					this.device.ActionSuccess("Aborted gain calibration.");
				}
			}
			if (this.heaterCalibrator != null) {
				bool aborted = this.heaterCalibrator.IsActive;
				this.heaterCalibrator.Stop();
				this.heaterCalibrator = null;
				if (aborted) {
					this.device.ActionSuccess("Aborted heater calibration.");
				}
			}
			if (this.temperatureDynamicsCalibrator != null) {
				bool aborted = this.temperatureDynamicsCalibrator.IsActive;
				this.temperatureDynamicsCalibrator.Stop();
				this.temperatureDynamicsCalibrator = null;
				if (aborted) {
					this.device.ActionSuccess("Aborted temperature dynamics calibration.");
				}
			}
		}

		/// <summary>
		/// Stops other calibrators, then takes the first HP34970A server device found as a
		/// three-channel multimeter, one channel per heater, and starts the heater AD calibrator
		/// with the three reference resistances. Without such a device it reports the failure to
		/// the log, the console and the device, and returns.
		/// </summary>
		internal void StartHeaterADCalibration(
			CalibrationLog calibrationLog,
			double refResA, double refResB, double refResX) {
			try {
				this.stopAllCalibrators();
				// HACK HACK HACK
				// We have to cast to the server side version,
				// this isn't supposed to be done....
				IServerDevice[] _devices = ServerDeviceManager.getDevices();
				HP34970AServerDevice hpDevice = null;
				for (int i = 0; i < _devices.Length; i++) {
					if (_devices[i] is HP34970AServerDevice) {
						hpDevice = (HP34970AServerDevice) _devices[i];
						break;
					}
				}
				if (hpDevice == null) {
					if (calibrationLog != null) {
						calibrationLog.addErrorReport(
							"Couldn't find an HP34970AServerDevice for HeaterCalibration");
					}
					Console.WriteLine("Couldn't find an HP34970AServerDevice for HeaterCalibration");
					this.device.ActionFailure(
						"Couldn't find an HP34970AServerDevice for HeaterCalibration.");
					return;
				}
				// The adapter turns the multimeter's channel samples into per-channel readouts;
				// instrument channels 101 to 103 map to heater indexes 0 to 2.
				HackHPMultimeterImpl multimeter = new HackHPMultimeterImpl(hpDevice);
				SingleChannelMultimeter[] channelMultimeters = new SingleChannelMultimeter[3];
				for (int i = 0; i < 3; i++) {
					channelMultimeters[i] = multimeter.getChannel(i);
				}
				double[] refV = new double[3];
				refV[0] = refResA; refV[1] = refResB; refV[2] = refResX;
				this.heaterADCalibrator = new HeaterADCalibrator(this,
					device.AdvancedLogger,
					calibrationLog);
				this.heaterADCalibrator.start(channelMultimeters, refV);
				this.device.ActionSuccess(
					string.Format("Heater AD calibration was started. " +
						"referenceResistanceA: {0} Ohm, referenceResistanceB: {1} Ohm, " +
						"referenceResistanceX: {2} Ohm.",
					refResA, refResB, refResX));
			} catch (Exception e) {
				this.device.ActionFailure("Failed to start heater AD calibration.", e);
			}
		}

		/// <summary>
		/// RPC entry point using a server-side log and 50.0 Ω for all three reference resistances.
		/// </summary>
		public override void startHeaterADCalibration() {
			StartHeaterADCalibration(new ServerCoreCalibrationLogger(),
				50.0, 50.0, 50.0);
		}

		internal void AbortHeaterADCalibration() {
			try {
				if (this.heaterADCalibrator != null) {
					this.heaterADCalibrator.Stop();
				}
				this.heaterADCalibrator = null;
				this.device.ActionSuccess(string.Format("Heater AD calibration was aborted."));
			} catch (Exception e) {
				this.device.ActionFailure("Failed to abort heater AD calibration.", e);
			}
		}

		/// <summary>
		/// Applies the stored heater gain mode: Auto switches the selector to automatic, Fix
		/// applies the stored fixGain, and any other value changes nothing.
		/// </summary>
		internal void UpdateHeaterGainData() {
			int mode = device.CalData.getRawInteger("persistentData.publicData.heaterData.gainMode");
			switch (mode) {
			default:
				return;
			case (int)HeaterGainMode.Auto:
				this.heaterGainSelector.SetModeAuto();
				return;
			case (int)HeaterGainMode.Fix:
				double gain = device.CalData.getRawFloat("persistentData.publicData.heaterData.fixGain");
				this.heaterGainSelector.SpecifyFixGain(gain);
				break;
			}
		}

		/// <summary>
		/// The setter stores the mode, applies it through UpdateHeaterGainData and notifies the
		/// device implementation; errors are reported rather than thrown.
		/// </summary>
		internal HeaterGainMode HeaterGainMode {
			get {
				int i = device.CalData.getRawInteger("persistentData.publicData.heaterData.gainMode");
				return (HeaterGainMode) i;
			}
			set {
				try {
					this.device.CalData.setInteger("persistentData.publicData.heaterData.gainMode", (int)value);
					UpdateHeaterGainData();
					this.device.DeviceImpl.ReportHeaterGainModeChanged();
					string modeName = Enum.GetName(typeof(HeaterGainMode), value);
					this.device.ActionSuccess(string.Format("Heater gain mode was set to {0}.", modeName));
				} catch (Exception e) {
					this.device.ActionFailure("Failed to set heater gain mode.", e);
				}
			}
		}
		/// <summary>
		/// Accepts gains in (0, 1]. 0.5 is stored; 0 or 1.5 throw inside the try and are reported
		/// as a failure, leaving the stored value unchanged.
		/// </summary>
		internal double HeaterFixGain {
			get {
				double gain = device.CalData.getRawFloat("persistentData.publicData.heaterData.fixGain");
				return gain;
			}
			set {
				try {
					if (value <= 0.0 || value > 1.0) {
						throw new ArgumentException("Gain must be greater than 0 and less or equal to 1");
					}
					device.CalData.setFloat("persistentData.publicData.heaterData.fixGain", value);
					UpdateHeaterGainData();
					this.device.DeviceImpl.ReportHeaterGainModeChanged();
					this.device.ActionSuccess(string.Format("Heater fix gain was set to {0}.", value));
				} catch (Exception e) {
					this.device.ActionFailure("Failed to set heater fix gain.", e);
				}
			}
		}
		internal void startHeaterCalibration(CalibrationLog calibrationLog) {
			try {
				this.stopAllCalibrators();
				this.heaterCalibrator = new HeaterCalibrator(this,
					calibrationLog);
				this.heaterCalibrator.start();
				this.device.ActionSuccess(string.Format("Started heater calibration"));
			} catch (Exception e) {
				this.device.ActionFailure("Failed to start heater calibration", e);
			}
		}

        public override void startHeaterCalibration() {
			startHeaterCalibration(new ServerCoreCalibrationLogger());
		}

		public override void stopHeaterCalibration() {
			try {
				if (this.heaterCalibrator != null) {
					this.heaterCalibrator.Stop();
				}
				this.heaterCalibrator = null;
				this.device.ActionSuccess("Aborted heater calibration");
			} catch (Exception e) {
				this.device.ActionFailure("Failed to abort heater calibration", e);
			}
		}

        /// <summary>
        /// The gain ratio calibrator is not stopped by stopAllCalibrators; only
        /// stopGainRatioCalibration stops it.
        /// </summary>
        public override void startGainRatioCalibration() {
			try {
				this.stopAllCalibrators();
				this.gainRatioCalibrator = new GainRatioCalibrator(this, 
					false, new ServerCoreCalibrationLogger()); 
				this.gainRatioCalibrator.Start();
				this.device.ActionSuccess("Started gain ratio calibration");
			} catch (Exception e) {
				this.device.ActionFailure("Failed to start gain ratio calibration", e);
			}
		}

		/// <summary>
		/// Success is reported only when a calibration was active; a stop with nothing active still
		/// runs and reports failure. stopGainCalibration, stopRawDynamicsCalibration and
		/// stopTemperatureDynamicsCalibration follow the same pattern.
		/// </summary>
		public override void stopGainRatioCalibration() {
			try {
				bool wasCalibrating = false;
                if (this.gainRatioCalibrator != null) {
					wasCalibrating = this.gainRatioCalibrator.IsActive;
					this.gainRatioCalibrator.Stop();
                }
				this.gainRatioCalibrator = null;
				if (wasCalibrating) {
					this.device.ActionSuccess("Aborted gain ratio calibration");
				} else {
					this.device.ActionFailure("Gain ratio calibration abort performed, " +
						"but gain ratio was not being calibrated");
				}
			} catch (Exception e) {
				this.device.ActionFailure("Failed to abort gain ratio calibration", e);
			}
		}

		/// <summary>
		/// Refuses the four feedback types by throwing inside the try, which reports a failure.
		/// Pulse mode uses integral pulse calibration, otherwise steady state. With useUserSettings
		/// and not extended, the stored pulse or steady-state power sets the output power. The
		/// exponential baseline sets the heatsink time constant only when the derived value is in
		/// range.
		/// </summary>
		internal void StartGainCalibration(bool tweak, bool pulse, bool extended, 
			bool useUserSettings, bool exponentialBaseline, 
			UserId idUser, CalibrationLog calibrationLog) {
			try {
				this.stopAllCalibrators();
				TAM4CalorimeterMeasurementType measurementType = CurrentMeasurementType;
				if (measurementType == TAM4CalorimeterMeasurementType.REGULATED
					|| measurementType == TAM4CalorimeterMeasurementType.FIXDA
					|| measurementType == TAM4CalorimeterMeasurementType.PLAIN
					|| measurementType == TAM4CalorimeterMeasurementType.CONTROLLED) {
					throw new InvalidOperationException("Cannot perform gain calibration when measurement type is feedback");
				}
				if (pulse) {
					IntegralUtoPCalibrator calibrator = new IntegralUtoPCalibrator(this, 
						extended, idUser, calibrationLog);
					this.uToPCalibrator = calibrator;
					if (useUserSettings) {
						double pulsePower = device.CalData.getRawFloat(
							"persistentData.publicData.gainCalibrationData.pulsePower");
						if (!extended) {
							calibrator.OutputPower = pulsePower;
						}
					}
					if (exponentialBaseline) {
						AbsTime now = AbsTime.Now;
                        TemperatureDynamicsParameters pars = this.getTemperatureDynamicsParameters();
                        // tau = 1/k from DTBathToDTDt is used only between 500 and 10000. k =
                        // 0.001 gives 1000 and is used; k = 0.01 gives 100 and is ignored. k = 0
                        // gives infinity, and a NaN tau fails both comparisons, so both are
                        // ignored.
                        double k = pars.DTBathToDTDt.getCorrectedConstant(now);
                        double tau = 1.0 / k;
						if (tau >= 500.0 && tau <= 10000.0) {
							calibrator.HeatsinkTimeConstant = tau;
						}
					}
					bool sendSpecification = true ;
					calibrator.Start(tweak, sendSpecification);
					if (tweak) {
						device.ActionSuccess(string.Format(
							"Started {0} gain calibration using pulse integration.",
							(extended ? "an extended" : "a")));
					} else {
						device.ActionSuccess(string.Format(
							"Started {0} W/V calibration using pulse integration.",
							(extended ? "an extended" : "a")));
					}
				} else {
					UtoPCalibrator calibrator = new UtoPCalibrator(this,
						extended, idUser, calibrationLog);
					this.uToPCalibrator = calibrator;
					if (useUserSettings) {
						double ssPower = device.CalData.getRawFloat(
							"persistentData.publicData.gainCalibrationData.steadyStatePower");
						if (!extended) {
							calibrator.OutputPower = ssPower;
						}
					}
					bool sendSpecification = true;
					calibrator.Start(tweak, sendSpecification);
					if (tweak) {
						device.ActionSuccess(string.Format(
							"Started {0} gain calibration by means of measuring steady state.",
							(extended ? "an extended" : "a")));
					} else {
						device.ActionSuccess(string.Format(
							"Started {0} W/V calibration by means of measuring steady state.",
							(extended ? "an extended" : "a")));
					}
				}
			} catch (Exception e) {
				this.device.ActionFailure("Failed to start gain calibration", e);
			}
		}

		/// <summary>
		/// Shortcut for the current user with extended off and the exponential baseline on.
		/// </summary>
		internal void StartGainCalibration(bool tweak, bool pulse, bool useUserSettings) {
			UserId idUser = CalorimeterDeviceImpl.IdCurrentUser;
			bool extended = false;
			bool exponentialBaseline = true;
			StartGainCalibration(tweak, pulse, extended, useUserSettings, exponentialBaseline, idUser,
				new ServerCoreCalibrationLogger());
		}

		/// <summary>
		/// RPC entry point: always pulse integration, not extended, stored user settings and
		/// exponential baseline.
		/// </summary>
		public override void startGainCalibration(bool tweak) {
			UserId idUser = CalorimeterDeviceImpl.IdCurrentUser;
			bool pulse = true;
			bool extended = false;
			bool useUserSettings = true;
			bool exponentialBaseline = true;
			StartGainCalibration(tweak, pulse, extended, useUserSettings, exponentialBaseline, idUser,
				new ServerCoreCalibrationLogger());
		}


		public override void stopGainCalibration() {
			try {
				bool wasCalibrating = false;
				if (this.uToPCalibrator != null) {
                    wasCalibrating = this.uToPCalibrator.IsActive;
					this.uToPCalibrator.Stop();
				}
				this.uToPCalibrator = null;
				if (wasCalibrating) {
					this.device.ActionSuccess("Aborted Gain calibration.");
				} else {
					this.device.ActionFailure("Gain calibration abort was performed, but " +
						"gain was not being calibrated.");
				}
			} catch (Exception e) {
				this.device.ActionFailure("Failed to abort gain calibration", e);
			}
		}

		/// <summary>
		/// Returns the larger of maxTimeSoFar and the calibrator's positive remaining duration; a
		/// null calibrator or a non-positive estimate leaves maxTimeSoFar unchanged.
		/// </summary>
		DoubleEx CheckRemainingDuration(ICalibrator calibrator, DoubleEx maxTimeSoFar) {
			if (calibrator == null) {
				return maxTimeSoFar;
			}
			double approx = calibrator.ApproxRemainingDuration;
			if (approx > 0.0) {
				if (!maxTimeSoFar.Valid || approx > maxTimeSoFar.Value) {
					return approx;
				}
			}
			return maxTimeSoFar;
		}

		/// <summary>
		/// Combines the gain and raw dynamics calibrators with a timed heater pulse into the
		/// longest remaining time, or undefined. With 120 s left on gain calibration and a pulse
		/// ending in 300 s it returns 300. The pulse term turns negative once its end has passed,
		/// but is still used when nothing else is defined.
		/// </summary>
		internal DoubleEx GetRemainingDurationCalibration() {
			DoubleEx maxT = DoubleEx.Undefined;
			maxT = CheckRemainingDuration(this.uToPCalibrator, maxT);
			maxT = CheckRemainingDuration(this.rawDynCalibrator, maxT);
			if (this.hasEstTimeEndHeaterPulse) {
				double estTime = this.estTimeEndHeaterPulse.ToDouble() - AbsTime.Now.ToDouble();
				if (!maxT.Valid || estTime > maxT.Value) {
					maxT = estTime;
				}
			}
			return maxT;
		}

		/// <summary>
		/// A full calibration asks the calibrator to resend; a time-constants-only calibration does
		/// not.
		/// </summary>
		public override void startRawDynamicsCalibration(bool timeConstantsOnly) {
			try {
				this.stopAllCalibrators();
				UserId idUser = CalorimeterDeviceImpl.IdCurrentUser;
				this.rawDynCalibrator = new RawDynamicsCalibrator(this,
					idUser,
					new ServerCoreCalibrationLogger());
				bool resend = !timeConstantsOnly;
				this.rawDynCalibrator.Start(timeConstantsOnly, resend);
				if (timeConstantsOnly) {
					this.device.ActionSuccess("Started time constants calibration.");
				} else {
					this.device.ActionSuccess("Started full raw dynamics calibration.");
				}
			} catch (Exception e) {
				this.device.ActionFailure("Failed to start raw dynamics calibration.", e);
			}
		}

		public override void stopRawDynamicsCalibration() {
			try {
				bool wasCalibrating = false;
				if (this.rawDynCalibrator != null) {
					wasCalibrating = this.rawDynCalibrator.IsActive;
					this.rawDynCalibrator.Stop();
				}
				this.rawDynCalibrator = null;
				if (wasCalibrating) {
					this.device.ActionSuccess("Aborted raw dynamics calibration.");
				} else {
					this.device.ActionFailure("Raw dynamics calibration abort was performed, "
						+ "but raw dynamics was not being calibrated.");
				}
			} catch (Exception e) {
				this.device.ActionFailure("Failed to abort raw dynamics calibration.", e);
			}
		}

		/// <summary>
		/// The calibrator starts only when the bath is a TemperatureNudger; the success message is
		/// reported in both cases.
		/// </summary>
		public override void startTemperatureDynamicsCalibration() {
			try {
				this.stopAllCalibrators();
	
				IBath bath = this.device.Bath;
				if (bath is TemperatureNudger) {
					TemperatureNudger nudger = (TemperatureNudger) bath;
				
					this.temperatureDynamicsCalibrator =
						new TemperatureDynamicsCalibrator(this);
					this.temperatureDynamicsCalibrator.start(nudger,
						new ServerCoreCalibrationLogger());
				}
				this.device.ActionSuccess("Started temperature dynamics calibration.");
			} catch (Exception e) {
				this.device.ActionFailure("Failed to start temperature dynamics calibration.", e);
			}
		}

		/// <summary>
		/// Variant with a caller's nudger and log; exceptions propagate to the caller instead of
		/// being reported.
		/// </summary>
		internal void startTemperatureDynamicsCalibration(TemperatureNudger nudger,
				CalibrationLog calibrationLog) {
			this.stopAllCalibrators();
			temperatureDynamicsCalibrator =
				new TemperatureDynamicsCalibrator(this);
			temperatureDynamicsCalibrator.start(nudger,
				calibrationLog);
		}

		public override void stopTemperatureDynamicsCalibration() {
			try {
				bool wasCalibrating = false;
				
				if (this.temperatureDynamicsCalibrator != null) {
					wasCalibrating =
						this.temperatureDynamicsCalibrator.IsActive;
					this.temperatureDynamicsCalibrator.Stop();
				}
				this.temperatureDynamicsCalibrator = null;
				if (wasCalibrating) {
					this.device.ActionSuccess("Aborted temperature dynamics calibration.");
				} else {
					this.device.ActionFailure(
						"Temperature dynamics calibration abort was performed, but " +
						"temperature dynamics was not being calibrated.");
				}
			} catch (Exception e) {
				this.device.ActionFailure("Failed to abort temperature dynamics calibration.", e);
			}
		}

		/// <summary>
		/// Stops running calibrators, then trains a fresh calibrator to file; that calibrator is
		/// not kept in temperatureDynamicsCalibrator.
		/// </summary>
		public override void refreshTemperatureDynamicsCalibration() {
			this.stopAllCalibrators();
			TemperatureDynamicsCalibrator calibrator =
				new TemperatureDynamicsCalibrator(this);
			calibrator.TrainToFile();
		}

		/// <summary>
		/// Averages the history's first y column over time between the two times, holding the
		/// table's non-recursive lock for the whole integration.
		/// </summary>
		double CalculateAverageOverInterval(
				DelayedAppender history, AbsTime startTime, AbsTime endTime) {
			string yColumnName = history.FirstYColumnName;
			TableValue addressTable = history.History;
			Integrator integrator;
			using (AcquiredLock historyLock = addressTable.lockNonRecursive(1)) {
				integrator = new Integrator(addressTable,
					yColumnName, "time");
				double integral = integrator.calculateAverage(
					startTime.ToDouble(), endTime.ToDouble());
				return integral;
			}
		}

		bool IsDoubleOk(double val) {
			if (Double.IsNaN(val) || Double.IsInfinity(val)) {
				return false;
			}
			return true;
		}
			
		/// <summary>
		/// Takes the current bath temperature plus the average peltier voltage and raw AD over the
		/// interval, and adds them as points at that temperature to the uHeatsinkOffset and
		/// adOffset vectors that init's interpolators read. A NaN or infinite input stops it with a
		/// failure report before anything is added.
		/// </summary>
		internal void SampleAndAddSteadyState(
			AbsTime startTime, AbsTime endTime,
			CalibrationLog log) {
			try {
				
				double temperature = getTemperature(AbsTime.Now);
				if (!IsDoubleOk(temperature)) {
					if (log != null) {
						log.addErrorReport("SampleAndAddSteadyState failed because temperature could not be retrieved");
					}
					this.device.ActionFailure("Failed to sample steady state because the current temperature could not be determined.");
					return;
				}
				
				double uOut = CalculateAverageOverInterval(device.uPeltierHistory,
					startTime, endTime);
				double ad = CalculateAverageOverInterval(device.rawADHistory,
					startTime, endTime);
				if (!IsDoubleOk(uOut) || !IsDoubleOk(ad)) {
					if (log != null) {
						log.addErrorReport("SampleAndAddSteadyState failed because of insufficient raw data");
					}
					this.device.ActionFailure(
						String.Format("Failed to sample steady state because of insufficient raw data. " +
									"uHeatsinkOffset:{0}V, adOffset: {1}", uOut, ad));
					return;
				}
				DataSet privateData = this.device.CalData.getDataSet(
					"persistentData.privateData.temperatureCalibration");
				VectorValue uHeatsinkOffsetVec =
					privateData.getVector("uHeatsinkOffset");
				TemperatureRangeCalibrationDefs.AddSingleValuePoint(uHeatsinkOffsetVec,
					temperature, uOut);
				VectorValue adOffsetVec =
					privateData.getVector("adOffset");
				TemperatureRangeCalibrationDefs.AddSingleValuePoint(adOffsetVec,
					temperature, ad);
				this.device.ActionSuccess(
					String.Format("Sampled and added steady state. temperature: {0}, " +
								  "uHeatsinkOffset: {1}, adOffset: {2}",
								  temperature, uOut, ad));
			} catch (Exception e) {
				this.device.ActionFailure("Failed to sample and add steady state.", e);
			}
		}

		internal TemperatureCalibrationPoint[] GetUHeatsinkOffsetCalibrationPoints() {
			DataSet privateData = this.device.CalData.getDataSet(
				"persistentData.privateData.temperatureCalibration");
			VectorValue uHeatsinkOffsetVec =
				privateData.getVector("uHeatsinkOffset");
			return TemperatureRangeCalibrationDefs.GetCalibrationPoints(uHeatsinkOffsetVec);
		}

		internal TemperatureCalibrationPoint[] GetADOffsetCalibrationPoints() {
			DataSet privateData = this.device.CalData.getDataSet(
				"persistentData.privateData.temperatureCalibration");
			VectorValue adOffsetVec =
				privateData.getVector("adOffset");
			return TemperatureRangeCalibrationDefs.GetCalibrationPoints(adOffsetVec);
		}

		/// <summary>
		/// A point not found in the vector gives a failure report, not an exception;
		/// RemoveADOffsetCalibrationPoint works the same way on the adOffset vector.
		/// </summary>
		internal void RemoveUHeatsinkOffsetCalibrationPoint(TemperatureCalibrationPoint pt) {
			try {
				DataSet privateData = this.device.CalData.getDataSet(
					"persistentData.privateData.temperatureCalibration");
				VectorValue uHeatsinkOffsetVec =
					privateData.getVector("uHeatsinkOffset");
				bool success = TemperatureRangeCalibrationDefs
					.RemoveCalibrationPoint(uHeatsinkOffsetVec, pt);
				if (success) {
					this.device.ActionSuccess(
						String.Format("Removed uHeatsinkOffset calibration point. temperature: {0}",
						pt.Temperature));
				} else {
					this.device.ActionFailure(
						String.Format("Failed to remove uHeatsinkOffset calibration point. " +
									  "Temperature: {0}",
									  pt.Temperature));
				}
			} catch (Exception e) {
				this.device.ActionFailure("Failed to remove uHeatsinkOffset calibration point.", e);
			}
		}

		internal void RemoveADOffsetCalibrationPoint(TemperatureCalibrationPoint pt) {
			try {
				DataSet privateData = this.device.CalData.getDataSet(
					"persistentData.privateData.temperatureCalibration");
				VectorValue adOffsetVec =
					privateData.getVector("adOffset");
				bool success = TemperatureRangeCalibrationDefs
					.RemoveCalibrationPoint(adOffsetVec, pt);
				if (success) {
					this.device.ActionSuccess(
						String.Format("Removed adOffset calibration point. temperature: {0}",
						pt.Temperature));
				} else {
					this.device.ActionFailure(
						String.Format("Failed to remove adOffset calibration point. " +
									  "Temperature: {0}",
									  pt.Temperature));
				}
			} catch (Exception e) {
				this.device.ActionFailure("Failed to remove adOffset calibration point.", e);
			}
		}

		internal FlashInfo GetFlashInfo(bool allowIgnore) {
			return this.flashManager.GetFlashTransferRecommendation(allowIgnore);
		}

		internal FlashInfo PeekFlashInfo(bool allowIgnore) {
			return this.flashManager.PeekFlashTransferRecommendation(allowIgnore);
		}

		internal void FlagIgnoreFlash() {
			this.flashManager.FlagIgnore();
		}

		internal void UploadCalibrationDataToFlash() {
			try {
				this.flashManager.UploadCalibrationDataToFlash();
				this.device.AdvancedActionSuccess(
					"Initiated upload of calibration data to flash.");
			} catch (Exception e) {
				this.device.AdvancedActionFailure(
					"Failed to upload of calibration data to to flash.", e);
			}
		}

		internal void DownloadCalibrationDataFromFlash() {
			try {
				this.flashManager.DownloadCalibrationDataFromFlash();
				this.device.AdvancedActionSuccess(
					"Initiated download of calibration data from flash.");
			} catch (Exception e) {
				this.device.AdvancedActionFailure(
					"Failed to download calibration data from flash.", e);
			}
		}

		/// <summary>
		/// Stamps the calibration time in flashInfo, then triggers an upload only when a transfer
		/// is needed and the flash state is Equal; any other combination leaves the flash
		/// untouched.
		/// </summary>
		internal void FlagCalibratedConstantsChanged(AbsTime timeCalibration) {
			// Set time last calibration
			DataSet calData = this.device.CalData;
			calData.SetTime(
				"persistentData.publicData.flashInfo.timeLastCalibration",
				timeCalibration);
			// Trigger upload, iff possible
			FlashInfo info = this.flashManager.GetFlashTransferRecommendation(false);
			FlashTransferRecommendation rec = info.TransferRecommendation;
			FlashState state = info.State;
			if (rec == FlashTransferRecommendation.TransferNeeded
					&& state == FlashState.Equal) {
				this.flashManager.TrigUpload();
			}
		}

		internal void FlagCalibratedConstantsChanged() {
			AbsTime timeCalibration = AbsTime.Now;
			FlagCalibratedConstantsChanged(timeCalibration);
		}

		/// <summary>
		/// Stores the feedback correction tau under the data-set lock, then reapplies both dynamic
		/// models.
		/// </summary>
		public override void setFeedbackDynCorrTimeConstants(double timeConstant) {
			try {
				DataSet calorimeterData = this.device.calorimeterData;
				DataSet dynamicCorrections = calorimeterData.getDataSet(
					"persistentData.publicData.feedbackDynamicCorrection");
				using (dynamicCorrections.Lock(3)) {
					dynamicCorrections.setFloat("tau", timeConstant);
				}
				UpdateDynamicModel();
				this.device.ActionSuccess(
					string.Format("Power compensation dynamic correction time " +
						"constant was set to {0}.", timeConstant));
			} catch (Exception e) {
				this.device.ActionFailure(
					string.Format("Failed to set power compensation dynamic correction " +
						"time constant."), e);
			}
		}

		/// <summary>
		/// RPC entry point with an empty results id, undefined time and undefined temperature; the
		/// empty id is stored as null.
		/// </summary>
		public override void setDynamicModel(double tau1PlusTau2, double tau1MulTau2) {
			UserId idUser = CalorimeterDeviceImpl.IdCurrentUser;
			Guid guidResults = Guid.Empty;
			SetDynamicModel(tau1PlusTau2, tau1MulTau2,
				idUser, guidResults, AbsTime.Undefined, DoubleEx.Undefined);
		}

		/// <summary>
		/// This method bypass transfers.
		/// </summary>
		/// <param name="tau1PlusTau2"></param>
		/// <param name="tau1MulTau2"></param>
		internal void SneakSetDynamicModel(double tau1PlusTau2, double tau1MulTau2) {
			// Changes only the local raw corrector and leaves the data set as it was, so the next
			// UpdateDynamicModel restores the stored constants.
			this.rawDynamicCorrector.setConstants(tau1PlusTau2, tau1MulTau2);
		}

		/// <summary>
		/// This method retains transfers. Uncalibrated values are
		/// not transferred.
		/// </summary>
		internal void UpdateDynamicModel() {
			// Reads each model under a data-set lock and applies it: tau sum and product to
			// rawDynamicCorrector, and the feedback tau as the first time constant of
			// feedbackDynamicCorrector with the second zero.
			DataSet calorimeterData = this.device.calorimeterData;
			DataSet dynamicCorrections = calorimeterData.getDataSet(
				"persistentData.publicData.dynamicCorrection");

			using (AcquiredLock lock1 = dynamicCorrections.Lock(1)) {
				double tot = dynamicCorrections.getRawFloat("tau1PlusTau2");
				double tom = dynamicCorrections.getRawFloat("tau1MulTau2");
				this.rawDynamicCorrector.setConstants(tot, tom);
			}

			DataSet feedbackDynamicCorrections = calorimeterData.getDataSet(
				"persistentData.publicData.feedbackDynamicCorrection");

			using (AcquiredLock lock2 = feedbackDynamicCorrections.Lock(1)) {
				double tau = feedbackDynamicCorrections.getRawFloat("tau");
				this.feedbackDynamicCorrector.setTimeConstants(tau, 0.0);
			}
		}

		/// <summary>
		/// Stores dynamic model constants in the persistentData.publicData.dynamicCorrection
		/// data set in the calorimeterData data set. Then calls UpdateDynamicModel.
		/// 
		/// Note that
		/// the data is not sent to the instrument.
		/// </summary>
		/// <param name="tau1PlusTau2"></param>
		/// <param name="tau1MulTau2"></param>
		/// <param name="idUser"></param>
		/// <param name="guidResults"></param>
		/// <param name="time"></param>
		/// <param name="temperature"></param>
		/// 
		internal void SetDynamicModel(double tau1PlusTau2, double tau1MulTau2,
			UserId idUser, Guid guidResults, AbsTime time,
			DoubleEx temperature) {
			// Writes the constants and their provenance as one locked group, then applies them
			// locally through UpdateDynamicModel.
			try {
				DataSet calorimeterData = this.device.calorimeterData;
				DataSet dynamicCorrections = calorimeterData.getDataSet(
					"persistentData.publicData.dynamicCorrection");
				using (dynamicCorrections.Lock(3)) {
					dynamicCorrections.setFloat("tau1PlusTau2", tau1PlusTau2);
					dynamicCorrections.setFloat("tau1MulTau2", tau1MulTau2);
					dynamicCorrections.setString("guidUserLastCalibration",
						ConvertGuidToString(idUser.ToGuid()));
					dynamicCorrections.setString("guidResultsLastCalibration",
						ConvertGuidToString(guidResults));
					dynamicCorrections.SetTime("timeLastCalibration", time);
					dynamicCorrections.setFloat("temperatureLastCalibration",
						temperature);
				}
				UpdateDynamicModel();
				this.device.ActionSuccess(
					string.Format("Dynamic model was set. tau1PlusTau2: {0}, " +
						"tau1MulTau2: {1}", tau1PlusTau2, tau1MulTau2));
			} catch (Exception e) {
				this.device.ActionFailure("Failed to set dynamic model.", e);
			}
		}

		/// <summary>
		/// Guid.Empty becomes null, so it is stored as an absent value.
		/// </summary>
		private static string ConvertGuidToString(System.Guid guid) {
			if (guid.Equals(Guid.Empty)) {
				return null;
			}
			return guid.ToString();
		}

		/// <summary>
		/// The setter persists the flag and switches the gain selector between mode 0 (enabled) and
		/// mode 2 (disabled); failures go to the advanced failure report, successes to the normal
		/// one.
		/// </summary>
		internal bool GainSelectorEnabled {
			get {
				return device.calorimeterData.getRawBoolean("persistentData.publicData.gainSelectorEnabled");
			}
			set {
				try {
					device.calorimeterData.setBoolean("persistentData.publicData.gainSelectorEnabled", value);
					gainSelector.setMode(value ? 0 : 2);
					if (value) {
						device.ActionSuccess("Automatic gain selector was enabled.");
					} else {
						device.ActionSuccess("Automatic gain selector was disabled.");
					}
				} catch (Exception e) {
					device.AdvancedActionFailure(
						string.Format("Failed to {0} automatic gain selector.", value ? "enable" : "disable"), e);
				}
			}
		}

		public override void enableGainSelector(bool enable) {
			this.GainSelectorEnabled = enable;
		}


		internal void ResetInitialShortCircuit() {
			this.gainSelector.TerminateInitialShortCircuit();
		}

		class OffsetSetEventArgs : EventArgs {
			internal OffsetSetEventArgs(AbsTime absTime, double newOffset, double oldOffset) {
				this.absTime = absTime;
				this.newOffset = newOffset;
				this.oldOffset = oldOffset;
			}
			internal AbsTime absTime;
			internal double newOffset, oldOffset;
		}

		/// <summary>
		/// Runs later on the device's work postponer, so the offset report is made outside
		/// linTransformSyncRoot.
		/// </summary>
		private void DelayedOffsetSet(Object source, EventArgs e) {
			OffsetSetEventArgs evArgs = (OffsetSetEventArgs)e;
			device.DeviceImpl.ReportOffsetSet(evArgs.absTime, evArgs.newOffset,
				evArgs.oldOffset);
		}

		/// <summary>
		/// Writes the new offset to the unregulated or feedback offset path for the current type,
		/// absolute or relative to the stored value; a NaN or infinite result is dropped. Both
		/// flags go up before the data-set write, because that write can reach HeatflowCorrListener
		/// and samples must stop before the new correction goes out. The pending flag clears on
		/// confirmation or direct apply, and isUpdatingOffset at the end.
		/// </summary>
		public override void setOffset(double offset, bool relative) {
			try {

				TAM4CalorimeterMeasurementType measurementType = CurrentMeasurementType;
				string path = null;
				switch (measurementType) {
					case TAM4CalorimeterMeasurementType.UNREGULATED:
					case TAM4CalorimeterMeasurementType.UNREGULATED_CORRECTED:
						path = "persistentData.publicData.linTransformData.unregulated.offset";
						break;
					case TAM4CalorimeterMeasurementType.REGULATED:
					case TAM4CalorimeterMeasurementType.FIXDA:
					case TAM4CalorimeterMeasurementType.CONTROLLED:
					case TAM4CalorimeterMeasurementType.PLAIN:
						path = "persistentData.publicData.linTransformData.feedback.offset";
						break;
				}
				if (path == null) {
					return;
				}
				double oldOffset = device.calorimeterData.getRawFloat(path);
				double newOffset;
				if (relative) {
					// Example: stored 0.001 W with a relative 0.0002 gives 0.0012 W; an absolute
					// 0.0002 gives 0.0002 W.
					newOffset = oldOffset + offset;
				} else {
					newOffset = offset;
				}
				if (Double.IsNaN(newOffset) || Double.IsInfinity(newOffset)) {
					return;
				}
				using (TrackedMonitorLock lock1 = this.linTransformSyncRoot.Lock()) {
					this.isUpdatingOffset = true;
					this.isHeatflowCorrectionCallbackPending = true;
				}
				device.calorimeterData.setFloat(path, newOffset);
				using (TrackedMonitorLock lock1 = this.linTransformSyncRoot.Lock()) {
					isHeatflowCorrectionCallbackPending = true;
					sendHeatflowCorrectionData();
					// Shifting the active filters by -diff moves their state by the same step as
					// the signal, so filtered values match the new offset at once instead of
					// settling toward it; unregulated modes also shift the raw dynamic corrector.
					double diff = newOffset - oldOffset;
					switch (measurementType) {
						case TAM4CalorimeterMeasurementType.UNREGULATED:
						case TAM4CalorimeterMeasurementType.UNREGULATED_CORRECTED:
							rawFilter.shift(-diff);
							corrFilter.shift(-diff);
							rawDynamicCorrector.shift(-diff);
							break;
						case TAM4CalorimeterMeasurementType.REGULATED:
						case TAM4CalorimeterMeasurementType.FIXDA:
						case TAM4CalorimeterMeasurementType.PLAIN:
						case TAM4CalorimeterMeasurementType.CONTROLLED:
							feedbackFilter.shift(-diff);
							this.dynCorrFeedbackFilter.shift(-diff);
							break;
					}
					AbsTime absTime = AbsTime.Now;
					double time = this.toRelativeTime(absTime);
					this.onOffsetChanged(time, newOffset, oldOffset);
					// The device report is posted for later, and the signal history is marked with
					// a break at the jump.
					this.device.WorkPostponer.PostJob(DelayedOffsetSet,
						new OffsetSetEventArgs(absTime, newOffset, oldOffset));
					device.signalHistory.Break();
					this.isUpdatingOffset = false;
				}
				this.device.ActionSuccess(string.Format("Offset was set to {0}W.", newOffset));
			} catch (Exception e) {
				this.device.ActionFailure("Failed to set offset.", e);
			}
		}

		/// <summary>
		/// Averages heatFlow over the interval and adds it to the stored offset through a relative
		/// setOffset: an average of 0.0003 W with a stored offset of 0.001 W gives 0.0013 W.
		/// </summary>
		internal void CalculateAndSetOffset(AbsTime from, AbsTime to) {
			TableValue history = device.signalHistory.History;

			Integrator integrator = new Integrator(history,
				"heatFlow", "time");
			try {
				double offset = integrator.calculateAverage(from.ToDouble(), to.ToDouble());
				this.setOffset(offset, true);
			} catch (Exception e) {
				device.ActionFailure("Failed to calculate and set offset", e);
			}
		}

        /// <summary>
        /// Rescales the gain so the measured signal maps to the known output, keeping the offset
        /// the same in volts. Measured 0.002 W, stored offset 0.0001 and gain 1, and output 0.001 W
        /// give a signal of 0.0021 V, an offset of 0.0001 V, a new gain of 0.5 and a new offset of
        /// 0.00005 W. An invalid result, such as from a zero measured signal, is discarded when the
        /// stored pair is valid; otherwise gain 1 and offset 0 are written.
        /// </summary>
        private void DefineGain(double measuredSignal, double output,
			UserId idUser, AbsTime timeCalibration,
			double temperature) {
			try {
				TAM4CalorimeterMeasurementType measurementType = this.CurrentMeasurementType;
				string path = null;
				switch (measurementType) {
					case TAM4CalorimeterMeasurementType.UNREGULATED:
					case TAM4CalorimeterMeasurementType.UNREGULATED_CORRECTED:
						path = "unregulated.offset";
						break;
					case TAM4CalorimeterMeasurementType.REGULATED:
					case TAM4CalorimeterMeasurementType.FIXDA:
					case TAM4CalorimeterMeasurementType.CONTROLLED:
					case TAM4CalorimeterMeasurementType.PLAIN:
						path = "feedback.offset";
						break;
				}
				if (path == null) {
					return;
				}
				DataSet _linTransformData = device.calorimeterData
					.getDataSet("persistentData.publicData.linTransformData");
				double oldOffset = _linTransformData.getRawFloat(path);
				double oldGain = _linTransformData.getRawFloat("gain");
				double signalInHeatflowVolts =
					(measuredSignal + oldOffset) / oldGain;
				double oldOffsetInVolt = oldOffset / oldGain;

				// Reduces to output × oldGain / measuredSignal.
				double newGain = output / (signalInHeatflowVolts - oldOffsetInVolt);
				double newOffset = oldOffsetInVolt * newGain;
				if (!DoubleUtilities.IsValid(newOffset) || !DoubleUtilities.IsValid(newGain)) {
					if (DoubleUtilities.IsValid(oldGain) && DoubleUtilities.IsValid(oldOffset)) {
						// Don't set the wrong gain/offset
						return;
					} else {
						// Fall back to the safe zero version with gain 1, offset zero.
						newGain = 1.0;
						newOffset = 0.0;
					}
				}
				// As in setOffset, the pending flag goes up before the write, so samples are
				// dropped until the new correction is confirmed; the filters are reset rather than
				// shifted here because a gain change scales the whole signal.
				using (TrackedMonitorLock _lock = this.linTransformSyncRoot.Lock()) {
					this.isHeatflowCorrectionCallbackPending = true;
				}

                // Records which amplifier gain was active at calibration.
                bool hiGain = gainSelector.IsCurrentGainHi;
				SetLinTransformDataset(newOffset, newGain, idUser,
						Guid.Empty, CalorimeterGainCalibrationMethod.SimpleGain,
						hiGain, timeCalibration, temperature);

				using (TrackedMonitorLock _lock = this.linTransformSyncRoot.Lock()) {
					isHeatflowCorrectionCallbackPending = true;
					sendHeatflowCorrectionData();
					switch (measurementType) {
						case TAM4CalorimeterMeasurementType.UNREGULATED:
						case TAM4CalorimeterMeasurementType.UNREGULATED_CORRECTED:
							rawFilter.resetFilter();
							corrFilter.resetFilter();
							break;
						case TAM4CalorimeterMeasurementType.REGULATED:
						case TAM4CalorimeterMeasurementType.FIXDA:
						case TAM4CalorimeterMeasurementType.PLAIN:
						case TAM4CalorimeterMeasurementType.CONTROLLED:
							feedbackFilter.resetFilter();
							dynCorrFeedbackFilter.resetFilter();
							break;
					}
					AbsTime absTime = AbsTime.Now;
					double time = this.toRelativeTime(absTime);
					this.onOffsetChanged(time, newOffset, oldOffset);
					device.signalHistory.Break();
				}
				this.device.ActionSuccess(
					string.Format("Gain was set to {0} (and offset to {1}W). " +
						"measuredSignal: {2}W, output: {3}W",
						newGain, newOffset,
						measuredSignal, output));

				
			} catch (Exception e) {
				this.device.ActionFailure("Failed to define gain.", e);
			}
		}

		public override void defineGain(double measuredSignal, double output) {
			UserId idUser = CalorimeterDeviceImpl.IdCurrentUser;
			DefineGain(measuredSignal, output, idUser, AbsTime.Now, Double.NaN);
		}

		internal void CalculateAndDefineGain(AbsTime from, AbsTime to, double output, UserId idUser) {
			try {
				AbsTime timeCalibration = AbsTime.Now;
				TableValue history = device.signalHistory.History;
				Integrator integrator = new Integrator(history,
					"heatFlow", "time");
				double measuredSignal = integrator.calculateAverage(from.ToDouble(), to.ToDouble());
				DefineGain(measuredSignal, output, idUser, timeCalibration, Double.NaN);
			} catch (Exception e) {
				device.ActionFailure("Failed to calculate and define gain.", e);
			}
		}

		/// <summary>
		/// Stores gain and offset in calorimeterData's linTransformData.
		/// </summary>
		/// <param name="newOffset"></param>
		/// <param name="newGain"></param>
		/// <param name="idUser"></param>
		/// <param name="guidResults"></param>
		/// <param name="method"></param>
		/// <param name="hiGain"></param>
		/// <param name="timeCalibrationStarted"></param>
		/// <param name="temperature"></param>
		/// 
		private void SetLinTransformDataset(double newOffset, double newGain,
			UserId idUser, Guid guidResults, CalorimeterGainCalibrationMethod method,
			bool hiGain,
			AbsTime timeCalibrationStarted,
			DoubleEx temperature
			) {
			// Picks the offset path from the current type, then writes offset, gain and
			// calibration provenance as one locked group; method None is stored as null. Sending
			// to the instrument is left to the caller or to the linTransformData subscription.
			TAM4CalorimeterMeasurementType measurementType = this.CurrentMeasurementType;
			string path = null;
			switch (measurementType) {
				case TAM4CalorimeterMeasurementType.UNREGULATED:
				case TAM4CalorimeterMeasurementType.UNREGULATED_CORRECTED:
					path = "unregulated.offset";
					break;
				case TAM4CalorimeterMeasurementType.REGULATED:
				case TAM4CalorimeterMeasurementType.FIXDA:
				case TAM4CalorimeterMeasurementType.CONTROLLED:
				case TAM4CalorimeterMeasurementType.PLAIN:
					path = "feedback.offset";
					break;
			}
			if (path == null) {
				return;
			}

			DataSet _linTransformData = device.calorimeterData
				.getDataSet("persistentData.publicData.linTransformData");
			using (_linTransformData.Lock(3)) {
				_linTransformData.setFloat(path, newOffset);
				_linTransformData.setFloat("gain", newGain);
				_linTransformData.setString("guidUserLastCalibration",
					ConvertGuidToString(idUser.ToGuid()));
				_linTransformData.setString("guidResultsLastCalibration",
					ConvertGuidToString(guidResults));
				if (method == CalorimeterGainCalibrationMethod.None) {
					_linTransformData.setInteger("methodLastCalibration", null);
				} else {
					_linTransformData.setInteger("methodLastCalibration", (int)method);
				}
				_linTransformData.setBoolean("hiGainLastCalibration", hiGain);
				_linTransformData.SetTime("timeLastCalibration", timeCalibrationStarted);
				_linTransformData.setFloat("temperatureLastCalibration", temperature);
			}
		}

		/// <summary>
		/// Stores gain and offset without raising the pending flags or touching the filters, then
		/// transmits them.
		/// </summary>
		internal void SetGainAndOffset(double gain, double offset,
				UserId idUser, Guid guidResults,
				CalorimeterGainCalibrationMethod method,
				bool hiGain,
				AbsTime timeCalibrationStarted, DoubleEx temperature) {
			try {
				SetLinTransformDataset(offset, gain, idUser, guidResults,
					method, hiGain, timeCalibrationStarted, temperature);
				sendHeatflowCorrectionData();
			} catch (Exception e) {
				this.device.ActionFailure("Failed to set gain and offset.", e);
			}
		}

		/// <summary>
		/// Replaces any running resetter with a new one.
		/// </summary>
		public override void startAmplifierReset() {
			try {
				if (this.amplifierResetter != null) {
					this.amplifierResetter.stop();
					this.amplifierResetter = null;
				}
				this.amplifierResetter = new AmplifierResetter(this);
				this.amplifierResetter.start();
				this.device.AdvancedActionSuccess("Started amplifier reset.");
			} catch (Exception e) {
				this.device.AdvancedActionFailure("Failed to start amplifier reset.", e);
			}
		}

		public override void stopAmplifierReset() {
			try {
				if (this.amplifierResetter != null) {
					this.amplifierResetter.stop();
					this.amplifierResetter = null;
				}
				this.device.AdvancedActionSuccess("Stopped amplifier reset.");
			} catch (Exception e) {
				this.device.AdvancedActionFailure("Failed to stop amplifier reset.", e);
			}
		}

        /// <summary>
        /// RPC entry point that sets the regulator flag directly, without the reports made by
        /// PeltierRegulatorEnabled.
        /// </summary>
        public override void enableHeatsinkRegulation(bool enable) {
            this.peltierRegulator.Enable = enable;
        }

		internal bool HasHeatsinkDetector {
			get { return this.peltierRegulator.HasDetector; }
		}

		internal bool PeltierRegulatorEnabled {
			get { return this.peltierRegulator.Enable; }
			set {
				try {
					this.peltierRegulator.Enable = value;
					if (value) {
						this.device.ActionSuccess(
							"Enabled active heatsink control.");
					} else {
						this.device.ActionSuccess(
							"Disabled active heatsink control.");
					}
				} catch (Exception e) {
					if (value) {
						this.device.ActionFailure(
							"Failed to enable active heatsink control.", e);
					} else {
						this.device.ActionFailure(
							"Failed to disable active heatsink control.", e);
					}
				}
			}
		}

		/// <summary>
		/// The setter only stores the mode; it reaches the regulator through the
		/// peltierRegulationData change handler subscribed in initialize.
		/// </summary>
		internal PeltierMode PeltierRegulationMode {
			get {
				DataSet calData = this.device.CalData;
				DataSet settings = calData.getDataSet("persistentData.publicData.peltierRegulationData");
				return (PeltierMode)settings.getRawInteger("mode");
			}
			set {
				try {
					DataSet calData = this.device.CalData;
					DataSet settings = calData.getDataSet("persistentData.publicData.peltierRegulationData");
					settings.setInteger("mode", (int)value);
					this.device.ActionSuccess(string.Format("Active heatsink control mode to {0}.", value));
				} catch (Exception e) {
					this.device.ActionFailure("Failed to set active heatsink control mode.", e);
				}
			}
		}


		internal double PeltierUInputOffset {
			get {
				DataSet calData = this.device.CalData;
				DataSet settings = calData.getDataSet("persistentData.publicData.peltierRegulationData");
				return settings.getRawFloat("peltierUOffset");
			}
			set {
				try {
					DataSet calData = this.device.CalData;
					DataSet settings = calData.getDataSet("persistentData.publicData.peltierRegulationData");
					settings.setFloat("peltierUOffset", value);
					this.device.AdvancedActionSuccess(string.Format("Set heatsink uOffset to {0}V", value));
				} catch (Exception e) {
					this.device.AdvancedActionFailure("Failed to set heatink uOffset", e);
				}
			}
		}

		/// <summary>
		/// Works on metaPeltierRegulator3; the older metaPeltierRegulator only receives the peltier
		/// voltage in PeltierAD.
		/// </summary>
		internal bool MetaPeltierRegulatorEnabled {
			get { return this.metaPeltierRegulator3.Enabled; }
            set {
                try {
                    this.metaPeltierRegulator3.Enabled = value;
                    string desc = value ? "activated" : "deactivated";
                    this.device.AdvancedActionSuccess(
                        string.Format("Meta peltier regulator was {0}.", desc)
                        );
                } catch(Exception e) {
                    this.device.AdvancedActionFailure(
                        string.Format("Failed to {0} the meta peltier regulator.",
                            value ? "activate" : "deactivate"), e);
                }
            }
		}

		/// <summary>
		/// Mirrors the regulator's state into the volatile state data, then notifies the device
		/// implementation.
		/// </summary>
		internal void ReportMetaPeltierRegulatorEnabledChanged() {
			bool enable = this.metaPeltierRegulator3.Enabled;
			DataSet calData = device.CalData;
			calData.setBoolean(
				"volatileData.publicData.stateData.isRegulatingUPtOffset", enable);
			this.device.DeviceImpl.ReportMetaPeltierRegulatorEnabledChanged();
		}

        internal void ActivateMetaPeltierRegulator() {
            try {
                this.metaPeltierRegulator3.Enabled = true;
                this.device.AdvancedActionSuccess("Meta peltier regulator was activated.");
            } catch(Exception e) {
                this.device.AdvancedActionFailure("Failed to activate the meta peltier regulator.", e);
            }
        }

        internal void DeactivateMetaPeltierRegulator() {
            try {
                this.metaPeltierRegulator3.Enabled = false;
                this.device.AdvancedActionSuccess("Meta peltier regulator was deactivated.");

            } catch(Exception e) {
                this.device.AdvancedActionFailure("Failed to deactivate the meta peltier regulator.", e);
            }
        }

		internal void AddPeltierModeOverride(object context, PeltierMode mode) {
			this.peltierRegulator.AddModeOverride(context, mode);
		}

		internal void RemovePeltierModeOverride(object context) {
			this.peltierRegulator.RemoveModeOverride(context);
		}

        /// <summary>
        /// Returns the regulator's result; success is reported only when it activated, and failure
        /// only on an exception.
        /// </summary>
        internal bool ActivateHeatsinkRegulator() {
			try {
				bool ok = this.peltierRegulator.Activate();
				if (ok) {
					this.device.ActionSuccess("Active heatsink control was activated.");
				}
				return ok;
			} catch (Exception e) {
				this.device.ActionFailure("Failed to activate the active heatsink control", e);
				return false;
			}
        }
        
		internal void DeactivateHeatsinkRegulator() {
            try {
                this.peltierRegulator.Deactivate();
				this.device.ActionSuccess("Active heatsink control was deactivated");
            } catch (Exception e) {
				this.device.ActionFailure("Failed to deactivate the active heatsink control", e);
            }
        }

		/// <summary>
		/// These debug RPC entry points pass values straight to the peltier regulator without
		/// storing or reporting them.
		/// </summary>
		public override void dbgSetPeltierSeebeck(double seebeck) {
			this.peltierRegulator.dbgSetSeebeck(seebeck);
		}

		public override void dbgSetPeltierDTOverIDt(double DTOverIDt) {
			this.peltierRegulator.dbgSetDTOverIDt(DTOverIDt);
		}

		public override void dbgSetPeltierPlateau(double iPeltierPlateau) {
			this.peltierRegulator.dbgSetPeltierPlateau(iPeltierPlateau);
		}

		public override void dbgSetPeltierDurations(double durationWait, double durationMeasurement, double durationHeating) {
			this.peltierRegulator.dbgSetDurations(durationWait, durationMeasurement, durationHeating);
		}

		public override void dbgSetPeltierRegulationTau(double tau) {
			this.peltierRegulator.dbgSetRegulationTimeConstant(tau);
		}

		public override void dbgSetPeltierIntrinsicTau(double tau) {
			this.peltierRegulator.dbgSetIntrinsicTimeConstant(tau);
		}

		public override void dbgSetPeltierOffset(double iOffset) {
			this.peltierRegulator.dbgSetPeltierOffset(iOffset);
		}

		public override void dbgSetPeltierOutputOffset(double iOffset) {
			this.peltierRegulator.dbgSetPeltierOutputOffset(iOffset);
		}

		public override void dbgSetPeltierOutputISpan(double iSpan) {
			this.peltierRegulator.dbgSetPeltierOutputISpan(iSpan);
		}

		public override void dbgResetSlacker() {
			this.peltierRegulator.resetSlacker();
		}

		public override void dbgSetSlackerTau(double tau, double regTau, double corrTau) {
			this.peltierRegulator.setSlackerTimeConstants(tau, regTau, corrTau);
		}

		public override void dbgSetSlackerCorrection(double corr) {
			this.peltierRegulator.setSlackerCorrection(corr);
		}

		public override void dbgEnableSlackerRegulation(bool enable) {
			this.peltierRegulator.SlackerRegulationEnable = enable;
		}

		public override void dbgSetPeltierMethod(int method) {
			this.peltierRegulator.dbgSetMethod(method);
		}

		public override void dbgSetPeltierIntegralTau(double tau) {
			this.peltierRegulator.dbgSetIntegralTau(tau);
		}

		public override void dbgSetPeltierPIDTau(double tau) {
			this.peltierRegulator.dbgSetPIDTau(tau);
		}

		public override void StartFeedbackCalibration() {
		}

		internal void BraceForPeak(double approxDuration) {
			try {
				this.fuzzyPIDRegulator.hintFast(approxDuration);
				this.device.ActionSuccess("Bracing for peak");
			} catch (Exception e) {
				this.device.ActionFailure("Brace for peak failed.", e);
			}
		}

        internal void HintHeaterOutput(HeaterId heater, double power) {
            this.heaterGainSelector.HintOutput(heater, power);
        }

		/// <summary>
		/// Swaps reporters under the clientSponsor lock and completes the old one with duration 0
		/// outside the lock, so a listener replaced by a new pulse is still notified and
		/// unregistered.
		/// </summary>
		private void SetHeaterPulseCompletedReporter(HeaterPulseCompletedReporter reporter) {
			HeaterPulseCompletedReporter oldReporter;
			lock(this.clientSponsor) {
				oldReporter = heaterPulseCompletedReporter;
				heaterPulseCompletedReporter = reporter;
			}
			if (oldReporter != null) {
				oldReporter.ReportHeaterPulseComplete(.0);
			}
		}

		/// <summary>
		/// Optionally braces the fuzzy regulator, records the pulse in calibrationData, installs a
		/// completion reporter and hints the heater gain selector, then starts the pulse on the
		/// instrument and predicts the delivered power for the report. An undefined duration runs
		/// the pulse with 1e10 s and leaves no estimated end.
		/// </summary>
		internal void StartHeaterPulse(HeaterId heater, double power, 
				DoubleEx duration, bool brace, HeaterPulseCompletedListener completionListener) {
			try {
				if (brace) {
					// Bracing with an undefined duration passes 0.
					double maxTime = 0.0;
					if (duration.Valid) {
						maxTime = duration.Value;
					}
					this.fuzzyPIDRegulator.hintFast(maxTime);
				}
				// Storing the calibration heater under heaterData can trigger HeaterDataListener,
				// which resends heater assignments with this heater before Calibrate.
				device.calorimeterData.setInteger("persistentData.publicData.heaterData.calibrationHeater",
					 (int) heater);

				DataSet calCtl = device.calorimeterData
					.getDataSet("persistentData.publicData.calibrationData");
				using (calCtl.Lock(3)) {
					calCtl.setFloat("duration", duration);
					calCtl.setFloat("power", power);
					calCtl.setInteger("heater", (int)heater);
				}

				if (completionListener != null) {
					this.SetHeaterPulseCompletedReporter(new HeaterPulseCompletedReporter(
							this, heater, power, completionListener));
				} else {
					this.SetHeaterPulseCompletedReporter(null);
				}

				this.HintHeaterOutput(heater, power);
				this.currentRequestedPulseOutput = power;
				this.currentRequestedPulseHeater = heater;
				double d;
				if (duration.Valid) {
					d = duration.Value;
				} else {
					d = 10000000000.0;
				}
				this.calorimeterRPC.Calibrate(power, d);

				if (duration.Valid) {
					this.estTimeEndHeaterPulse = AbsTime.FromDouble(
						AbsTime.Now.ToDouble() + duration.Value);
					this.hasEstTimeEndHeaterPulse = true;
				} else {
					this.hasEstTimeEndHeaterPulse = false;
				}
				int indexHeater = HeaterIdToIndex(heater);
				// Predicted gain is used because so far the gain selector has only been hinted and
				// has reported no gain for this power; in feedback modes the prediction is
				// undefined and shows as Unknown.
				DoubleEx outputPower = CalculateWouldBeOutput(indexHeater, 
					power, false); // Because we've hinted...
				string name = "Unknown";
				switch (heater) {
					case HeaterId.INTERNAL_A:
						name = "side A, internal";
						break;
					case HeaterId.EXTERNAL_A:
						name = "side A, external";
						break;
					case HeaterId.INTERNAL_B:
						name = "side B, internal";
						break;
					case HeaterId.EXTERNAL_B:
						name = "side B, external";
						break;
					case HeaterId.EXTERNAL:
						name = "the external heater";
						break;
				}
				device.ActionSuccess(String.Format(
					"Heater pulse started on {0}. Requested power: {1} W, predicted power: {2} W, " +
						"duration: {3} s, braceForPeak: {4}",
					name, power,
					(outputPower.Valid) ? outputPower.Value.ToString() : "Unknown", 
					duration, brace));
			} catch (Exception e) {
				this.device.ActionFailure("Failed to start heater pulse.", e);
			}
		}

		/// <summary>
		/// RPC entry point with no completion listener; the double duration becomes a defined
		/// DoubleEx.
		/// </summary>
		public override void startStaticCalibration(int heater, double power, double duration, bool brace) {
            this.StartHeaterPulse((HeaterId)heater, power, duration, brace, null);
 		}

		/// <summary>
		/// Sends a calibrate with zero power and zero duration to stop the pulse.
		/// </summary>
		public override void abortStaticCalibration() {
			try {
				this.calorimeterRPC.Calibrate(0.0, 0.0);
				this.device.ActionSuccess(string.Format("Heater pulse aborted"));
			} catch (Exception e) {
				this.device.ActionFailure("Failed to abort heater pulse.", e);
			}
		}

		/// <summary>
		/// Predicts delivered power in the unregulated types only, reproducing the instrument's
		/// steps: the gain is truncated to a multiple of 1/4095, and the current to a step of the
		/// reference current, before power = I²R. Feedback types return undefined.
		/// </summary>
		internal DoubleEx CalculateWouldBeOutput(int indexHeater, double output, bool useCurrentGain) {

			TAM4CalorimeterMeasurementType measurementType = CurrentMeasurementType;
			switch (measurementType) {
				case TAM4CalorimeterMeasurementType.REGULATED:
				case TAM4CalorimeterMeasurementType.FIXDA:
				case TAM4CalorimeterMeasurementType.CONTROLLED:
				case TAM4CalorimeterMeasurementType.PLAIN:
					return DoubleEx.Undefined;
			}

			HeaterParameters pars = heaterParameters[indexHeater];
			AbsTime now = AbsTime.Now;
			double heaterResistance = pars.resistance.getCorrectedConstant(now);
			double heaterCurrentReference = pars.currentReference.getCorrectedConstant(now);
			
			double heaterGain;
            if (useCurrentGain) {
                heaterGain = this.heaterGainSelector.GetCurrentGain(indexHeater);
            } else {
                // We don't have any feedback yet, predict the gain ourselves.
                heaterGain = this.heaterGainSelector.PredictGain(indexHeater, output);
            }
			
			// Example: gain 0.5 gives raw 2047 and 0.49988. 0.01 W into 100 Ω needs 0.01 A. A 0.05
			// A reference gives 0.024994 A, the ratio 0.40010 truncates to 26220, and the result
			// is about 0.0099998 W.
			int rawGain = (int) (heaterGain * 4095);
			double reconGain = rawGain/4095.0; // Be absolutely sure!
			double requiredCurrent = System.Math.Sqrt(output / heaterResistance);
			
			double refCurrent = heaterCurrentReference * reconGain;

	        // Round to nearest rawCurrent value
	        double rawCurrent = requiredCurrent / refCurrent;
	        // Clamping to 1.0 caps the request at the full reference current; 1.0 × 65536 is above
	        // the largest code and is cut back to 65535.
	        rawCurrent = DoubleUtilities.clamp(rawCurrent,0,1.0);
	        int rawCurVal = (int) (rawCurrent * 65536.0);
        	if(rawCurVal>65535){
        		rawCurVal = 65535;
        	}
        	double reconCur = rawCurVal/65535.0; // Be absolutely sure!
			double current = refCurrent * reconCur;
        	
			double power = current * current * heaterResistance;
			return power;
		}

		
		/// <summary>
		/// Predicts the current pulse's heat flow with the selector's current gain: positive for
		/// side A, negated for side B, and undefined for the external heater, before any pulse, or
		/// in feedback types.
		/// </summary>
		internal DoubleEx GetCurrentHeaterOutput() {
			DoubleEx currentRequestedPulseOutput = this.currentRequestedPulseOutput;
			HeaterId currentRequestedPulseHeater = this.currentRequestedPulseHeater;
			if (!currentRequestedPulseOutput.Valid) {
				// Small race condition, leads to wrong heat flow
				return DoubleEx.Undefined;
			}
			int indexHeater = HeaterIdToIndex(currentRequestedPulseHeater);
			DoubleEx heatflow = 0.0;
			switch (currentRequestedPulseHeater) {
				case HeaterId.INTERNAL_A:
				case HeaterId.EXTERNAL_A:
					heatflow = CalculateWouldBeOutput(indexHeater,
						currentRequestedPulseOutput.Value,
						true);
					break;
				case HeaterId.INTERNAL_B:
				case HeaterId.EXTERNAL_B:
					DoubleEx p = CalculateWouldBeOutput(indexHeater,
						currentRequestedPulseOutput.Value,
						true);
					heatflow = p.Valid ? -p.Value : DoubleEx.Undefined;
					break;
				case HeaterId.EXTERNAL:
					return DoubleEx.Undefined;
			}
			return heatflow;
		}

		/// <summary>
		/// Predicts power for a heater only if it carries the current pulse, using predicted rather
		/// than current gain; other indexes give undefined.
		/// </summary>
		internal DoubleEx GetActualHeaterOutput(int indexHeater) {
			DoubleEx currentRequestedPulseOutput = this.currentRequestedPulseOutput;
			HeaterId currentRequestedPulseHeater = this.currentRequestedPulseHeater;
			if (!currentRequestedPulseOutput.Valid) {
				// Small race condition, leads to wrong heat flow
				return DoubleEx.Undefined;
			}
			int pulseHeaterIndex = HeaterIdToIndex(currentRequestedPulseHeater);
			if (indexHeater != pulseHeaterIndex) {
				return DoubleEx.Undefined;
			}
			return CalculateWouldBeOutput(indexHeater,
				currentRequestedPulseOutput.Value,
				false);
		}

		public override void resetAmpouleTemperatureEstimator(bool fullyStable) {
			try {
				ampouleTemperatureEstimator.reset(fullyStable);
				device.ActionSuccess(
					string.Format("Ampoule temperature estimator was reset. " +
						"fullyStable: {0}", fullyStable));
			} catch (Exception e) {
				device.ActionFailure(
					"Failed to reset ampoule temperature estimator.", e);
			}
		}

		public override void StartLaplaceCalibration(int nSamples, double power) {
		}

		public override void StartAdvancedLaplaceCalibration(int nSamples, double power, int size,
				int heaterDelay, float minTau, float maxTau) {
		}

		public override void StartSecondOrderLaplaceCalibration(int nSamples, double power,
				int size1, float minTau1, float maxTau1, int size2, float minTau2, float maxTau2) {
		}

		public override void StartRegulationCalibration() {
		}

		public override void StartSilentRegulationCalibration() {
		}

		public override void StartTestCalibration() {
		}

		/// <summary>
		/// Spins the calling thread for about 10 s of absolute time without yielding.
		/// </summary>
		public override void Test() {
			double start = AbsTime.GetDoubleAbsoluteTime();
			do {
			} while (AbsTime.GetDoubleAbsoluteTime() - start < 10.0);

		}

		public override void LoadLaplace(string name) {
		}

		/// <summary>
		/// RC filters are retuned in place, and any other type except a window filter is returned
		/// unchanged. A window filter is replaced by a new one when its width differs, so callers
		/// must store the returned filter.
		/// </summary>
		private Filter SetFilterTimeConstant(Filter filter, double timeConstant) {
			if (filter is RCFilter) {
				((RCFilter)filter).TimeConstant = timeConstant;
			} else if (filter is TwinRCFilter) {
				((TwinRCFilter)filter).TimeConstant = timeConstant;
			} else if (filter is WindowFilter) {
				WindowFilter window = (WindowFilter)filter;
				if (window.WindowWidth != timeConstant) {
					filter = new WindowFilter(timeConstant);			
				}
			}
			return filter;
		}

		/// <summary>
		/// Reads all four time constants in one locked read, then applies them; both feedback
		/// filters get the same constant.
		/// </summary>
		internal void UpdateFilters() {
			double rawFilterTC;
			double rawDynCorrDiffTC;
			double rawCorrFilterTC;
			double feedbackTC;

			DataSet calorimeterData = this.device.calorimeterData;
			DataSet filterSettings = calorimeterData.getDataSet("persistentData.publicData.filterData");

			using (filterSettings.Lock(1)) {
				rawFilterTC = filterSettings.getRawFloat("rawTimeconstant");
				rawDynCorrDiffTC = filterSettings.getRawFloat("rawCorrDiffTimeconstant");
				rawCorrFilterTC = filterSettings.getRawFloat("rawCorrTimeconstant");
				feedbackTC = filterSettings.getRawFloat("feedbackTimeconstant");
			}
			this.rawFilter.setTimeConstant(rawFilterTC);
			this.corrFilter.setTimeConstant(rawCorrFilterTC);
			this.feedbackFilter = this.SetFilterTimeConstant(this.feedbackFilter,
				feedbackTC);
			this.dynCorrFeedbackFilter = this.SetFilterTimeConstant(this.dynCorrFeedbackFilter,
				feedbackTC);
			this.rawDynamicCorrectorDifferentiator.setTimeConstant(rawDynCorrDiffTC);
		}

		/// <summary>
		/// The setter stores the value, marks it as user-modified and reapplies all filters.
		/// </summary>
		internal double RawDynamicCorrectorDifferentiatorTimeconstant {
			get {
				DataSet calorimeterData = this.device.calorimeterData;
				DataSet filterSettings = calorimeterData.getDataSet("persistentData.publicData.filterData");
				return filterSettings.getRawFloat("rawCorrDiffTimeconstant");
			}
			set {
				try {
					DataSet calorimeterData = this.device.calorimeterData;
					DataSet filterSettings = calorimeterData.getDataSet("persistentData.publicData.filterData");
					filterSettings.setFloat("rawCorrDiffTimeconstant", value);
					filterSettings.FlagUserModified("rawCorrDiffTimeconstant");
					UpdateFilters();
					this.device.ActionSuccess(String.Format("Time constant of raw dynamic correction differentiator was set to {0}s", value));
				} catch (Exception e) {
					this.device.ActionFailure(String.Format("Failed to set time constant of raw dynamic correction differentiator to {0}s", value), e);
				}
			}
		}

        /// <summary>
        /// Stores three constants in one locked write, marks only rawCorrTimeconstant as
        /// user-modified and reapplies the filters; success is not reported.
        /// </summary>
        public override void SetFilters(double rawTimeConstant, double rawCorrTimeConstant, double feedbackTimeConstant) {
			try {
                DataSet calorimeterData = this.device.calorimeterData;
                DataSet filterSettings = calorimeterData.getDataSet("persistentData.publicData.filterData");

                using (filterSettings.Lock(3)) {
                    filterSettings.setFloat("rawTimeconstant", rawTimeConstant);
                    filterSettings.setFloat("rawCorrTimeconstant", rawCorrTimeConstant);
                    filterSettings.setFloat("feedbackTimeconstant", feedbackTimeConstant);
                    filterSettings.FlagUserModified("rawCorrTimeconstant");
                }

                UpdateFilters();
            } catch (Exception e) {
                this.device.ActionFailure("Failed to set filters.", e);
            }
        }

		internal void BeginFitFeedbackBaseline() {
			this.fuzzyPIDRegulator.BeginBaselineFit();
		}

		internal FeedbackBaseline EndFitFeedbackBaseline(
			FeedbackBaselineFitMethod method,
			bool zeroPMeasured, bool modelHeatsink) {
			return this.fuzzyPIDRegulator.EndBaselineFit(method, zeroPMeasured, modelHeatsink);
		}

		internal void SetFeedbackAgitation(double agitation, FeedbackBaseline baseline) {
			this.fuzzyPIDRegulator.SetAgitation(agitation, baseline);
		}

		internal void SetFeedbackBaseline(FeedbackBaseline baseline) {
			this.fuzzyPIDRegulator.SetPureBaseline(baseline);
		}

		#region TemperatureChangeListener Members

		/// <summary>
		/// Called for each raw sample from TwinRaw with instrument time; it resends AD data and
		/// heater constants when their monitors call for it, and each send records the new
		/// temperature.
		/// </summary>
		private void pollTemperatureChange(double time) {
			double temp = getTemperature(AbsTime.Undefined);
			if (this.adResendMonitor.shouldResend(time, temp)) {
				this.sendADData();
			}
			if (this.heaterResendMonitor.shouldResend(time, temp)) {
				this.sendHeaterData();
			}
		}
		#endregion

		/// <summary>
		/// Reloads every peltier parameter from the data set on any change, whichever value
		/// changed.
		/// </summary>
		private void PeltierRegulatorParameters_ValueChanged(object source, ValueChangedEventArgs e) {
			DataSet calData = this.device.CalData;
			DataSet settings = calData.getDataSet("persistentData.publicData.peltierRegulationData");
			this.peltierRegulator.updateRegulationParameters(settings);
		}

		/// <summary>
		/// Forwards each bath temperature to the peltier regulator, any running temperature
		/// dynamics calibrator and the ampoule estimator. The calibrator field is read into a local
		/// once, so the check and the call see the same object.
		/// </summary>
		internal void Thermostat_TemperatureInflowReport(AbsTime time, double temperature) {
			this.peltierRegulator.InputBathTemperature(time, temperature);
			TemperatureDynamicsCalibrator calibrator = this.temperatureDynamicsCalibrator;
			if (calibrator != null) {
				calibrator.InputBathTemperature(time, temperature);
			}
			this.ampouleTemperatureEstimator.InputBathTemperature(time, temperature);
		}

		/// <summary>
		/// Each of these data-set subscribers forwards any change of its values to one send method
		/// of the owner.
		/// </summary>
		private class FuzzyRegulationDataListener : ValueSubscriberAdapter {
			private CalorimeterSupervisorServer owner;

			internal FuzzyRegulationDataListener(CalorimeterSupervisorServer owner) {
				this.owner = owner;
			}

			public override void valueChanged(Value value, ValueChange change, AbsTime time) {
				owner.setFuzzyParameters();
			}
		}

		private class RegulationDataListener : ValueSubscriberAdapter {
			private CalorimeterSupervisorServer owner;

			internal RegulationDataListener(CalorimeterSupervisorServer owner) {
				this.owner = owner;
			}

			/// <summary>
			/// Clears the cached measurement type before resending, since measurementType is one of
			/// the values this listener watches.
			/// </summary>
			public override void valueChanged(Value value, ValueChange change, AbsTime time) {
				owner.hasCachedMeasurementType = false;
				owner.sendRegulationData();
			}
		}

		private class ADDataListener : ValueSubscriberAdapter {
			private CalorimeterSupervisorServer owner;

			internal ADDataListener(CalorimeterSupervisorServer owner) {
				this.owner = owner;
			}

			public override void valueChanged(Value value, ValueChange change, AbsTime time) {
				owner.sendADData();
			}
		}

		private class HeaterDataListener : ValueSubscriberAdapter {
			private CalorimeterSupervisorServer owner;

			internal HeaterDataListener(CalorimeterSupervisorServer owner) {
				this.owner = owner;
			}

			public override void valueChanged(Value value, ValueChange change, AbsTime time) {
				owner.sendHeaterData();
			}
		}

		private class HeaterAdDataListener : ValueSubscriberAdapter {
			private CalorimeterSupervisorServer owner;

			internal HeaterAdDataListener(CalorimeterSupervisorServer owner) {
				this.owner = owner;
			}

			public override void valueChanged(Value value, ValueChange change, AbsTime time) {
				owner.sendHeaterADData();
			}
		}

		private class HeatflowCorrListener : ValueSubscriberAdapter {
			private CalorimeterSupervisorServer owner;

			internal HeatflowCorrListener(CalorimeterSupervisorServer owner) {
				this.owner = owner;
			}

			public override void valueChanged(Value value, ValueChange change, AbsTime time) {
				owner.sendHeatflowCorrectionData();
			}
		}

		/// <summary>
		/// Receives the instrument's callbacks. Data callbacks convert instrument time to absolute
		/// time, append to the device histories and feed the regulators and estimators, and most
		/// return at once until enableReceive is set. Configuration echo callbacks are empty except
		/// those that track pulse state, confirm the heatflow offset and pass peltier output on.
		/// </summary>
		private class CalorimeterListener : TAM4CalorimeterListener {
			private bool hasDoneHackReset = !HackResetEnabled;
			private CalorimeterSupervisorServer owner;
			private double lastRaw;
			private bool hasLastRaw;
			private bool shouldHackReset;
			private bool hasTimeHackReset;
			private double timeHackReset = 0.0;
			private bool wasOutOfRange;
			internal CalorimeterListener(CalorimeterSupervisorServer owner) {
				this.owner = owner;
				// Instruments reporting an RPC version below this threshold get the one-time AD
				// reset in TwinRaw.
				if (owner.calorimeterRPC.getExtensiveRPCInfo().version < 65568) {
					this.shouldHackReset = true;
				}
			}

			/// <summary>
			/// True within 3 s after the last CalibrationLump, whose chunk samples then cover the
			/// history. With a chunk at 100 s, a sample at 102.5 s is skipped and one at 103 s is
			/// appended.
			/// </summary>
			private bool isChunkBetter(double time) {
				if (!owner.hasTimeLastChunkReport) {
					return false;
				}
				return time < owner.timeLastChunkReport + 3.0;
			}

			public void SetRegulationHeaterCallback(double _time, int counterHeater, int regHeater, int calibrationHeater, double counterPower) {
			}
			public void SetRegulationMethodCallback(double _time, int method, double data1, double data2, double data3) {
			}
			public virtual void SetRegulationQualityFilterCallback(double _time, double tau, double maxFilterTau) {
			}
			public virtual void SetHeaterLaplaceTransformCallback(double _time, int laplaceTableLength,
				int heaterDelay, float minTau, float maxTau) {
			}
			public virtual void SetLaplaceTimingCallback(double _time, int impulseLength, int regulationTimeOffset) {
			}
			/// <summary>
			/// Marks a pulse as running when a non-zero power is confirmed, and as stopped on zero.
			/// </summary>
			public void CalibrateCallback(double _time, double power, double time) {
				owner.device.calorimeterData.setBoolean("volatileData.publicData.stateData.isPerformingHeaterPulse", power != 0.0);
			}
			public void ResetIntegralCallback(double _time) { }
			public void SetHeaterFeedbackMUXCallback(double _time, int point, bool negate) { }
			public void SetADCoefficientsCallback(double _time, double adOffset, double uToP) { }
			/// <summary>
			/// The instrument has confirmed a heatflow correction: the pending local offset takes
			/// effect and samples flow again.
			/// </summary>
			public void SetHeatflowCorrectionCallback(double _time, double gain, double offset) { 
				using (TrackedMonitorLock _lock = owner.linTransformSyncRoot.Lock()) {
					owner.localHeatflowOffset = owner.pendingLocalHeatflowOffset;
					owner.isHeatflowCorrectionCallbackPending = false;
				}
			}
			public void SetSingleHeaterADConstantsCallback(double _time, int indexHeater, double uRefHeaterFeedback, double rRefHeaterFeedback) { }
			public virtual void SetHeaterDAConstantsCallback(double _time, int heater, double resistance, double currentReference) { }
            public virtual void SetHeaterGainAndOffsetCallback(double _time, int heater, double gain, double offset) { }
            public virtual void SetDifferentialMeasurementCallback(double _time, 
				bool useDifferentialMeasurement) { }
			public virtual void SetTwinAdGainCallback(double _time, bool hiGain, double gain, double adAdditionalOffset) {}
			public void SetDAOutputOverrideCallback(double _time, int heater, double da) { }
			/// <summary>
			/// The three cooler DA callbacks pass the instrument's peltier output and enable state
			/// on to the peltier regulator.
			/// </summary>
			public void setCoolerDACallback(double time, float value) {
				owner.peltierRegulator.peltierOutputCallback(time, value);
			}
			public virtual void enableCoolerDACallback(double time, bool enable) {
				owner.peltierRegulator.peltierOutputEnableCallback(time, enable);
			}
			public void SetCoolerRegDACallback(double time, float value) {
				owner.peltierRegulator.PeltierRegOutputCallback(time, value);
			}
			public void Clear7568DACallback(double _time)  { }
			public void Set7849DACallback(double _time, int heater, double value) { }
			public void ResetADCallback(double _time, bool fullReset) { }
			public void SetBitMuxCallback(double _time, int value) { }

			/// <summary>
			/// Main raw-sample path. It records the raw AD, waits out the short circuit, runs the
			/// one-time AD reset, corrects and filters the signal, and reports it in the
			/// unregulated types. It then feeds the ampoule estimator, the gain calibration
			/// supervisor and the fuzzy regulator, and polls temperature and the peltier regulator.
			/// </summary>
			public void TwinRaw(double time, double ad, double power, double heat) {
                if (!owner.enableReceive) {
                    return;
                }
				owner.calorimeterRPC.updatePresent(time);
                AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);

				if (!Double.IsNaN(ad)) {
					this.owner.device.rawADHistory.Append(absTime, ad);
				}
				
				if (owner.gainSelector.IsShortCircuiting) {
					// During initial shortcircuit procedure
					// we gonna wait for the chunk,
					// thus achieving stability
					// due to better timing.
					return;
				}
				
				// Sets a deadline 10 s after the first sample that gets here and issues a full AD
				// reset on the first sample past it, once.
				if (!hasDoneHackReset && shouldHackReset) {
					if (!hasTimeHackReset) {
						timeHackReset = time + 10;
						hasTimeHackReset = true;
					}
					if (time > timeHackReset) { // Give the system some time to initialize
						hasDoneHackReset = true;
						this.owner.calorimeterRPC.ResetAD(true);
					}
				}

				// The dynamic correction runs before the pending check, so the corrector's state
				// advances even for samples that are then dropped.
				double potentiallyCorrectedSignal = owner.rawDynamicCorrector
					.correctAbsolute(power, time);
				double filteredSignal, corrChangeFilteredSignal;
				// Samples are dropped while a new correction or offset is pending, so filtered
				// values are not built from a mix of old and new correction.
				using (TrackedMonitorLock _lock = owner.linTransformSyncRoot.Lock()) {
					if (owner.isHeatflowCorrectionCallbackPending
							|| owner.isUpdatingOffset) {
						return;
					}
					filteredSignal = owner.rawFilter.filterAbsolute(power, time);
					corrChangeFilteredSignal = Double.NaN;
					if (!Double.IsNaN(potentiallyCorrectedSignal)) {
						corrChangeFilteredSignal = owner.corrFilter.filterAbsolute(
							potentiallyCorrectedSignal, time);
					}
				}
				TAM4CalorimeterMeasurementType measurementType = this.owner.CurrentMeasurementType;

				// Do filtering here and add to history
				try {
					owner.device.filtPHistory.Append(absTime, filteredSignal);
					if (!Double.IsNaN(potentiallyCorrectedSignal)) {
						owner.device.corrPHistory.Append(absTime,
							potentiallyCorrectedSignal);
						owner.device.filtCorrPHistory.Append(absTime,
							corrChangeFilteredSignal);
					}
					// Only the two unregulated types report from here; the feedback types report
					// from Regulation.
					switch (measurementType) {
						case TAM4CalorimeterMeasurementType.UNREGULATED:
							double rawSignal = filteredSignal;
							owner.ReportSignal(time, rawSignal);
							break;
						case TAM4CalorimeterMeasurementType.UNREGULATED_CORRECTED:
							if (!Double.IsNaN(corrChangeFilteredSignal)) {
								double corrSignal = corrChangeFilteredSignal;
								owner.ReportSignal(time, corrSignal);
							}
							break;

					}
				} catch (RPCException) {
				} catch(DataSetException e) {
					Unexpected.exception(e);
				}
				if (!isChunkBetter(time)) {
					owner.device.rawSignalHistory.Append(absTime, power);
				}

				// Converts power back to differential voltage through uToP at the sample time, for
				// the estimator.
				double uToP = owner.uToPConstant.getCorrectedConstant(absTime);
				double diffUOut = power / uToP;
				owner.ampouleTemperatureEstimator.inputDifferentialSignal(time, diffUOut);
				// Should we use time or absTime (opposite signs)?
			        double gain = owner.gainSelector.ApproximateGain;
			        // Example: ad 0.6 with an approximate gain of 100 gives 0.1 × 5 / 100 = 0.005.
			        double adOutCorrRead = (ad-0.5)*5.0/gain;
			        owner.gainCalibrationSupervisor.InputDiffReadout(time, adOutCorrRead);
				
				// lastRaw and hasLastRaw record that a raw sample has arrived; Regulation waits
				// for that before running the feedback dynamic correction.
				owner.fuzzyPIDRegulator.InputRaw(time, power);
				this.lastRaw = power;
				this.hasLastRaw = true;
				owner.pollTemperatureChange(time);
				owner.peltierRegulator.poll(time);
			}
			
			/// <summary>
			/// Per-side raw path. After the same guards as TwinRaw, it records both powers,
			/// converts them to voltages with uToP, and feeds the estimator and the peltier
			/// regulator with an out-of-range flag.
			/// </summary>
			public void TwinSeparateRaw(double _time, double powerA, double powerB) {

                if (!owner.enableReceive) {
                    return;
                }
                AbsTime absTime = owner.calorimeterRPC.toAbsTime(_time);

				if (owner.gainSelector.IsShortCircuiting) {
					// During initial shortcircuit procedure
					// we gonna wait for the chunk,
					// thus achieving stability
					// due to better timing.
					return;
				}
				using (owner.linTransformSyncRoot.Lock()) {
					if (owner.isHeatflowCorrectionCallbackPending
							|| owner.isUpdatingOffset) {
						return;
					}
				}
				
				owner.device.rawSignalAHistory.Append(absTime, powerA);
				owner.device.rawSignalBHistory.Append(absTime, powerB);
				BooleanEx outOfRange = owner.gainSelector.IsSeparateOutOfRange;
				// An undefined out-of-range reading repeats the last known state, which starts as
				// false.
				bool isOutOfRange = outOfRange.Valid ? outOfRange.Value : this.wasOutOfRange ;
				this.wasOutOfRange = isOutOfRange;

				double uToP = owner.uToPConstant.getCorrectedConstant(absTime);
				double uOutA = powerA / uToP;
				double uOutB = powerB / uToP;
				owner.ampouleTemperatureEstimator.inputNonDifferentialSignal(
						_time, uOutA, uOutB, isOutOfRange);
				owner.device.uRawBHistory.Append(absTime, uOutB);
                owner.peltierRegulator.InputNonDifferentialSignal(absTime, uOutA, uOutB,
	                isOutOfRange);
			}

			public void TwinHeaterFeedback(double time, double ad) {
                if (!owner.enableReceive) {
                    return;
                }
                AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);
				owner.device.heaterTPHistory.Append(absTime, ad);
			}

			/// <summary>
			/// Feedback path. It removes the local heatflow offset from the instrument's corrected
			/// feedback, filters it and reports it in the feedback types. After the first raw
			/// sample it also produces a dynamically corrected and filtered version. The pending
			/// check is repeated before filtering because the lock is released in between.
			/// </summary>
			public void Regulation(double time, double da, double outputPower, double regulationInput,
					double correctedFeedback) {

                if (!owner.enableReceive) {
                    return;
                }
                AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);

				double rawSignal;
				using (owner.linTransformSyncRoot.Lock()) {
					if (owner.isHeatflowCorrectionCallbackPending
							|| owner.isUpdatingOffset) {
						return;
					}
				}
				// Example: corrected feedback of 0.0025 W with a local offset of 0.0005 W gives
				// 0.0020 W.
				rawSignal = correctedFeedback  - owner.localHeatflowOffset; 
				double filteredSignal;
				using (owner.linTransformSyncRoot.Lock()) {
					if (owner.isHeatflowCorrectionCallbackPending
							|| owner.isUpdatingOffset) {
						return;
					}
					filteredSignal = owner.feedbackFilter.filterAbsolute(rawSignal, time);
				}
				try {
					owner.device.filtFeedbackHistory.Append(absTime, filteredSignal);
					TAM4CalorimeterMeasurementType measurementType = this.owner.CurrentMeasurementType;
					switch (measurementType) {
						case TAM4CalorimeterMeasurementType.REGULATED:
						case TAM4CalorimeterMeasurementType.FIXDA:
						case TAM4CalorimeterMeasurementType.CONTROLLED:
						case TAM4CalorimeterMeasurementType.PLAIN:
							double corrSignal = filteredSignal;
							owner.ReportSignal(time, corrSignal);
							break;
					}
				} catch (RPCException) {
				} catch (DataSetException e) {
					Unexpected.exception(e);
				}

				if (hasLastRaw) {
					double dynCorrSignal = owner.feedbackDynamicCorrector.
						correctAbsolute	(rawSignal, time);
					double filtDynCorrSignal = Double.NaN;
					if (!Double.IsNaN(dynCorrSignal)) {
						filtDynCorrSignal = owner.dynCorrFeedbackFilter.filterAbsolute(
							dynCorrSignal, time);
					}
					try {
						if (!Double.IsNaN(dynCorrSignal)) {
							owner.device.dynCorrFeedbackHistory.Append(absTime, 
								dynCorrSignal);
							owner.device.filtDynCorrFeedbackHistory.Append(absTime, 
								filtDynCorrSignal);
						}
					} catch (RPCException e) {
						Unexpected.exception(e);
					}

				}
				owner.device.feedbackDAHistory.Append(absTime, da);
				owner.device.feedbackSignalHistory.Append(absTime, rawSignal);
			}

			/// <summary>
			/// Feeds the instrument's PID state to the fuzzy regulator and records the target.
			/// </summary>
			public void RegulationPIDState(double time, double p, double i, double d, double pOutput, double iOutput, double target) {
                if (!owner.enableReceive) {
                    return;
                }
                AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);
                owner.fuzzyPIDRegulator.InputPIDState(time,
                    p, i, d, pOutput, iOutput, target);
                owner.device.targetPHistory.Append(absTime, target);
            }

            public void RegulationQuality(double time, double mean, double stdDev, double errorGain) {
            }

			/// <summary>
			/// A NaN or infinite value marks a break in the history instead of being appended.
			/// </summary>
			private void AddToHistory(DelayedAppender dest, AbsTime time, float val) {
				if (Single.IsInfinity(val) || Single.IsNaN(val)) {
					dest.Break();
					return;
				}
				dest.Append(time, val);
			}

			/// <summary>
			/// The nine readings go to heaterMeasureHistories 0 to 8 in parameter order.
			/// </summary>
			public void HeaterMeasurement(double time, float uAInternal, float uAExternal,  
				float uBInternal, float uBExternal, float uX,
                float iRefA, float iRefB, float iRefX, 
                float uRef) {
                if (!owner.enableReceive) {
                    return;
                }
				AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);
				AddToHistory(owner.device.heaterMeasureHistories[0], absTime, uAInternal);
				AddToHistory(owner.device.heaterMeasureHistories[1], absTime, uAExternal);
				AddToHistory(owner.device.heaterMeasureHistories[2], absTime, uBInternal);
				AddToHistory(owner.device.heaterMeasureHistories[3], absTime, uBExternal);
				AddToHistory(owner.device.heaterMeasureHistories[4], absTime, uX);
				AddToHistory(owner.device.heaterMeasureHistories[5], absTime, iRefA);
				AddToHistory(owner.device.heaterMeasureHistories[6], absTime, iRefB);
				AddToHistory(owner.device.heaterMeasureHistories[7], absTime, iRefX);
				AddToHistory(owner.device.heaterMeasureHistories[8], absTime, uRef);
			}

			/// <summary>
			/// The regulators receive uPeltier even when NaN or infinite; only the history filters
			/// such values out.
			/// </summary>
			public void PeltierAD(double time, float uPeltier) {
                if (!owner.enableReceive) {
                    return;
                }
                AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);
                owner.peltierRegulator.inputPeltierAD(time, uPeltier);
                owner.metaPeltierRegulator.InputUPeltier(absTime, uPeltier);
				if (!Double.IsNaN(uPeltier) && !Double.IsInfinity(uPeltier)) {
					owner.device.uPeltierHistory.Append(absTime, (double)uPeltier);
				}
			}

			/// <summary>
			/// Records the sensor voltage and, when its conversion is valid, the pressure; an
			/// invalid voltage records neither. AmpoulePressureSensorAD does the same with the
			/// ampoule monitor.
			/// </summary>
			public void PressureSensorAD(double time, float uPressureSensor) {
                if (!owner.enableReceive) {
                    return;
                }
                AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);
				if (DoubleUtilities.IsValid(uPressureSensor)) {
					owner.device.uPressureSensorHistory.Append(absTime, (double)uPressureSensor);
					double pressure = owner.pressureDataMonitor.ConvertVoltageToPressure(uPressureSensor);
					if (DoubleUtilities.IsValid(pressure)) {
						owner.device.pressureHistory.Append(absTime, pressure);
					}
				}
			}

			public void AmpoulePressureSensorAD(double time, float uPressureSensor) {
                if (!owner.enableReceive) {
                    return;
                }
                AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);
				if (DoubleUtilities.IsValid(uPressureSensor)) {
					owner.device.uAmpoulePressureSensorHistory.Append(absTime,
						(double)uPressureSensor);
					double pressure = owner.ampoulePressureDataMonitor.ConvertVoltageToPressure(uPressureSensor);
					if (DoubleUtilities.IsValid(pressure)) {
						owner.device.ampoulePressureHistory.Append(absTime, pressure);
					}
				}
			}

			/// <summary>
			/// current = daOut × reference current × current gain plus an offset fixed at zero, and
			/// power = I²R. daOut 0.5, a 0.05 A reference, gain 1 and 100 Ω give 0.025 A and 0.0625
			/// W.
			/// </summary>
			private double CalculateHeaterPower(int indexHeater, double daOut, AbsTime absTime) {
				HeaterParameters pars = owner.GetHeaterParameters(indexHeater);
				double heaterResistance = pars.resistance.getCorrectedConstant(absTime);
				double heaterCurrentReference =	pars.currentReference.getCorrectedConstant(absTime);
				double heaterGain = owner.heaterGainSelector.GetCurrentGain(indexHeater);
				double heaterCurrentOffset = 0.0;
				double offset = heaterCurrentOffset * heaterCurrentReference;
				double outputCurrent = daOut * heaterCurrentReference * heaterGain + offset;
				double power = outputCurrent * outputCurrent * heaterResistance;
				return power;
			}

			/// <summary>
			/// Records both DA outputs and powers, appends A minus B to the combined heater history
			/// unless a chunk covers it, and gives that difference to the fuzzy regulator; it does
			/// not check enableReceive.
			/// </summary>
			public void TwinHeaterOutput(double time, float aOut, float bOut, float xOut) {
				AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);
				owner.device.heaterADAHistory.Append(absTime, aOut);
				owner.device.heaterBDAHistory.Append(absTime, bOut);

				double powerA = this.CalculateHeaterPower(0, aOut, absTime);
				double powerB = this.CalculateHeaterPower(1, bOut, absTime);
				owner.device.heaterAHistory.Append(absTime, powerA);
				owner.device.heaterBHistory.Append(absTime, powerB);
				double powerDiff = powerA - powerB;
				if (!isChunkBetter(time)) {
					owner.device.heaterHistory.Append(absTime, powerDiff);
				}
				owner.fuzzyPIDRegulator.InputHeaterOutput(time, powerDiff);
			}

			/// <summary>
			/// Each lump sample goes first to every registered listener, which receives heat before
			/// raw, and then into the histories.
			/// </summary>
			private void calibrationLumplet(double time, float pRaw, float pHeat) {
				foreach (CalibrationLumpListener listener in
					this.owner.calibrationLumpListeners) {
					listener.input(time, pHeat, pRaw);
				}
				AbsTime absTime = owner.calorimeterRPC.toAbsTime(time);
				owner.device.rawSignalHistory.Append(absTime, pRaw);
				owner.device.heaterHistory.Append(absTime, pHeat);
			}
			
			/// <summary>
			/// Ten raw and heat pairs, 0.1 s apart, ending at time, with both histories wrapped in
			/// a chunk; time 100 puts the samples at 99.1, 99.2 and so on up to 100.0. It also
			/// restarts the 3 s window in which TwinRaw and TwinHeaterOutput skip their own
			/// appends.
			/// </summary>
			public void CalibrationLump(double time, float pRaw0,  float pHeat0,  
					    	float pRaw1,  float pHeat1, 	float pRaw2,  float pHeat2,  
					    	float pRaw3,  float pHeat3, 	float pRaw4,  float pHeat4,  
					    	float pRaw5,  float pHeat5, 	float pRaw6,  float pHeat6,  
					    	float pRaw7,  float pHeat7, 	float pRaw8,  float pHeat8,  
					    	float pRaw9,  float pHeat9) {
                if (!owner.enableReceive) {
                    return;
                }
                owner.timeLastChunkReport = time;
                owner.hasTimeLastChunkReport = true;
				owner.device.rawSignalHistory.BeginChunk(true);
				owner.device.heaterHistory.BeginChunk(true);
				double timePerSample = 0.1;
				// The last time is assumed to be the current time.
				double currTime = time - 9 * timePerSample;
				this.calibrationLumplet(currTime,   pRaw0, pHeat0);
				currTime += timePerSample;
				this.calibrationLumplet(currTime,   pRaw1, pHeat1);
				currTime += timePerSample;
				this.calibrationLumplet(currTime,   pRaw2, pHeat2);
				currTime += timePerSample;
				this.calibrationLumplet(currTime,   pRaw3, pHeat3);
				currTime += timePerSample;
				this.calibrationLumplet(currTime,   pRaw4, pHeat4);
				currTime += timePerSample;
				this.calibrationLumplet(currTime,   pRaw5, pHeat5);
				currTime += timePerSample;
				this.calibrationLumplet(currTime,   pRaw6, pHeat6);
				currTime += timePerSample;
				this.calibrationLumplet(currTime,   pRaw7, pHeat7);
				currTime += timePerSample;
				this.calibrationLumplet(currTime,   pRaw8, pHeat8);
				currTime += timePerSample;
				this.calibrationLumplet(currTime,   pRaw9, pHeat9);
				owner.device.heaterHistory.EndChunk();
				owner.device.rawSignalHistory.EndChunk();
			}

			/// <summary>
			/// Pulse end: clears the estimated end and the running flag, then takes the reporter
			/// under the lock, so only one caller reports completion with the measured duration.
			/// </summary>
			public void CalibrationData(double time, double duration) {
				owner.hasEstTimeEndHeaterPulse = false;
				owner.device.calorimeterData.setBoolean("volatileData.publicData.stateData.isPerformingHeaterPulse", false);
				HeaterPulseCompletedReporter reporter;
				lock(owner.clientSponsor) {
					reporter = owner.heaterPulseCompletedReporter;
					owner.heaterPulseCompletedReporter = null;
				}
				if (reporter != null) {
					reporter.ReportHeaterPulseComplete(duration);
				}
			}

            public void LaplaceRegulation(double time, double pHeaterEst, double pRemainder, double pEstHeaterFuture) {
            }
        }

		/// <summary>
		/// Holds a pulse listener registered with the client sponsor until reporting; the listener
		/// is taken out under the lock, so it is called and unregistered at most once.
		/// </summary>
		private class HeaterPulseCompletedReporter {
			private CalorimeterSupervisorServer owner;
			private HeaterId heaterId;
			private double power;
			private HeaterPulseCompletedListener listener;

			internal HeaterPulseCompletedReporter(
					CalorimeterSupervisorServer owner,
					HeaterId heaterId,
					double power,
					HeaterPulseCompletedListener listener) {
				this.owner = owner;
				this.heaterId = heaterId;
				this.power = power;
				this.listener = listener;
				owner.clientSponsor.Register(listener);
			}

			internal void ReportHeaterPulseComplete(double duration) {
				HeaterPulseCompletedListener listener;
				lock(owner.clientSponsor) {
					listener = this.listener;
					this.listener = null;
				}
				if (listener == null) {
					return;
				}
				try {
					// Maps the heater to the reported calibration heater side; an unknown id keeps
					// the zero value.
					CalibrationHeater calibrationHeater = 0;
					switch (heaterId) {
					case HeaterId.INTERNAL_A:
					case HeaterId.EXTERNAL_A:
						calibrationHeater = CalibrationHeater.A;
						break;
					case HeaterId.INTERNAL_B:
					case HeaterId.EXTERNAL_B:
						calibrationHeater = CalibrationHeater.B;
						break;
					case HeaterId.EXTERNAL:
						calibrationHeater = CalibrationHeater.External;
						break;
					}
					listener.HeaterPulseCompleted(
						owner.device.DeviceImpl,
						new HeaterPulseCompletedEventArgs(
							this.power, duration, calibrationHeater));

				} finally {
					owner.clientSponsor.Unregister(listener);
				}
			}
		}

		/// <summary>
		/// Reads the device bath on demand and returns NaN when disabled or without a bath; target
		/// temperature and rate also need a bath that is a TargetTemperatureReader.
		/// </summary>
		private class TemperatureRetriever : TemperatureSource, TargetTemperatureSource {
			private CalorimeterSupervisorServer owner;
			private bool enabled = true;

			internal TemperatureRetriever(CalorimeterSupervisorServer owner) {
				this.owner = owner;
			}

			public bool Enabled {
				set {
					this.enabled = value;
				}
			}

			public double getTemperature(AbsTime absTime) {
				if (!this.enabled) {
					return Double.NaN;
				}
				// The cast throws InvalidCastException when a bath exists but is not a
				// TemperatureReader.
				TemperatureReader bath =
					(TemperatureReader)this.owner.device.Bath;
				if (bath != null) {
					return bath.readTemperature(absTime);
				} else {
					return Double.NaN;
				}
			}

			public double GetTargetTemperature(AbsTime absTime) {
				IBath bath = this.owner.device.Bath;
				if (bath is TargetTemperatureReader) {
					return ((TargetTemperatureReader)bath).ReadTargetTemperature(absTime);
				} else {
					return Double.NaN;
				}
			}

			public double GetTargetTemperatureRate(AbsTime absTime) {
				IBath bath = this.owner.device.Bath;
				if (bath is TargetTemperatureReader) {
					return ((TargetTemperatureReader)bath).GetTargetTemperatureRate(absTime);
				} else {
					return Double.NaN;
				}
			}
		}

		/// <summary>
		/// This class supports *ONE* thread.
		/// SingleChannelMultimeter.start and .stop are
		/// Reference counting on a single thread.
		/// </summary>
		private class HackHPMultimeterImpl : ChannelControllerAdapter {
			/// <summary>
			/// Adapts one HP34970A device to three single-channel multimeters, fed by OnSampleRead
			/// and delivered by a worker thread.
			/// </summary>
			private HP34970AServerDevice hpDevice;
			private bool shouldTerminate;
			private SingleChannel[] channels;
			/// <summary>
			/// startCount and listenerCount count the channels' start and listener calls, so the
			/// worker thread and the device listener are created on the first call and removed on
			/// the last.
			/// </summary>
			private int startCount, listenerCount;
            internal HackHPMultimeterImpl(HP34970AServerDevice hpDevice) {
				this.hpDevice = hpDevice;
				this.channels = new SingleChannel[3];
				for (int i = 0; i < channels.Length; i++) {
					this.channels[i] = new SingleChannel(this, i);
				}
			}

			internal SingleChannelMultimeter getChannel(int index) {
				return this.channels[index];
			}

			/// <summary>
			/// The first start launches the worker thread; later starts only count.
			/// </summary>
			private void start() {
				if (this.startCount == 0) {
					ThreadEx thr = new ThreadEx(this.run);
					thr.Start();
				}
				++this.startCount;
			}

			/// <summary>
			/// The last stop sets shouldTerminate and wakes the worker, so it exits without waiting
			/// out its 1 s timeout.
			/// </summary>
			private void stop() {
				--this.startCount;
				if (this.startCount == 0) {
					this.shouldTerminate = true;
					lock (this.channels) {
						System.Threading.Monitor.PulseAll(this.channels);
					}
				}
			}

			private void addListener() {
				if (this.listenerCount == 0) {
					this.hpDevice.getChannelControllerRPC().addListener(this);
				}
				++this.listenerCount;
			}

			private void removeListener() {
				--this.listenerCount;
				if (this.listenerCount == 0) {
					this.hpDevice.getChannelControllerRPC().removeListener(this);
				}
			}

			/// <summary>
			/// Channel numbers map by subtracting 101: 101 gives index 0 and 103 gives 2, and
			/// others are ignored. Each sample is queued and the worker is woken.
			/// </summary>
			public override void OnSampleRead(double time, int channel, double value) {
				lock (this.channels) {
					int index = channel - 101;
					if (index >= 0 && index < this.channels.Length) {
						SingleChannel chan = this.channels[index];
						chan.dataVec.Enqueue(new DataPoint(time, value));
						System.Threading.Monitor.PulseAll(this.channels);
					}
				}
			}

			/// <summary>
			/// Worker loop: under the lock it waits up to 1 s when no channel has data, then drains
			/// every channel outside the lock, so listener calls do not hold it.
			/// </summary>
			private void run() {
				while (!this.shouldTerminate) {
					lock (this.channels) {
						if (this.shouldTerminate) {
							break;
						}
						bool hasData = false;
						for (int i = 0; i < this.channels.Length; i++) {
							hasData = hasData || this.channels[i].HasData;
						}
						if (!hasData) {
							System.Threading.Monitor.Wait(this.channels, 1000);
						}
						if (this.shouldTerminate) {
							break;
						}
					}
					for (int i = 0; i < this.channels.Length; i++) {
						this.channels[i].poll();
					}
				}
			}

			/// <summary>
			/// One multimeter channel: start, stop and listener calls go to the owner's counts, and
			/// readings are queued by OnSampleRead and delivered by poll.
			/// </summary>
			private class SingleChannel : SingleChannelMultimeter, IDisposable {
				private HackHPMultimeterImpl owner;
				private int indexChannel, mode = -1;
				private SingleChannelMultimeterListener listener;
				internal Queue dataVec = new Queue();

				internal SingleChannel(HackHPMultimeterImpl owner, int indexChannel) {
					this.owner = owner;
					this.indexChannel = indexChannel;
				}

				public void start() {
					owner.start();
				}

				public void stop() {
					owner.stop();
				}

				public void addListener(SingleChannelMultimeterListener listener) {
					this.listener = listener;
					owner.addListener();
				}

				public void removeListener(SingleChannelMultimeterListener listener) {
					owner.removeListener();
					this.listener = null;
				}

				/// <summary>
				/// Mode 0 selects DC voltage and mode 1 DC current, both with the arguments NaN and
				/// 100.0; other modes only restart the scan. A repeated mode is skipped, and the
				/// new mode stays recorded even when the RPC fails.
				/// </summary>
				public void setMode(int mode) {
					if (mode == this.mode) {
						return;
					}
					this.mode = mode;
					try {
						ChannelControllerRPC rpc = owner.hpDevice.getChannelControllerRPC();
						switch (mode) {
							case 0:
								rpc.setChannelFunction(indexChannel,
									"VOLT:DC", Double.NaN, 100.0);
								break;
							case 1:
								rpc.setChannelFunction(indexChannel,
									"CURR:DC", Double.NaN, 100.0);
								break;
						}
						rpc.restartScan();
					} catch (RPCException) {
					}
				}

				public void FlushBuffer() {
					lock (owner.channels) {
						this.dataVec.Clear();
					}
				}

				internal bool HasData {
					get {
						return this.dataVec.Count > 0;
					}
				}

				/// <summary>
				/// Dequeues one point at a time under the lock and calls the listener outside it;
				/// points are dropped once termination is requested.
				/// </summary>
				internal void poll() {
					while (true) {
						DataPoint dataPoint;
						SingleChannelMultimeterListener listener;
						lock (owner.channels) {
							if (this.dataVec.Count > 0) {
								dataPoint = (DataPoint)this.dataVec.Dequeue();
							} else {
								dataPoint = null;
							}
						}
						if (dataPoint == null) {
							return;
						}
						listener = this.listener;
						if (listener != null) {
							if (!owner.shouldTerminate) {
								listener.readout(dataPoint.time, dataPoint.value);
							}
						}
					}
				}
				public void Dispose() {
					this.stop();
				}
			}

			private class DataPoint {
				internal DataPoint(double time, double value) {
					this.time = time;
					this.value = value;
				}

				internal double time, value;
			}
		}
		/// <summary>
		/// Binds the base monitor to the sensor data set at the given path in the device's
		/// calibration data.
		/// </summary>
		private class PressureDataMonitor : PressureDataMonitorBase {
			private CalorimeterSupervisorServer owner;
			private double uZeroBar, uOneBar;
			DataSet pressureData;

			internal PressureDataMonitor(
				CalorimeterSupervisorServer owner,
				string pathSensorData)
					: base(owner.device.CalData.getDataSet(pathSensorData)) {
			}
		}
		/// <summary>
		/// Temperature-corrected resistance and current reference of one heater slot.
		/// </summary>
		internal class HeaterParameters {
			internal TemperatureConstant resistance;
			internal TemperatureConstant currentReference;
		}

		/// <summary>
		/// Pairs the caller's key object with the measurement type it forces.
		/// </summary>
		private class MeasurementTypeOverride { 
			internal object _object;			
			internal TAM4CalorimeterMeasurementType measurementType;
		}

	}
}
