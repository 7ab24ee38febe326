/*
 * Controls a dynamic calibration run and the switch to the dynamically corrected signal. Start and
 * stop report success as booleans, progress is read from the flag and the nullable time left, and
 * three event collections report start, end and failure, each with an absolute time.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  using System;

  using GaltaVan.DataSets;
  using GaltaVan.LabAssistant.DataSets;
  using GaltaVan.Util;

  public interface IDefineDynamicCorrectionInterface
  {
    bool StartDynamicCalibration();
    bool StopDynamicCalibration();
    bool IsPerformingDynamicCalibration { get; }
    TimeSpan? DynamicCalibrationEstimatedTimeLeft { get; }

    void UseDynamicallyCorrectedSignal();
    bool IsUsingDynamicallyCorrectedSignal();

    TimeValue TimeLastCalibrated { get; }

    EventHandlerCollection<AbsTimeEventArgs> DynamicCalibrationStarted { get; }
    EventHandlerCollection<AbsTimeEventArgs> DynamicCalibrationEnded { get; }
    EventHandlerCollection<AbsTimeEventArgs> DynamicCalibrationFailed { get; }
  }
}
