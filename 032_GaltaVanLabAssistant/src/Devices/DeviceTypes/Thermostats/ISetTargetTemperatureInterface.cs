/*
 * Sets a target temperature, optionally coaxing calorimeters on the listed heatsinks, with
 * CanCoaxCalorimeters reporting whether coaxing is available. Estimates transition and remaining
 * settling durations and exposes the temperature limits. Reports the target being set and reached
 * through event handler collections.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
  using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
  using GaltaVan.Util;

  public delegate void TemperatureSetEventHandler(object source, TemperatureSetEventArgs e);

  public interface ISetTargetTemperatureInterface : IReadTargetTemperatureInterface
  {
    void SetTargetTemperature(double temperature, bool coaxCalorimeters, HeatsinkId[] idHeatsinks);
    double ApproximateShortestTransition(double startTemperature, double endTemperature);
    double ApproximateDurationUntilTargetTempReached();

    bool CanCoaxCalorimeters { get; }
    double MaxTemperature { get; }
    double MinTemperature { get; }

    EventHandlerCollection<TemperatureSetEventArgs> TargetTemperatureSet { get; }
    EventHandlerCollection<TemperatureSetEventArgs> TargetTemperatureReached { get; }
  }
}
