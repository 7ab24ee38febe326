/*
 * Exposes a pump unit as a server device: it builds persistent, volatile and history data,
 * registers with the device managers, and relays unit callbacks into data values and DeviceImpl
 * reports. Construction reads the firmware version, then init runs startupUnit (data, listener,
 * Open, InitUnit) and registration, in that order. Units of type LundPumpRPCUnit also get two
 * stirrers with target, regulation and reported rate/output data. A CommunicationFailed event
 * unregisters the device once. Settings calls report success or failure through
 * ActionSuccess/ActionFailure instead of throwing, except the stirrer getters.
 */
using System;

using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Unsorted;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump {
	public class LundPumpServerDevice : ServerDevice {

		/// <summary>
		/// Started in the constructor; the stirrer DelayedSetters below hand their reported values
		/// to this worker.
		/// </summary>
		private SequentialWorker workPostponer = new SequentialWorker();
		
		/// <summary>
		/// Cap on stored injection records; dispenseStarted drops the oldest entry beyond this.
		/// </summary>
		private const int InjectionHistoryLength = 50;

		internal IPumpUnit unit;
		private Listener listener;
		private LundPumpDeviceImpl deviceImpl;
		private DataSet pumpData;
		private VectorValue injections;
		private DataSet currentInjectionData;

		/// <summary>
		/// One setter per stirrer. The entries stay null when the unit has no stirrers, which the
		/// report handlers check for.
		/// </summary>
		private DelayedSetter[] currOutputSetters = new DelayedSetter[2];
		private DelayedSetter[] currRateSetters = new DelayedSetter[2];

		private string[] capabilities;
		
		private bool isConnected;
		
		/// <summary>
		/// The failure handler is subscribed before init, so a failure during Open calls Disconnect
		/// while isConnected is still false, and nothing is unregistered.
		/// </summary>
		internal LundPumpServerDevice(IPumpUnit unit): base("TM0x1000","TMLP" + unit.ModuleNumber,""){
			this.unit = unit;
			
			listener = new Listener(this);
			workPostponer.Start(System.Threading.ThreadPriority.Normal, true, "Pump");
			unit.CommunicationFailed += new EventHandler(unit_CommunicationFailed);
			
			int version = unit.Version;
			
			init(version);
		}

		/// <summary>
		/// Stirrer support is decided by unit type alone. Every stirrer member casts unit to
		/// LundPumpRPCUnit after checking this.
		/// </summary>
		internal bool HasStirrers {
			get {
				return unit is LundPumpRPCUnit;
			}
		}
		
		/// <summary>
		/// Firmware version 534 or higher adds continuousDispense to the capabilities. The unit is
		/// fully started before the device is announced to either manager, and isConnected is set
		/// last so Disconnect acts only on a registered device.
		/// </summary>
		private void init(int version) {
			startupUnit();
			
			if (version >= 534) {
				capabilities = new string[]{"dispense", "continuousDispense"};
			}
			else {
				capabilities = new string[]{"dispense"};
			}
			ServerDeviceManager.newDevice(this);
			DeviceManager.Local.AddDevice(DeviceImpl);
			
			isConnected = true;
		}

		/// <summary>
		/// deviceImpl is created before the listener is attached because every Listener callback
		/// goes through owner.DeviceImpl. The syringe handlers push later edits of length or volume
		/// to the unit.
		/// </summary>
		private void startupUnit() {
			InitDataSet();
			InitLoggers();

			deviceImpl = new LundPumpDeviceImpl(this);

			DataSet pd = PersistentData;
			pd.getValue("publicData.syringeLength").ValueChanged.Add(new ValueChangedEventHandler(syringeData_ValueChanged));
			pd.getValue("publicData.syringeVolume").ValueChanged.Add(new ValueChangedEventHandler(syringeData_ValueChanged));
				
			unit.AddListener(listener);
			unit.Open();
				
			InitUnit();
		}
		
		/// <summary>
		/// The guard makes repeated failure events unregister only once. Removing a fresh delegate
		/// works because C# delegates compare equal by target and method.
		/// </summary>
		private void Disconnect() {
			if (isConnected) {
				isConnected = false;
				unit.CommunicationFailed -= new EventHandler(unit_CommunicationFailed);
				DeviceManager.Local.RemoveDevice(deviceImpl);
				ServerDeviceManager.lostDevice(this);
			}
		}
		
		/// <summary>
		/// pumpData nests the three base data sets under the names persistentData, volatileData and
		/// histories. Listener therefore writes paths such as persistentData.publicData.upperLimit.
		/// Stirrer data sets exist only for stirrer units.
		/// </summary>
		protected void InitDataSet() {
			try {
				InitDataSet(false);

				pumpData = new DataSet("LundPumpData");
				pumpData.addValue(PersistentData, "persistentData");
				pumpData.addValue(VolatileData, "volatileData");
				pumpData.addValue(HistoriesData, "histories");
	
				DataSet pd = PersistentData;
				DataSet vd = VolatileData;
				
				DataSetUtil.addIntegerValue(pd, "publicData.upperLimit");
				DataSetUtil.addIntegerValue(pd, "publicData.lowerLimit");
				DataSetUtil.addFloatValue(pd, "publicData.syringeLength", 0.06);
				DataSetUtil.addFloatValue(pd, "publicData.syringeVolume", 0.00025);

				DataSetUtil.addIntegerValue(vd, "publicData.currentPosition");
				DataSetUtil.addFloatValue(vd, "publicData.revsPerMM");

				injections = DataSetUtil.addVector(pd, "publicData.injections");
	
				if (HasStirrers) {
					for (int i = 0; i < 2; i++) {
						DataSet ppd = DataSetUtil.addDataSet(pd, "publicData.stirrer" + (i + 1));
						DataSetUtil.addFloatValue(ppd, "targetRate", 0);
						DataSetUtil.addBooleanValue(ppd, "targetRegulated", true);
						DataSetUtil.addBooleanValue(ppd, "regulationPreference", true);
						
						DataSet pvd = DataSetUtil.addDataSet(vd, "publicData.stirrerState" + (i + 1));
						DataSetUtil.addFloatValue(pvd, "targetRate");
						DataSetUtil.addBooleanValue(pvd, "targetRegulated");
						FloatValue currRate = DataSetUtil.addFloatValue(pvd, "currentRate", 0.0);
						FloatValue currOutput = DataSetUtil.addFloatValue(pvd, "currentOutput", 0.0);
						currRateSetters[i] = new DelayedSetter(workPostponer, currRate, DelayedSetMethod.Normal);
						currOutputSetters[i] = new DelayedSetter(workPostponer, currOutput, DelayedSetMethod.Normal);
					}
				}
				
				// Walks the persisted injection list from its end and removes entries whose time
				// is not before now, stopping at the first older entry. Entries further toward the
				// front are kept regardless of their time.
				AbsTime cutoff = AbsTime.Now;
				while (injections.Count > 0) {
					DataSet injection = (DataSet)injections[injections.Count - 1];
					AbsTime time = injection.GetTime("time");
					if (time < cutoff)
						break;
					injections.RemoveAt(injections.Count - 1);
				}
			}
			catch (DataSetException e) {
				Unexpected.exception(e);
			}
		}
		
		/// <summary>
		/// Copies the stored syringe geometry into the unit. It is called at start-up and on each
		/// change of either value.
		/// </summary>
		private void UpdateSyringe() {
			unit.SyringeLength = PersistentData.getRawFloat("publicData.syringeLength");
			unit.SyringeVolume = PersistentData.getRawFloat("publicData.syringeVolume");
		}
		
		/// <summary>
		/// The revs-per-mm value is read back from the unit rather than stored. For stirrer units,
		/// report events are subscribed here, and each stirrer's current set rate is copied into
		/// volatile data. A stirrer whose set rate is null is left at its defaults.
		/// </summary>
		private void InitUnit() {
			UpdateSyringe();
			
			VolatileData.setFloat("publicData.revsPerMM", unit.RevolutionsPerMM);
			
			
			
			if (HasStirrers) {
				LundPumpRPCUnit lm = (LundPumpRPCUnit)unit;
				lm.StirrerOutputReport += new StirrerOutputEventHandler(unit_StirrerOutputReport);
				lm.StirrerRateReport += new StirrerRateEventHandler(unit_StirrerRateReport);
				for (int i = 0; i < 2; i++) {
					StirrerSetRate r = lm.GetStirrerSetRate(i);
					if (r != null) {
						DataSet d = GetStirrerVolatileData(i);
						d.setFloat("targetRate", r.Rate);
						d.setBoolean("targetRegulated", r.IsRegulated);
					}
				}
				
				VolatileData.setFloat("publicData.approxStirrerMaxRate", lm.StirrerMaxRate);
				VolatileData.setInteger("publicData.stirrerPulsesPerRev", lm.StirrerPulsesPerRev);
			}
		}

		private void syringeData_ValueChanged(object sender, ValueChangedEventArgs e) {
			UpdateSyringe();
		}

		/// <summary>
		/// The resource string picked by pump type is used as a format with hostName, the text port
		/// and the module number as arguments 0, 1 and 2.
		/// </summary>
		protected override String GetGenericName(String hostName) {
			string key;
			switch (unit.PumpType) {
				case LundPumpUnitTypes.Lund2Unit:
					key = LabAssistantResources.GetDefaultString("lundPump2DeviceName");
					break;
				case LundPumpUnitTypes.Lund3Unit:
					key = LabAssistantResources.GetDefaultString("lundPump3DeviceName");
					break;
				default:
					key = LabAssistantResources.GetDefaultString("lundPumpDeviceName");
					break;
			}
			return String.Format(key, hostName, "port", unit.ModuleNumber);
		}
		
		internal LundPumpDeviceImpl DeviceImpl {
			get {
				return deviceImpl;
			}
		}
		
		internal DataSet PumpData {
			get {
				return pumpData;
			}
		}

		protected override void ReportNameChanged(String name, String shortName) {
			DeviceImpl.ReportNameChanged(name, shortName);
		}

		protected override String getProductNameShort() {
			return "LundPump";
		}

		private void unit_CommunicationFailed(object sender, EventArgs e) {
			Disconnect();
		}
		
		
		/// <summary>
		/// The setter stores the value the unit reports after the write, not the requested value. A
		/// rejected write is reported through AdvancedActionFailure and leaves the stored value
		/// unchanged.
		/// </summary>
		internal double ThreadPitch {
			get {
				return unit.RevolutionsPerMM;
			}
			set {
				try {
					unit.RevolutionsPerMM = value;
					VolatileData.setFloat("publicData.revsPerMM", unit.RevolutionsPerMM);
					AdvancedActionSuccess("Thread pitch was set to " + value + " revs/mm");
				}
				catch (Exception e) {
					AdvancedActionFailure("Failed to set thread pitch to " + value + " revs/mm", e);
				}
			}
		}

		internal bool CanSetThreadPitch {
			get {
				return unit.CanSetRevolutionsPerMM;
			}
		}
		

		/// <summary>
		/// The getter throws for units without stirrers. The setter catches that and reports it as
		/// a failed advanced action, then stores the rate as read back from the unit.
		/// </summary>
		internal double ApproxMaxStirrerRate {
			get {
				if (!HasStirrers)
					throw new InvalidOperationException("Device has no stirrer");
				LundPumpRPCUnit lm = (LundPumpRPCUnit)unit;
				return lm.StirrerMaxRate;
			}
			set {
				try {
					if (!HasStirrers)
						throw new InvalidOperationException("Device has no stirrer");
					LundPumpRPCUnit lm = (LundPumpRPCUnit)unit;
					lm.StirrerMaxRate = value;
					VolatileData.setFloat("publicData.approxStirrerMaxRate", lm.StirrerMaxRate);
					AdvancedActionSuccess("Set approximate max stirrer rate to " + value + " revs/min");
				}
				catch (Exception e) {
					AdvancedActionFailure("Failed to set approximate max stirrer rate to " + value + " revs/min", e);
				}
			}
		}

		/// <summary>
		/// Same pattern as ApproxMaxStirrerRate: the getter throws without stirrers, and the setter
		/// reports failure and stores the read-back value.
		/// </summary>
		internal int StirrerPulsesPerRev {
			get {
				if (!HasStirrers)
					throw new InvalidOperationException("Device has no stirrer");
				LundPumpRPCUnit lm = (LundPumpRPCUnit)unit;
				return lm.StirrerPulsesPerRev;
			}
			set {
				try {
					if (!HasStirrers)
						throw new InvalidOperationException("Device has no stirrer");
					LundPumpRPCUnit lm = (LundPumpRPCUnit)unit;
					lm.StirrerPulsesPerRev = value;
					VolatileData.setInteger("publicData.stirrerPulsesPerRev", lm.StirrerPulsesPerRev);
					AdvancedActionSuccess("Set stirrer pulses per revolution to " + value + " pulses/rev");
				}
				catch (Exception e) {
					AdvancedActionFailure("Failed to set stirrer pulses per revolution to " + value + " pulses/rev", e);
				}
			}
		}


		/// <summary>
		/// Stirrer index 0 or 1 maps to data set names ending in 1 or 2.
		/// </summary>
		private DataSet GetStirrerPersistentData(int indexStirrer) {
			if (indexStirrer < 0 || indexStirrer > 1)
				throw new ArgumentException("Illegal stirrer index");
			return PersistentData.getDataSet("publicData.stirrer" + (indexStirrer + 1));
		}
	
		
		private DataSet GetStirrerVolatileData(int indexStirrer) {
			if (indexStirrer < 0 || indexStirrer > 1)
				throw new ArgumentException("Illegal stirrer index");
			return VolatileData.getDataSet("publicData.stirrerState" + (indexStirrer + 1));
		}

		/// <summary>
		/// Throws instead of reporting, so callers such as the two-argument SetStirrerRate must
		/// catch. The read is done under a read lock on the stirrer's persistent data.
		/// </summary>
		internal bool GetStirrerRegulationPreference(int indexStirrer) {
			if (!HasStirrers)
				throw new InvalidOperationException("Device has no stirrer");
			if (indexStirrer < 0 || indexStirrer > 1)
				throw new ArgumentException("Illegal stirrer index");
			DataSet d = GetStirrerPersistentData(indexStirrer);
			
			bool result;
			using (d.Lock(LockType.READ)) {
				result = d.getRawBoolean("regulationPreference");
			}
			return result;
		}
	
		/// <summary>
		/// Only records the preference. Nothing is sent to the unit until the next rate is set.
		/// </summary>
		internal void SetStirrerRegulationPreference(int indexStirrer, bool regulated) {
			try {
				if (!HasStirrers)
					throw new InvalidOperationException("Device has no stirrer");
				if (indexStirrer < 0 || indexStirrer > 1)
					throw new ArgumentException("Illegal stirrer index");

				DataSet pd = GetStirrerPersistentData(indexStirrer);
				using (pd.Lock(LockType.WRITE)) {
					pd.setBoolean("regulationPreference", regulated);
				}
				ActionSuccess("Set stirrer #" + indexStirrer + " regulation preference to " + regulated);
			}
			catch (Exception e) {
				ActionFailure("Failed to set stirrer #" + indexStirrer + " regulation preference to " + regulated, e);
			}
		}
		
		
		/// <summary>
		/// Validates stirrer support, index and a non-negative rate before sending the command to
		/// the unit. If the unit call throws, no data is changed. Regulated rates use
		/// SetStirrerRate; otherwise an approximate unregulated rate is sent.
		/// </summary>
		private void DoSetStirrerRate(int indexStirrer, double rate, bool regulated) {
			if (!HasStirrers)
				throw new InvalidOperationException("Device has no stirrer");
			if (indexStirrer < 0 || indexStirrer > 1)
				throw new ArgumentException("Illegal stirrer index");
			if (rate < 0)
				throw new ArgumentException("Illegal rate");
			
			LundPumpRPCUnit lpu = (LundPumpRPCUnit)unit;
				
			if (regulated)
				lpu.SetStirrerRate(indexStirrer, rate);
			else
				lpu.SetStirrerApproximateUnregulatedRate(indexStirrer, rate);
			
			DataSet pd = GetStirrerPersistentData(indexStirrer);
			using (pd.Lock(LockType.WRITE)) {
				pd.setFloat("targetRate", rate);
				pd.setBoolean("targetRegulated", regulated);
				// A zero rate keeps the stored preference. For example, after a regulated rate of
				// 5 then SetStirrerRate(i, 0, false), the preference stays true, and a later
				// SetStirrerRate(i, 5) regulates again.
				if (rate > 0)
					pd.setBoolean("regulationPreference", regulated);
			}

			DataSet vd = GetStirrerVolatileData(indexStirrer);
			using (pd.Lock(LockType.WRITE)) {
				vd.setFloat("targetRate", rate);
				vd.setBoolean("targetRegulated", regulated);
			}
		}

		internal void SetStirrerRate(int indexStirrer, double rate, bool regulated) {
			try {
				DoSetStirrerRate(indexStirrer, rate, regulated);
				ActionSuccess("Set stirrer #" + indexStirrer + " rate to " + rate + (regulated ? ", regulated" : ""));
			}
			catch (Exception e) {
				ActionFailure("Failed to set stirrer #" + indexStirrer + " rate to " + rate + (regulated ? ", regulated" : ""), e);
			}
		}
		
		/// <summary>
		/// Uses the stirrer's stored regulation preference instead of an explicit flag. Errors from
		/// reading it are reported like any other failure.
		/// </summary>
		internal void SetStirrerRate(int indexStirrer, double rate) {
			try {
				bool regulate = GetStirrerRegulationPreference(indexStirrer);
				DoSetStirrerRate(indexStirrer, rate, regulate);
				
				ActionSuccess("Set stirrer #" + indexStirrer + " rate to " + rate + ". Regulation preference was " + regulate);
			}
			catch (Exception e) {
				ActionFailure("Failed to set stirrer #" + indexStirrer + " rate to " + rate, e);
			}
		}

		/// <summary>
		/// Indexes outside 0..1 are ignored. A null setter means the stirrer data was never built.
		/// </summary>
		private void unit_StirrerRateReport(object sender, StirrerRateEventArgs e) {
			if (e.IndexStirrer < 0 || e.IndexStirrer >= 2)
				return;
			DelayedSetter setter = currRateSetters[e.IndexStirrer];
			if (setter != null)
				setter.Set(e.Rate);		
		}

		private void unit_StirrerOutputReport(object sender, StirrerOutputEventArgs e) {
			if (e.IndexStirrer < 0 || e.IndexStirrer >= 2)
				return;
			DelayedSetter setter = currOutputSetters[e.IndexStirrer];
			if (setter != null)
				setter.Set(e.Output);		
		}

		
		
		/// <summary>
		/// Bridges unit callbacks to the device. Limits and position are written into pumpData and
		/// then reported through DeviceImpl, while button and action events are only forwarded.
		/// </summary>
		private sealed class Listener: ILundPumpUnitListener, IEventListener {
			private LundPumpServerDevice owner;
			
			internal Listener(LundPumpServerDevice owner) {
				this.owner = owner;
			}
			
			public void upperLimitReached(int position) {
				owner.PumpData.setInteger("persistentData.publicData.upperLimit", position);
				owner.DeviceImpl.ReportUpperLimitReached(position);
			}

			public void lowerLimitReached(int position) {
				owner.PumpData.setInteger("persistentData.publicData.lowerLimit", position);
				owner.DeviceImpl.ReportLowerLimitReached(position);
			}
			
			public void positionReport(int position, AbsTime time) {
				owner.PumpData.setInteger("volatileData.publicData.currentPosition", position);
				owner.DeviceImpl.ReportPosition(position, time);
			}

			public void buttonPressed() {
				owner.DeviceImpl.ReportButtonPressed();
			}
			
			
			public void actionStarted(LundPumpAction action) {
				owner.DeviceImpl.ReportActionStarted(action);
			}
			
			public void actionStopped(LundPumpAction action) {
				owner.DeviceImpl.ReportActionStopped(action);
			}
			
			
			/// <summary>
			/// Builds an injection record with text formatted from a resource string. The record is
			/// kept as currentInjectionData so dispenseEnded or dispenseFailed can update it.
			/// </summary>
			public void dispenseStarted(AbsTime time, double volume, double duration) {
				DataSet d = new DataSet();
				
				d.SetTime("time", time);
				String format = LabAssistantResources.GetDefaultString("pump_injectionVol");
				String volumeText = NumberConvert.DoubleToString(volume, "#.000 p") + "l";
				String text = String.Format(format, volumeText);
				d.setString("text", text);
				d.setFloat("volume", volume);
				d.setFloat("duration", duration);
				d.setBoolean("failed", false);
				
				owner.currentInjectionData = d;
				
				owner.injections.Add(d);
				// New records are appended, so index 0 is the oldest. The 51st add removes it,
				// keeping 50.
				if (owner.injections.Count > InjectionHistoryLength)
					owner.injections.RemoveAt(0);
				
				owner.DeviceImpl.ReportDispenseStarted(time, volume, duration);
			}
			
			/// <summary>
			/// Overwrites the record with the final volume and duration, then clears it so a later
			/// end or failure cannot touch it. The report carries the local current time, not a
			/// unit time. Without a preceding start, it only reports.
			/// </summary>
			public void dispenseEnded(double volume, double duration) {
				AbsTime now = AbsTime.Now;
				
				if (owner.currentInjectionData != null) {
					owner.currentInjectionData.setFloat("volume", volume);
					owner.currentInjectionData.setFloat("duration", duration);
				}
				owner.currentInjectionData = null;
					
				owner.DeviceImpl.ReportDispenseEnded(now, volume, duration);
			}
			
			/// <summary>
			/// Marks the open record as failed and replaces its text. The record stays in the
			/// injection history.
			/// </summary>
			public void dispenseFailed() {
				AbsTime now = AbsTime.Now;
				
				if (owner.currentInjectionData != null) {
					owner.currentInjectionData.setString("text", LabAssistantResources.GetDefaultString("failedInjection"));
					owner.currentInjectionData.setBoolean("failed", true);
				}
				owner.currentInjectionData = null;
										
				owner.DeviceImpl.ReportDispenseFailed(now);
			}
		}
	}
	
	
	/// <summary>
	/// Implements every LundPumpListener callback with an empty virtual body, so a subclass
	/// overrides only the ones it needs.
	/// </summary>
	public class LundPumpAdapter : LundPumpListener {
		
		public virtual void MovePumpCallback(double _time, int nTicks, float timePerMM) {}
		
		public virtual void UserIntervention(int motion) {}
		public virtual void PumpMovement(int direction) {}
		public virtual void PumpLimitReached(bool upperLimit, int position) {}
		public virtual void PumpPosition(double time, int position) {}
		public virtual void MoveCompleted(double time, int nTicks) {}
		public virtual void MoveAborted(double time) {}
		
		
		public virtual void StirrerRate(double time, int indexStirrer, float rpsStirrer, bool inexactRate) {}
		public virtual void StirrerOutput(double time, float outputStirrer1, float outputStirrer2) {}
	
		public virtual void ComErrorReport(int nStrayBytes, int nInterruptedPackets, int nDiscardedPackets, int nBad485Checksums, int nBadTransporterChecksums, int nMissedPackets) {}
	}
}
