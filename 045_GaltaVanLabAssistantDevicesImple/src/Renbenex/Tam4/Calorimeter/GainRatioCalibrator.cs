/*
 * Calibrates the high/low gain ratio and the low-gain AD offset. It scripts a Sequencer of
 * heater-power steps, gain switches, waits and sample collections, then solves one least-squares
 * fit over all collected samples. Start() disables regulation heating, builds the sequence, sizes
 * the fitter from the number of collection lines and registers a listener. Each raw sample
 * reaching the listener adds a fit row while a collection is running, and it polls the sequencer.
 * The final Done action solves the fit and passes the result to calibrationDone, which stores the
 * low-gain coefficients and ends the run; Stop() aborts instead.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Util.StdMath;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;



namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter {
	internal class GainRatioCalibrator : ICalibrator {
		private const int NUM_REQUIRED_SAMPLES = 60;
 		private const double calibrationPower = 0.0002;
 		private const double calibrationPowerMacroCal = 0.003;

		/// <summary>
		/// Settling wait after each calibration power step when useSlopedFit is set;
		/// NonSlopedOutputChangeWaitDuration is used otherwise.
		/// </summary>
		private double OutputChangeWaitDuration = 900; // these defaults are used if the ini file is missing or non-existing...
		private double NonSlopedOutputChangeWaitDuration = 1800;
		private double start_time = 10;
		/// <summary>
		/// Stays 0 unless the ini file sets end_wait. Start() appends it as a final wait after the
		/// Done action.
		/// </summary>
		private double end_time;
		private double GainChangeWaitDuration = 120; // these defaults are used if the ini file is missing or non-existing...

		private CalorimeterSupervisorServer server;
		private bool useSlopedFit;
		private Sequencer sequencer = new Sequencer();
		private GaltaVan.LabAssistant.Devices.Implementations.CalibrationLog calibrationLog;

		internal GainRatioCalibrator(
			CalorimeterSupervisorServer server,
			bool useSlopedFit,
			GaltaVan.LabAssistant.Devices.Implementations.CalibrationLog calibrationLog) {
			this.server = server;
			this.useSlopedFit = useSlopedFit;
			this.calibrationLog = calibrationLog;

			if (calibrationLog != null) {
				calibrationLog.addComment("TAM4.Calorimeter.GainRatioCalibrator called");
			}

			// we first set the values to the (low) default, since this calibration is
			// time critical, then we try to read them (and overwrite the default values)
			// from ini file instead...
			try {
				// Any exception while opening or reading the ini file is only logged. Values
				// already read before the failure are kept, and the rest keep their defaults.
				IniFile iniFile = new IniFile(FF.GetCalibrationIniPath(), IniFile.Permissions.READ);
				if (iniFile != null) {

					if (calibrationLog != null) {
						calibrationLog.addComment("TAM4.Calorimeter.GainRatioCalibrator overriding defaults using calibration.ini file");
					}

					Nullable<double> nullable; 

					nullable = iniFile.ReadDoubleAndConvert("tam4_calorimeter_gain_ratio", "start_wait", IniFile.TimeUnits.Seconds);
					if (nullable.HasValue){
						this.start_time = nullable.Value;
					}

					nullable = iniFile.ReadDoubleAndConvert("tam4_calorimeter_gain_ratio", "end_wait", IniFile.TimeUnits.Seconds);
					if (nullable.HasValue){
						this.end_time = nullable.Value;
					}
					
					nullable = iniFile.ReadDoubleAndConvert("tam4_calorimeter_gain_ratio", "gain_change_wait_duration", IniFile.TimeUnits.Seconds);
					if (nullable.HasValue){
						this.GainChangeWaitDuration = nullable.Value;
					}

					nullable = iniFile.ReadDoubleAndConvert("tam4_calorimeter_gain_ratio", "output_change_wait_duration", IniFile.TimeUnits.Seconds);
					if (nullable.HasValue){
						this.OutputChangeWaitDuration = nullable.Value;
					}

					nullable = iniFile.ReadDoubleAndConvert("tam4_calorimeter_gain_ratio", "non_sloped_output_change_wait_duration", IniFile.TimeUnits.Seconds);
					if (nullable.HasValue){
						this.NonSlopedOutputChangeWaitDuration = nullable.Value;
					}
				} 
			}catch (Exception e) {
				if (calibrationLog != null) {
					calibrationLog.addComment(e.Message);
				}
			}
			
			listener = new Listener(this);
		}
		

		private void RestoreState(){
			server.removeGainOverride(this);
			server.RemoveRegulationResendInhibit(this);
		}

		// ------------ ICalibrator implementation -----------------------------
		public void Start(){
			// Default calibration power. It is replaced by the larger value for CALORIMETER_LAB,
			// and kept if the type cannot be read.
			double power = calibrationPower;
			using (TrackedMonitorLock l = server.SyncRoot.Lock()) {
				if (isCalibrating){
					return;
				}

				CalibrationLogger.LogComment(calibrationLog, "Gain ratio calibration started");

				try {
					timeCalibrationStarted = AbsTime.Now;

					server.AddRegulationResendInhibit(this);

					// make sure the calorimeter block is off
					server.CacheSetRegulationHeater(HeaterId.BRIDGE, HeaterId.BRIDGE, HeaterId.NONE, 0);      /* disable any heating */
					server.calorimeterRPC.SetRegulationMethod((int)HeaterRegMethod.HEATER_REG_METHOD_RAW_SET_POINT, 0, 0, 0);
					server.calorimeterRPC.SetRegulationPID((int)HeaterId.NONE, 0, 0, 0);
					DataSet root = server.device.calorimeterData;

					try {
						CalorimeterType type = (CalorimeterType) root.getRawInteger("persistentData.publicData.calorimeterType");
						switch (type) {
							case CalorimeterType.CALORIMETER_LAB:
								power = calibrationPowerMacroCal;
							break;
							default:
								power = calibrationPower;
							break;
						}					
					}
					catch (DataSetException ex) {
						Unexpected.exception(ex);
					}
                
					sequencer = new Sequencer();

					double powerCalibrationWait = useSlopedFit ? this.OutputChangeWaitDuration : this.NonSlopedOutputChangeWaitDuration;
				
					sequencer.addAction(new PowerSetter(this, 0));
					sequencer.addAction(new GoGainer(this, true));
					sequencer.addWait(start_time);
					sequencer.addWait(this.GainChangeWaitDuration);
					int indexLine = 0;
					sequencer.addAction(new Collect(this, indexLine));
					sequencer.addCondition(new CollectDone(this));

					sequencer.addAction(new GoGainer(this, false));
					sequencer.addWait(this.GainChangeWaitDuration);
					sequencer.addAction(new Collect(this, indexLine++));
					sequencer.addCondition(new CollectDone(this));
                
					for (int i = 0; i < 2; i++) {
						bool hiGain = ((i & 1) != 0);

						sequencer.addAction(new PowerSetter(this, power));
						sequencer.addAction(new GoGainer(this, hiGain));
						sequencer.addWait(powerCalibrationWait);
						sequencer.addAction(new Collect(this, indexLine));
						sequencer.addCondition(new CollectDone(this));

						sequencer.addAction(new GoGainer(this, !hiGain));
						sequencer.addWait(this.GainChangeWaitDuration);
						sequencer.addAction(new Collect(this, indexLine++));
						sequencer.addCondition(new CollectDone(this));

						sequencer.addAction(new PowerSetter(this, 0));
						sequencer.addAction(new GoGainer(this, hiGain));
						sequencer.addWait(powerCalibrationWait);
						sequencer.addAction(new Collect(this, indexLine));
						sequencer.addCondition(new CollectDone(this));

						sequencer.addAction(new GoGainer(this, !hiGain));
						sequencer.addWait(this.GainChangeWaitDuration);
						sequencer.addAction(new Collect(this, indexLine++));
						sequencer.addCondition(new CollectDone(this));
					}
					sequencer.addAction(new Done(this));

					int nAdCollectStates = indexLine;
					// With five lines, the sloped fit has 2+2*5=12 unknowns (an offset and a slope
					// per line) and the non-sloped fit has 2+5=7. The first two unknowns are
					// shared by all lines.
					int nParams = this.useSlopedFit ? 2 + 2 * nAdCollectStates : 2 + nAdCollectStates;
					fitter = new LeastSquareFitter(nParams);
					tmpFitAddArray = new double[nParams];

					// -1 makes TwinRaw treat the first collected sample as the start of a new line
					// and set its time origin.
					indexLastLine = -1;
					// currentGainHi changes only through the gain callback, so until then the
					// device is taken to be at high gain.
					currentGainHi = true;
					wantedGainHi = true;
					server.calorimeterRPC.addListener(listener);
					isCalibrating = true;

					root.setBoolean("volatileData.publicData.stateData.isCalibratingGainRatio", true);

					double timeRelative = server.getCurrentRelativeTime();
					server.onGainRatioCalibrationStarted(timeRelative);
                
					// Add the overall calibration timeout as a last action
					sequencer.addWait(this.end_time);

					sequencer.initialize();
				}
				catch (RPCException) {
				}
			}
		}
		public void Stop(){
			using (TrackedMonitorLock l = server.SyncRoot.Lock()) {
				CalibrationLogger.LogComment(calibrationLog, "Gain ratio calibration stopped");
                
				// RestoreState runs whether or not a calibration is active; the remaining steps
				// run only when one is. Calibrate(0, 1) sets the calibration heater output back to
				// zero.
				RestoreState();
				if (isCalibrating){
					server.calorimeterRPC.removeListener(listener);
					isCalibrating = false;
					try {
						DataSet root = server.device.calorimeterData;
						root.setBoolean("volatileData.publicData.stateData.isCalibratingGainRatio", false);
						server.calorimeterRPC.Calibrate(0, 1);
						double timeRelative = server.getCurrentRelativeTime();
						server.onGainRatioCalibrationAborted(timeRelative);
						server.sendRegulationData();
					}
					catch (RPCException) {
					}
				}
			}
		}

		public bool IsActive {
			get { return this.isCalibrating; }
		}

		public double ApproxRemainingDuration{
			get { return this.sequencer.CalculateApproximateTimeLeft(); }
		}

		private void calibrationDone(CalibrationResults results) {
			using (TrackedMonitorLock l = server.SyncRoot.Lock()) {
				DataSet root = server.device.calorimeterData;
                
				RestoreState();
				try {
					if (results != null) {
						// For example, a fitted ratio of 100 stores gain 10000/100 = 100.
						double gain = 10000 / results.hiGainOverLoGain;
						CalibrationLogger.LogComment(calibrationLog, "Gain ratio calibration succeeded");

						CalibrationLogger.LogComment(calibrationLog, "gain=" + gain + ", adAdditionalOffset=" + results.adOffsetLoGain	);

						DataSet set = root.getDataSet("persistentData.publicData.adCoefficients.loGainData");
						using (set.Lock(LockType.WRITE)) {
							set.setFloat("gain", gain);
							set.setFloat("adAdditionalOffset", results.adOffsetLoGain);
							set.setTime("timeLastCalibration", this.timeCalibrationStarted.ToDouble(), AbsTime.Undefined);
						}
					}
					else {
						CalibrationLogger.LogError(calibrationLog, "Gain ratio calibration failed");
					}
					AbsTime completionTime = AbsTime.Now;
					server.onGainRatioCalibrationDone(server.toRelativeTime(completionTime));
					server.sendRegulationData();
					server.FlagCalibratedConstantsChanged(timeCalibrationStarted);
				}
				catch (DataSetException ex) {
					CalibrationLogger.LogException(calibrationLog, ex);
					Unexpected.exception(ex);
				}
				catch (RPCException) {
				}
				// Reached after a caught data-set or RPC exception as well, so the flag, the
				// listener and isCalibrating are cleared on every path out of the try.
				root.setBoolean("volatileData.publicData.stateData.isCalibratingGainRatio", false);
				server.calorimeterRPC.removeListener(listener);
				isCalibrating = false;
			}
		}

		private Listener listener;
		private bool isCalibrating;
		private double currentOutput;
		private bool currentGainHi;
		private int indexCurrentLine;
		private int indexLastLine;
		private int waitForStable;
		private double timeLineOrigin;
		private bool wantedGainHi;
		private bool doTrain;
		private int nRemainingSamples;
		private AbsTime timeCalibrationStarted;
		private double adSum;
		private int nAdValues;

		private LeastSquareFitter fitter;
		private double[] tmpFitAddArray;

		private class Listener : TAM4CalorimeterAdapter {
			private GainRatioCalibrator owner;
			internal Listener(GainRatioCalibrator owner) {
				this.owner = owner;
			}

			public override void TwinRaw(double time, double ad, double power, double heat) { 
				// Drops the two samples that follow each gain change reported through
				// SetTwinAdGainCallback.
				if (owner.waitForStable > 0) {
					owner.waitForStable--;
					return;
				}
				// Samples are fitted only while a Collect is active and the device has confirmed
				// the wanted gain. The sequencer is still polled for every sample that passes the
				// stabilisation skip.
				if (owner.wantedGainHi == owner.currentGainHi && owner.doTrain) {
					owner.adSum += ad;
					owner.nAdValues++;
					double adMinHalf = ad - 0.5; // prepare for rounded integer
					// The time origin resets only when a new line index begins. The second
					// collection of the same line keeps the first one's origin, so its slope term
					// is measured on the same time axis.
					if (owner.indexCurrentLine != owner.indexLastLine) {
						owner.timeLineOrigin = time;
						owner.indexLastLine = owner.indexCurrentLine;
					}
                
					// the LeastSquareFitter expects us to init its eq'th zeroth...
					for (int i = owner.tmpFitAddArray.Length; --i >= 0;) {
						owner.tmpFitAddArray[i] = 0;
					} 

					if (owner.useSlopedFit) {
						owner.tmpFitAddArray[2 + owner.indexCurrentLine * 2] = 1;
						owner.tmpFitAddArray[2 + owner.indexCurrentLine * 2 + 1] = time - owner.timeLineOrigin;
					}
					else {
						owner.tmpFitAddArray[2 + owner.indexCurrentLine] = 1;
					}

					// A low-gain row has right-hand side 0 and a high-gain row has right-hand side
					// ad-0.5, so both gains are tied to the same line values. That makes arg[1]
					// the high/low ratio and arg[0]/arg[1] the low-gain offset, as read in Done.
					if (!owner.currentGainHi) {
						// output = -output * gainratio + gainratio*adOffset
						owner.tmpFitAddArray[0] = 1;
						owner.tmpFitAddArray[1] = -adMinHalf;
						owner.fitter.addLine(owner.tmpFitAddArray, 0);
					}
					else {
						// output = output + gainRatio * offset
						owner.fitter.addLine(owner.tmpFitAddArray, adMinHalf);
					}
					// The budget stops at zero. CollectDone ends the collection at the poll that
					// follows in this same call.
					if (owner.nRemainingSamples > 0) {
						owner.nRemainingSamples--;
					}
				}
				Sequencer s = owner.sequencer;
				if (s != null) {
					s.poll(time);
				}
			}

			public override void SetTwinAdGainCallback(double _time, bool hiGain, double gain, double adAdditionalOffset) {
				// currentGainHi follows the device's confirmation rather than the request made in
				// GoGainer, so samples taken before the switch lands are not fitted.
				owner.currentGainHi = hiGain;
				owner.waitForStable = 2;
			}
		}

		private class PowerSetter : Sequencer.Action, Sequencer.ActionOrCondition {
			private GainRatioCalibrator owner;
			private double power;
			internal PowerSetter(GainRatioCalibrator owner, double power) {
				this.owner = owner;
				this.power = power;
			}

			public void execute() {
				try {
					owner.currentOutput = power;
					owner.server.HintHeaterOutput(HeaterId.NONE, power);
					owner.server.calorimeterRPC.Calibrate(power, (int) 1e6); // 1 pW/bit
				}
				catch (RPCException) {
				}
			}
		}

		private class GoGainer : Sequencer.Action, Sequencer.ActionOrCondition {
			private GainRatioCalibrator owner;
			private bool hiGain;
			internal GoGainer(GainRatioCalibrator owner, bool hiGain) {
				this.owner = owner;
				this.hiGain = hiGain;
			}

			public void execute() {
				owner.wantedGainHi = hiGain;
				// Replaces this calibrator's previous gain override with one for the new gain.
				owner.server.removeGainOverride(owner);
				owner.server.addGainOverride(owner, hiGain);
			}
		}

		private class Collect : Sequencer.Action, Sequencer.ActionOrCondition {
			private GainRatioCalibrator owner;
			private int indexLine;
			internal Collect(GainRatioCalibrator owner, int indexLine) {
				this.owner = owner;
				this.indexLine = indexLine;
			}

			public void execute() {
				// Resets the sample budget and the running mean. doTrain stays on until
				// CollectDone sees the budget spent.
				owner.indexCurrentLine = indexLine;
				owner.doTrain = true;
				owner.nRemainingSamples = NUM_REQUIRED_SAMPLES;
				owner.nAdValues = 0;
				owner.adSum = 0;
			}
		}

		private class CollectDone : Sequencer.Condition, Sequencer.ActionOrCondition {
			private GainRatioCalibrator owner;
			internal CollectDone(GainRatioCalibrator owner) {
				this.owner = owner;
			}

			public void initialize() {
			}

			public bool isSatisfied() {
				if (owner.nRemainingSamples > 0) {
					return false;
				}
				owner.doTrain = false;
				// nAdValues is at least NUM_REQUIRED_SAMPLES here, because every counted sample
				// also decrements the budget. The mean is only logged.
				double ad = owner.adSum / owner.nAdValues;
				CalibrationLogger.LogComment(owner.calibrationLog, "Gain ratio calibration intermediate: ad=" + ad + " hiGain=" + owner.wantedGainHi + " line=" + owner.indexCurrentLine);
				return true;
			}
			/// <summary>
			/// Adds no time to the sequencer's remaining-duration estimate.
			/// </summary>
			public double ApproximateRemainingDuration(bool isInited) {
				return 0;
			}
		}

		private class Done : Sequencer.Action, Sequencer.ActionOrCondition {
			private GainRatioCalibrator owner;
			internal Done(GainRatioCalibrator owner) {
				this.owner = owner;
			}

			public void execute() {
				// A null solution reports failure through calibrationDone(null), which leaves the
				// stored coefficients unchanged.
				double[] arg = owner.fitter.solve();
				if (arg == null) {
					owner.calibrationDone(null);
				}
				else {
					CalibrationResults results = new CalibrationResults();
					results.hiGainOverLoGain = arg[1];
					// arg[0] is the ratio times the low-gain offset, so dividing by arg[1] gives
					// the offset in low-gain AD units.
					results.adOffsetLoGain = arg[0] / arg[1];
					owner.calibrationDone(results);
				}
			}
		}

		internal class CalibrationResults {
			internal double hiGainOverLoGain;
			internal double adOffsetLoGain;
		}
	}
}
