/*
 * Exposes a pump to clients as a LundPumpDevice. Each member either checks the caller's rights
 * first or reads a capability flag or stirrer value directly. Calls then go to the IPumpUnit taken
 * from the server device, or to the server device itself. Most queries demand view rights, and
 * actions and syringe or stirrer settings demand change-settings rights. The thread pitch and
 * stirrer calibration setters demand advanced-settings rights. Pump commands log their outcome
 * through ActionSuccess or ActionFailure instead of letting exceptions reach the caller. The
 * internal Report methods wrap positions, actions and dispense progress in event args and raise
 * the matching events.
 */
using System;
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump {
  internal class LundPumpDeviceImpl : LundPumpDevice {
    private readonly LundPumpServerDevice serverDevice;
    private readonly IPumpUnit unit;

    /// <summary>
    /// The unit is read once from the server device here and used for every later call.
    /// </summary>
    internal LundPumpDeviceImpl(LundPumpServerDevice serverDevice) : base(serverDevice, serverDevice.PumpData) {
      this.serverDevice = serverDevice;
      unit = serverDevice.unit;
    }

    private LundPumpServerDevice ServerDevice => serverDevice;

    #region LundPumpDevice Members

    public override Device[] GetContainerDevices() => ServerSideDevice.GetContainerDevices(ServerDevice);

    internal void ReportNameChanged(string name, string shortName) =>
        OnNameChanged(name, shortName);

    /// <summary>
    /// Builds a DataSet with a fixed heritage chain, then adds the device id, pump type and module
    /// number. The version entry depends on the unit's concrete type, followed by the
    /// access-control id as a GUID string and the syringe and drive figures as floats.
    /// </summary>
    public override SerializableValue GetDeviceInformation() {
      DemandViewDevice();
      DataSet answer = new DataSet();

      answer.Heritage = new Heritage("TAM3NanoCalorimeterInfo:TAM3CalorimeterInfo:RenbenexTAM3DeviceInfo:DeviceInfo");

      answer.setString("idDevice", "Device id", IdDevice);
      IPumpUnit unitX = unit;
      answer.setInteger("pumpType", "Pump type", unitX.PumpType);
      answer.setInteger("moduleNumber", "Module number", unitX.ModuleNumber);

      // An RPC unit reports its version as lowercase hex under promVer, so 0x1A3 becomes "1a3". A
      // LundPumpUnit reports an integer under version, and any other unit type gets no version
      // entry.
      if (unitX is LundPumpRPCUnit) {
        LundPumpRPCUnit unitRPC = (LundPumpRPCUnit)unitX;
        answer.setString("promVer", "PROM version", unitRPC.Version.ToString("x"));
      } else if (unitX is LundPumpUnit) {
        LundPumpUnit unit3812_5 = (LundPumpUnit)unitX;
        answer.setInteger("version", "Version", unit3812_5.Version);      
      }
      
      AcoId acoId = GetDeviceAcoId(null);
      answer.setString("acoId", acoId.ToGuid().ToString());

      answer.setFloat("revsPerMM", "Revolutions per mm", unitX.RevolutionsPerMM);
      answer.setFloat("stepsPerMM", "Steps per mm", unitX.StepsPerMillimeter);
      answer.setFloat("syringeLength", "Syringe length", unitX.SyringeLength);
      answer.setFloat("syringeVolume", "Syringe volume", unitX.SyringeVolume);
      
      return new SerializableValue(answer, false);
    }

    /// <summary>
    /// This query and the conversions and calculations below only demand view rights before asking
    /// the unit.
    /// </summary>
    public override LundPumpAction GetCurrentAction() {
      DemandViewDevice();
      return unit.CurrentAction;
    }

    public override int VolumeToSteps(double injVol) {
      DemandViewDevice();
      return unit.VolumeToSteps(injVol);
    }

    public override double StepsToVolume(int steps) {
      DemandViewDevice();
      return unit.StepsToVolume(steps);
    }

    /// <summary>
    /// Reading needs view rights, but changing the pitch needs advanced-settings rights.
    /// </summary>
    public override double ThreadPitch {
      get {
        DemandViewDevice();
        return ServerDevice.ThreadPitch;
      }
      set {
        DemandChangeAdvancedSettings();
        ServerDevice.ThreadPitch = value;
      }
    }

    /// <summary>
    /// No rights check is made before this flag is read.
    /// </summary>
    public override bool CanSetThreadPitch => ServerDevice.CanSetThreadPitch;

    /// <summary>
    /// Any exception from the unit is caught and passed to ActionFailure, so the caller gets no
    /// exception and learns of failure only through that report. The messages give the volume in
    /// litres and the duration in seconds.
    /// </summary>
    public override void Dispense(double volume, double duration) {
      DemandChangeSettings();
      try {
        unit.Dispense(volume, duration);
        ServerDevice.ActionSuccess($"Dispensing {volume}l over {duration}s");
      } catch (Exception ex) {
        ServerDevice.ActionFailure($"Failed to dispense {volume}l over {duration}s", ex);
      }
    }

    public override void Stop() {
      DemandChangeSettings();
      try {
        unit.Stop();
        ServerDevice.ActionSuccess("Stopped");
      } catch (Exception ex) {
        ServerDevice.ActionFailure("Failed to stop", ex);
      }
    }

    public override double CalculateExactDispenseVolume(double volume) {
      DemandViewDevice();
      return unit.CalculateExactDispenseVolume(volume);
    }

    public override double CalculateExactDispenseDuration(double volume, double duration) {
      DemandViewDevice();
      return unit.CalculateExactDispenseDuration(volume, duration);
    }

    /// <summary>
    /// The fast, slow and toggle movement commands that follow all use the same demand, try,
    /// ActionSuccess and ActionFailure pattern, each with its own message.
    /// </summary>
    public override void FastForward() {
      DemandChangeSettings();
      try {
        unit.FastForward();
        ServerDevice.ActionSuccess("Started fast forward");
      } catch (Exception ex) {
        ServerDevice.ActionFailure("Failed to start fast forward", ex);
      }
    }

    public override void FastBackward() {
      DemandChangeSettings();
      try {
        unit.FastBackward();
        ServerDevice.ActionSuccess("Started fast backward");
      } catch (Exception ex) {
        ServerDevice.ActionFailure("Failed to start fast backward", ex);
      }
    }

    public override void ToggleFastForward() {
      DemandChangeSettings();
      try {
        unit.ToggleFastForward();
        ServerDevice.ActionSuccess("Toggled fast forward");
      } catch (Exception ex) {
        ServerDevice.ActionFailure("Failed to toggle fast forward", ex);
      }
    }

    public override void ToggleFastBackward() {
      DemandChangeSettings();
      try {
        unit.ToggleFastBackward();
        ServerDevice.ActionSuccess("Toggled fast backward");
      } catch (Exception ex) {
        ServerDevice.ActionFailure("Failed to toggle fast backward", ex);
      }
    }

    public override void SlowForward() {
      DemandChangeSettings();
      try {
        unit.SlowForward();
        ServerDevice.ActionSuccess("Started slow forward");
      } catch (Exception ex) {
        ServerDevice.ActionFailure("Failed to start slow forward", ex);
      }
    }

    public override void SlowBackward() {
      DemandChangeSettings();
      try {
        unit.SlowBackward();
        ServerDevice.ActionSuccess("Started slow backward");
      } catch (Exception ex) {
        ServerDevice.ActionFailure("Failed to start slow backward", ex);
      }
    }

    public override void ToggleSlowForward() {
      DemandChangeSettings();
      try {
        unit.ToggleSlowForward();
        ServerDevice.ActionSuccess("Toggled slow forward");
      } catch (Exception ex) {
        ServerDevice.ActionFailure("Failed to toggle slow forward", ex);
      }
    }

    public override void ToggleSlowBackward() {
      DemandChangeSettings();
      try {
        unit.ToggleSlowBackward();
        ServerDevice.ActionSuccess("Toggled slow backward");
      } catch (Exception ex) {
        ServerDevice.ActionFailure("Failed to toggle slow backward", ex);
      }
    }

    /// <summary>
    /// Returns the unit's Version property; GetDeviceInformation formats that value differently for
    /// each unit type.
    /// </summary>
    public override int GetVersion() {
      DemandViewDevice();
      return unit.Version;
    }

    /// <summary>
    /// Stores the volume in the persistent pump data rather than sending it to the unit; a failed
    /// write goes to ActionFailure.
    /// </summary>
    public override void SetSyringeVolume(double volume) {
      DemandChangeSettings();
      try {
        PumpData.setFloat("persistentData.publicData.syringeVolume", volume);
        ServerDevice.ActionSuccess($"Syringe volume set to {volume}l");
      } catch (Exception ex) {
        ServerDevice.ActionFailure($"Failed to set syringe volume to {volume}l", ex);
      }
    }

    /// <summary>
    /// Stored in metres under the persistent pump data path, with the same failure handling as the
    /// volume setter.
    /// </summary>
    public override void SetSyringeLength(double length) {
      DemandChangeSettings();
      try {
        PumpData.setFloat("persistentData.publicData.syringeLength", length);
        ServerDevice.ActionSuccess($"Syringe length set to {length}m");
      } catch (Exception ex) {
        ServerDevice.ActionFailure($"Failed to set syringe length to {length}m", ex);
      }
    }

    /// <summary>
    /// Upper and lower limit events carry only the step position.
    /// </summary>
    internal void ReportUpperLimitReached(int position) {
      PumpPositionEventArgs e = new PumpPositionEventArgs(position);
      upperLimitReached.Invoke(this, e);
    }

    internal void ReportLowerLimitReached(int position) {
      PumpPositionEventArgs e = new PumpPositionEventArgs(position);
      lowerLimitReached.Invoke(this, e);
    }

    /// <summary>
    /// Position reports are the only position events that also carry a time stamp.
    /// </summary>
    internal void ReportPosition(int position, AbsTime time) {
      TimedPumpPositionEventArgs e = new TimedPumpPositionEventArgs(position, time);
      positionReport.Invoke(this, e);
    }

    internal void ReportButtonPressed() => buttonPressed.Invoke(this, EventArgs.Empty);

    internal void ReportActionStarted(LundPumpAction action) {
      PumpActionEventArgs e = new PumpActionEventArgs(action);
      actionStarted.Invoke(this, e);
    }

    internal void ReportActionStopped(LundPumpAction action) {
      PumpActionEventArgs e = new PumpActionEventArgs(action);
      actionStopped.Invoke(this, e);
    }

    /// <summary>
    /// Start and end of a dispense share one args type with time, volume and duration.
    /// </summary>
    internal void ReportDispenseStarted(AbsTime time, double volume, double duration) {
      TimedPumpVolumeEventArgs e = new TimedPumpVolumeEventArgs(time, volume, duration);
      dispenseStarted.Invoke(this, e);
    }

    internal void ReportDispenseEnded(AbsTime time, double volume, double duration) {
      TimedPumpVolumeEventArgs e = new TimedPumpVolumeEventArgs(time, volume, duration);
      dispenseEnded.Invoke(this, e);
    }

    /// <summary>
    /// A failed dispense carries only its time.
    /// </summary>
    internal void ReportDispenseFailed(AbsTime time) {
      AbsTimeEventArgs e = new AbsTimeEventArgs(time);
      dispenseFailed.Invoke(this, e);
    }

    /// <summary>
    /// The stirrer flag and the rate and pulse getters below pass through without a rights check.
    /// </summary>
    public override bool HasStirrers => ServerDevice.HasStirrers;

    /// <summary>
    /// Setting this calibration value needs advanced-settings rights.
    /// </summary>
    public override double ApproxMaxStirrerRate {
      get => ServerDevice.ApproxMaxStirrerRate;
      set {
        DemandChangeAdvancedSettings();
        ServerDevice.ApproxMaxStirrerRate = value;
      }
    }

    public override int StirrerPulsesPerRev {
      get => ServerDevice.StirrerPulsesPerRev;
      set {
        DemandChangeAdvancedSettings();
        ServerDevice.StirrerPulsesPerRev = value;
      }
    }

    /// <summary>
    /// Reading a stirrer's preference needs view rights, and setting it needs change-settings
    /// rights.
    /// </summary>
    public override bool GetStirrerRegulationPreference(int indexStirrer) {
      DemandViewDevice();
      return ServerDevice.GetStirrerRegulationPreference(indexStirrer);
    }

    public override void SetStirrerRegulationPreference(int indexStirrer, bool regulated) {
      DemandChangeSettings();
      ServerDevice.SetStirrerRegulationPreference(indexStirrer, regulated);
    }

    /// <summary>
    /// This two-argument form leaves the regulation choice to the server device; the overload below
    /// sets it explicitly.
    /// </summary>
    public override void SetStirrerRate(int indexStirrer, double rate) {
      DemandChangeSettings();
      ServerDevice.SetStirrerRate(indexStirrer, rate);
    }

    public override void SetStirrerRate(int indexStirrer, double rate, bool regulated) {
      DemandChangeSettings();
      ServerDevice.SetStirrerRate(indexStirrer, rate, regulated);
    }
    #endregion
  }
}
