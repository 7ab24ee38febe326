/*
 * Two ways to specify a thermostat scan: by duration or by rate.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats.RunSequence
{
  public enum ScanParameter
  {
    Duration,
    Rate
  }
}
