/*
 * Runs a timed step-response calibration of dynamic correction time constants for a set of
 * calorimeter channels. Start builds a Sequencer script that switches the calibration power off,
 * on and off again, and each raw sample passed to OnRaw feeds a per-channel RawDynamicsTrainer and
 * advances the script using the sample's own time. CollectDone then writes the fitted constants,
 * and in full mode the linear transform, back to the server. Stop discards the results. Both paths
 * end in RestoreState, which clears the power and the isCalibratingRawDyn flags.
 */
using System;
using System.Collections.Generic;
using GaltaVan.LabAssistant.Security;
using UserId = GaltaVan.LabAssistant.Security.UserId;
using GaltaVan.LabAssistant.Util;
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices.Implementations;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir {
	/// <summary>
	/// Responsible for performing the calibration of one or several calorimeters for the dynamic correction time constants.
	/// The calibration is done by powering the reference resistor in one of the reference calorimeters with a step
	/// input, and collecting the measurement data in the calorimeters to be calibrated.
	/// </summary>
	internal class RawDynamicsCalibrator : ICalibrator {
		/// <summary>
		/// Extra delays in seconds, placed before the first power change and after collection ends;
		/// they stay 0 unless calibration.ini sets them.
		/// </summary>
		private double start_wait;
		private double end_wait;
		/// <summary>
		/// Phase lengths in seconds for quick (time-constants-only) and full runs; the constructor
		/// can override each one from calibration.ini.
		/// </summary>
		private double LENGTH_REJECT_QUICK = 10.0;
		private double LENGTH_REJECT_FULL = 10.0;
		private double LENGTH_INITIAL_BASELINE_QUICK = 2 * 60.0;
		private double LENGTH_INITIAL_BASELINE_FULL = 10 * 60.0;
		private double LENGTH_MAIN_QUICK = 2 * 60.0;
		private double LENGTH_MAIN_FULL = 10 * 60.0;
		private double LENGTH_FINAL_BASELINE_QUICK = 2 * 60.0;
		private double LENGTH_FINAL_BASELINE_FULL = 12 * 60.0;
		private readonly TAMAirServerDevice m_server;
		private readonly UserId m_idUser;
		private bool m_timeConstantsOnly;
		private AbsTime m_timeCalibrationStarted;
		private readonly List<int> m_indexCalorimeters = new List<int>();
		/// <summary>
		/// Maps a channel index to its position in m_trainers, so OnRaw can find a trainer and
		/// ignore channels outside the run.
		/// </summary>
		private Dictionary<int,int> m_indexChannelToIndexTrainer = new Dictionary<int,int>();
		private Guid m_guidResults = Guid.Empty;
		private List<RawDynamicsTrainer> m_trainers = new List<RawDynamicsTrainer>();
		private GaltaVan.LabAssistant.Devices.Implementations.CalibrationLog calibrationLog;

		private GaltaVan.LabAssistant.Util.Sequencer m_sequencer;
		private bool m_isCalibrating;
		private bool m_doTrain;
		/// <summary>
		/// Set by BeginCollect; after that TryInclude refuses new channels, because their data
		/// would miss the initial baseline.
		/// </summary>
		private bool m_tooLateToAddMoreChannels;
		private bool m_isCalibrationPowerEnabled;
		private double m_currentReferenceOutput;
		private bool m_solveEnabled;
		private double m_timeLastSolve;
		/// <summary>
		/// Passed to every trainer sample. It is set on each power change and cleared once the
		/// transient has had time to settle.
		/// </summary>
		private bool m_reject;
		/// <summary>
		/// Heater power cached by PowerSetter while power is on. It scales the unit-step fit into
		/// real gain and offset values.
		/// </summary>
		private double m_pulsePower;

		internal RawDynamicsCalibrator(TAMAirServerDevice server, int[] indexCalorimeters, UserId idUser, GaltaVan.LabAssistant.Devices.Implementations.CalibrationLog calibrationLog) {
			m_server=server;
			m_indexCalorimeters.AddRange(indexCalorimeters);
			m_idUser=idUser;
			this.calibrationLog = calibrationLog;
			if (calibrationLog!=null) {
				calibrationLog.addComment("TAMAir.RawDynamicsCalibrator called");
			}
			// A key missing from the ini file leaves its default. If reading throws, the message
			// is logged and the values read up to that point are kept.
			try {
				IniFile iniCalibration = new IniFile(FF.GetCalibrationIniPath(),IniFile.Permissions.READ);
				if (iniCalibration!=null) {
					if (calibrationLog!=null) {
						calibrationLog.addComment("TAMAir.RawDynamicsCalibrator overriding defaults using calibration.ini file");
					}
					double? readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","start_wait",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)start_wait=(double)readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","end_wait",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)end_wait=(double)readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","length_reject_quick",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)LENGTH_REJECT_QUICK=(double)readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","length_reject_full",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)LENGTH_REJECT_FULL=(double)readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","length_initial_baseline_quick",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)LENGTH_INITIAL_BASELINE_QUICK=(double)readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","length_initial_baseline_full",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)LENGTH_INITIAL_BASELINE_FULL=(double)readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","length_main_quick",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)LENGTH_MAIN_QUICK=(double)readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","length_main_full",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)LENGTH_MAIN_FULL=(double)readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","length_final_baseline_quick",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)LENGTH_FINAL_BASELINE_QUICK=(double)readValueDouble;
					readValueDouble = iniCalibration.ReadDoubleAndConvert("tamair_calorimeter_raw_dynamics","length_final_baseline_full",IniFile.TimeUnits.SECONDS);
					if (readValueDouble!=null)LENGTH_FINAL_BASELINE_FULL=(double)readValueDouble;
				}
			} catch (Exception ex) {
				if (calibrationLog!=null) {
					CalibrationLogger.LogComment(calibrationLog,ex.Message);
				}
			}
		}

		/// <summary>
		/// Resets dataset variables to their default values.
		/// Called after abort or at successful completion of calibration.
		/// </summary>
		private void RestoreState() {
			// Shared by Stop and CalibrationDone, so the heater is switched off whether the run
			// ends normally or is aborted.
			m_server.CalibrationPowerEnabled=false;
			DataSet ds=m_server.TAMAirData;
			for(int i=0;i<m_indexCalorimeters.Count;i++) {
				ds.setBoolean("volatileData.publicData.stateData.calorimeters["+m_indexCalorimeters[i]+"].isCalibratingRawDyn",false);
			}
			ds.setBoolean("volatileData.publicData.stateData.isCalibratingRawDyn",false);
		}

		/// <summary>
		/// Retrives previously set dynamic correction time constant from server dataset.
		/// </summary>
		/// <param name="indexCalorimeter">Index of the calorimeter for which to retrieve the time constant.</param>
		/// <returns>The first dynamic correction time constant for the specified calorimeter.</returns>
		private double GetDiffTimeConstant(int indexCalorimeter) {
			DataSet ds=m_server.TAMAirData;
			DataSet dynCorr=ds.getDataSet("persistentData."+TAMAirServerDevice.calorimeterHardwareVectorPath+"["+indexCalorimeter+"].dynamicCorrection");
			double diffTimeConstant=dynCorr.getRawFloat("diffTimeConstant");
			return diffTimeConstant;
		}

		/// <summary>
		/// Creates new dynamic correction time constant tarinier (used internally to optimize the time constant to fit
		/// the system data).
		/// </summary>
		/// <param name="indexChannel">Index of the calorimeter channel.</param>
		private void CreateTrainer(int indexChannel) {
			// The trainer's index is the list count before the add. Dictionary.Add throws if the
			// same channel is added twice.
			int indexTrainer=m_trainers.Count;
			double diffFromDS=GetDiffTimeConstant(indexChannel);
			RawDynamicsTrainer trainer=new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.RawDynamicsTrainer(diffFromDS);
			m_trainers.Add(trainer);
			m_indexChannelToIndexTrainer.Add(indexChannel,indexTrainer);
		}

		/// <summary>
		/// Starts a hardware dynamic correction time constant calibration.
		/// </summary>
		/// <param name="timeConstantsOnly">Indicates if only the time constant should be calibrated, or the system as a whole.
		/// Time constants only are calibrated for the reference calorimeters.</param>
		public void Start(bool timeConstantsOnly) {
			using (TrackedMonitorLock l=m_server.SyncRoot.Lock()) {
				// A second Start while a run is active is ignored and keeps the current sequence.
				if (m_isCalibrating) return;
				m_timeConstantsOnly=timeConstantsOnly;
				m_timeCalibrationStarted=AbsTime.Now;
				DataSet ds=m_server.TAMAirData;

				// Find max of time constants

				double maxTimeConstant=0.0;
				for (int i=0;i<m_indexCalorimeters.Count;i++) {
					int indexCalorimeter=m_indexCalorimeters[i];
					double timeConstantC=GetDiffTimeConstant(indexCalorimeter);
					maxTimeConstant=Math.Max(maxTimeConstant,timeConstantC);
					CreateTrainer(indexCalorimeter);
				}
				// Waiting three of the slowest channel's time constants lets every channel settle
				// before rejection ends. For example, a maximum of 100 s gives a 300 s reject
				// window after each power change.
				double delayAfterPowerChange=3.0*maxTimeConstant;

				// Construct sequence

				m_sequencer=new GaltaVan.LabAssistant.Util.Sequencer();
				// Quick-mode timeline with defaults and a 300 s delay: a 10 s reject window,
				// BeginCollect, 120 s of baseline, power on, 300 s, StopReject, 120 s, power off,
				// 5 s, EnableSolve, 300 s, StopReject, 115 s, CollectDone. The final baseline wait
				// subtracts the 5 s already spent before EnableSolve, so power off to CollectDone
				// is delay plus length.
				m_sequencer.addWait(start_wait);
				m_sequencer.addAction(new PowerSetter(this,false));
				m_sequencer.addWait(timeConstantsOnly?LENGTH_REJECT_QUICK:LENGTH_REJECT_FULL);
				m_sequencer.addAction(new GaltaVan.LabAssistant.Util.ActionHandler(BeginCollect));
				m_sequencer.addWait(timeConstantsOnly?LENGTH_INITIAL_BASELINE_QUICK:LENGTH_INITIAL_BASELINE_FULL);
				m_sequencer.addAction(new PowerSetter(this,true));
				m_sequencer.addWait(delayAfterPowerChange);
				m_sequencer.addAction(new GaltaVan.LabAssistant.Util.ActionHandler(StopReject));
				m_sequencer.addWait(timeConstantsOnly?LENGTH_MAIN_QUICK:LENGTH_MAIN_FULL);
				m_sequencer.addAction(new PowerSetter(this,false));
				m_sequencer.addWait(5.0);
				m_sequencer.addAction(new GaltaVan.LabAssistant.Util.ActionHandler(EnableSolve));
				m_sequencer.addWait(delayAfterPowerChange);
				m_sequencer.addAction(new GaltaVan.LabAssistant.Util.ActionHandler(StopReject));
				m_sequencer.addWait((timeConstantsOnly?LENGTH_FINAL_BASELINE_QUICK:LENGTH_FINAL_BASELINE_FULL)-5.0);
				m_sequencer.addAction(new GaltaVan.LabAssistant.Util.ActionHandler(CollectDone));

				m_isCalibrating=true;
				for (int i=0;i<m_indexCalorimeters.Count;i++) {
					ds.setBoolean("volatileData.publicData.stateData.calorimeters["+m_indexCalorimeters[i]+"].isCalibratingRawDyn",true);
				}
				ds.setBoolean("volatileData.publicData.stateData.isCalibratingRawDyn",true);
				for (int i=0;i<m_indexCalorimeters.Count;i++) {
					m_server.DeviceImpl.ReportRawDynamicsCalibrationStarted(m_indexCalorimeters[i],m_timeCalibrationStarted);
				}

				// The end wait comes after CollectDone, so the script runs past the point where
				// results are written.
				m_sequencer.addWait(end_wait);

				m_sequencer.initialize();             // call after completely defining the sequence
			}
		}

		/// <summary>
		/// Stops the calibration and restores to the state before it was called. All newly calibrated coefficients etc
		/// are discarded.
		/// </summary>
		public void Stop() {
			using (TrackedMonitorLock l=m_server.SyncRoot.Lock()) {
				if (m_isCalibrating) {
					// The flag is cleared before restoring, so OnRaw stops polling the sequencer
					// and a repeated Stop does nothing.
					m_isCalibrating=false;
					try {
						RestoreState();      // set dataset variables back to default values
						for (int i=0;i<this.m_indexCalorimeters.Count;i++) {
							m_server.DeviceImpl.ReportRawDynamicsCalibrationAborted(this.m_indexCalorimeters[i],AbsTime.Now);
						}
					} catch (Exception) {
						m_server.ActionFailure("Failed to abort calibration of dynamic correction time constants.");
					}
				}
			}
		}

		/// <summary>
		/// Attempts to include a certain calorimeter in the current calibration. 
		/// </summary>
		/// <param name="indexChannel">Index of the calorimeter.</param>
		/// <param name="timeConstantsOnly">Indicates if the calibration is only collecting time constants or calibrating the
		/// entire thing.</param>
		/// <returns>true, if successful (if it was already included or has been included as part of the calibration)</returns>
		internal bool TryInclude(int indexChannel,bool timeConstantsOnly) {
			using (GaltaVan.LabAssistant.Util.TrackedMonitorLock l=m_server.SyncRoot.Lock()) {
				if (!m_isCalibrating) return false;
				// Channels can join only before BeginCollect and only with the same mode. A
				// channel that is already included counts as success and gets no second trainer.
				if (m_tooLateToAddMoreChannels) return false;
				if (timeConstantsOnly!=m_timeConstantsOnly) return false;
				if (m_indexChannelToIndexTrainer.ContainsKey(indexChannel)) return true;
				CreateTrainer(indexChannel);
				m_indexCalorimeters.Add(indexChannel);
				DataSet ds=m_server.TAMAirData;
				ds.setBoolean("volatileData.publicData.stateData.calorimeters["+indexChannel+"].isCalibratingRawDyn",true);
				return true;
			}
		}

		/// <summary>
		/// Indicates whether the calorimeter is busy with a dynamic time constant calibration.
		/// </summary>
		public bool IsActive {
			get {
				return m_isCalibrating;
			}
		}

		/// <summary>
		/// Estimates the time left until the calibration is done.
		/// </summary>
		public double ApproxRemainingDuration {
			get {
				return m_sequencer.CalculateApproximateTimeLeft();
			}
		}

		private void CalibrationDone() {
			using (TrackedMonitorLock l=m_server.SyncRoot.Lock()) {
				DataSet ds=m_server.TAMAirData;
				// Uses the average temperature over the last 600 s, which ends at collection end,
				// as the ambient value stored with the results.
				double ambientT=m_server.SampleAverageTemperature(600.0);   // taken at the end
				for (int i=0;i<m_indexCalorimeters.Count;i++) {
					int indexCalorimeter=m_indexCalorimeters[i];
					// m_trainers[i] matches m_indexCalorimeters[i] because Start and TryInclude
					// both append to the two lists in the same order.
					RawDynamicsTrainer trainer=m_trainers[i];
					try {
						GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TimeConstantTrainer.CalibrationResults calResults=trainer.GetTimeConstants();
						if (calResults!=null) {
							m_server.SetDynamicModel(indexCalorimeter,calResults.firstOrderConstant,calResults.secondOrderConstant,m_idUser,m_guidResults,m_timeCalibrationStarted,ambientT);
							if (!m_timeConstantsOnly) {
								TAMAirServerDevice.AdParameters adParams=m_server.GetADParameters(indexCalorimeter);
								// The trainer was fed a 0/1 power signal, so its gain is
								// multiplied by the cached pulse power. For example, pulse power
								// 2.0, gainCorrection 1.1 and adParams.UToP 4.0 give UToP 0.55.
								// With offsetCorrection 0.05, baseAveragePower is 0.11.
								double UToP=m_pulsePower*calResults.gainCorrection/adParams.UToP;
								double baseAveragePower=m_pulsePower*calResults.gainCorrection*calResults.offsetCorrection;
								m_server.SetLinTransformDataset(indexCalorimeter,baseAveragePower,UToP,m_idUser,m_guidResults,m_timeCalibrationStarted,ambientT);
							}
						} else {
							m_server.ActionFailure("Failed to calculate dynamic correction time constants");
						}
					} catch (Exception ex) {
						m_server.ActionFailure("Failed to calculate dynamic correction time constants",ex);
					}
				}
				// Called after every channel has been handled, even when some channels failed, so
				// all flags are cleared in one place.
				RestoreState();
				for (int i=0;i<this.m_indexCalorimeters.Count;i++) {
					m_server.DeviceImpl.ReportRawDynamicsCalibrationDone(this.m_indexCalorimeters[i],AbsTime.Now);
				}
				m_isCalibrating=false;
			}
		}

		/// <summary>
		/// The first PowerSetter has set m_reject; clearing it here starts accepting baseline data
		/// once the initial reject wait has passed.
		/// </summary>
		private void BeginCollect() {
			m_tooLateToAddMoreChannels=true;
			m_doTrain=true;
			m_reject=false;
		}

		private void StopReject() {
			m_reject=false;
		}

		private void EnableSolve() {
			m_solveEnabled=true;
		}

		/// <summary>
		/// Stops feeding the trainers before solving, so no new samples change the fit while
		/// CalibrationDone reads it.
		/// </summary>
		private void CollectDone() {
			m_doTrain=false;
			CalibrationDone();
		}

		/// <summary>
		/// Called for each raw sample. Channels without a trainer return at once, so they do not
		/// poll the sequencer either.
		/// </summary>
		internal void OnRaw(double time,int indexCalorimeter,double rawVoltage) {
			if (!m_indexChannelToIndexTrainer.ContainsKey(indexCalorimeter)) return;
			int indexTrainer=m_indexChannelToIndexTrainer[indexCalorimeter];
			RawDynamicsTrainer trainer=m_trainers[indexTrainer];
			TAMAirServerDevice.AdParameters adParams;

			if (m_doTrain) {
				adParams=m_server.GetADParameters(indexCalorimeter);
				// The power is given as a 0/1 step instead of watts; CalibrationDone scales the
				// results by the measured pulse power.
				double outputMW=m_isCalibrationPowerEnabled?1.0:0.0;
				trainer.Input(time,outputMW,rawVoltage,m_reject);
			}
			// Provisional constants are solved at most once per second of sample time and pushed
			// live with SneakSetDynamicModel. Math.Abs makes a backward jump in time also trigger
			// a solve.
			if (m_solveEnabled && (Math.Abs(time-m_timeLastSolve)>1.0)) {
				m_timeLastSolve=time;
				GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TimeConstantTrainer.CalibrationResults calResult=trainer.GetTimeConstants();
				if (calResult!=null) {
					m_server.SneakSetDynamicModel(indexCalorimeter,calResult.firstOrderConstant,calResult.secondOrderConstant);
				}
			}
			// The sequencer is advanced by sample timestamps, not wall-clock time, so the script
			// only moves while raw data arrives.
			Sequencer s=m_sequencer;
			if (s!=null && m_isCalibrating) {
				s.poll(time);
			}
		}

		/// <summary>
		/// A sequence step that switches calibration power. Each switch also starts a reject window
		/// that a later StopReject closes.
		/// </summary>
		private class PowerSetter: GaltaVan.LabAssistant.Util.Sequencer.Action, GaltaVan.LabAssistant.Util.Sequencer.ActionOrCondition {
			private readonly RawDynamicsCalibrator m_owner;
			private readonly bool m_outputEnabled;
			internal PowerSetter(RawDynamicsCalibrator owner,bool outputEnabled) {
				m_owner=owner;
				m_outputEnabled=outputEnabled;
			}
			public void execute() {
				TAMAirServerDevice server=m_owner.m_server;
				// The heater output is measured only while power is still on, which makes the
				// power-off step after the main phase the one that records m_pulsePower.
				if (server.CalibrationPowerEnabled) {		// cache measured power at full output
					double pulsePower=0.0;
					DoubleEx powerOutput=server.GetApproximateCurrentAmpouleHeaterOutput();
					if (powerOutput.Valid) {
						pulsePower=powerOutput.Value;
					} else {
						double ampouleHeaterRMin=25.0;
						double ampouleHeaterR=100.0;
						double ampouleHeaterVoltage=23.125/(8*ampouleHeaterR+ampouleHeaterRMin);
						double ampouleHeaterCurrent=ampouleHeaterVoltage*ampouleHeaterR;
						pulsePower=ampouleHeaterVoltage*ampouleHeaterCurrent;
					}
					m_owner.m_pulsePower=pulsePower;
				}
				// Reject is raised before the output changes, so samples taken during the switch
				// are flagged.
				m_owner.m_reject=true;
				server.CalibrationPowerEnabled=m_outputEnabled;
				m_owner.m_isCalibrationPowerEnabled=m_outputEnabled;
			}
		}
	}
}
