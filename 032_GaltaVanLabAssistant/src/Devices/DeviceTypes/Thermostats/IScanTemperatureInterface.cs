/*
 * Extends target-temperature setting with timed scans. ScanToTemperature moves to a temperature
 * over a duration, optionally coaxing calorimeters on the given heatsinks. ResumeTemperatureScan
 * restarts a scan from its start time and endpoints. Start, end and abort are reported through
 * handler collections.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
  using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
  using GaltaVan.Util;

  /// <summary>
  /// Same shape as the flow-controller ScanEventHandler, but a separate type in this namespace.
  /// </summary>
  public delegate void ScanEventHandler(object source, ScanEventArgs e);

  public interface IScanTemperatureInterface : ISetTargetTemperatureInterface, IReadTargetTemperatureInterface
  {
    void ScanToTemperature(double temperature, double duration, bool coaxCalorimeters, HeatsinkId[] idHeatsinks);
    void ResumeTemperatureScan(AbsTime timeStartScan, double startTemperature, double endTemperature, double duration);

    double ApproximateShortestScanDuration(double startTemperature, double endTemperature);

    ScanData CurrentScan { get; }

    EventHandlerCollection<ScanEventArgs> ScanStarted { get; }
    EventHandlerCollection<ScanEventArgs> ScanEnded { get; }
    EventHandlerCollection ScanAborted { get; }
  }
}
