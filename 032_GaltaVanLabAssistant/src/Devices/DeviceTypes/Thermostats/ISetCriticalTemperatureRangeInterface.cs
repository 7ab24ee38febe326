/*
 * Adds a critical temperature range override and returns a handle for that override.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Thermostats
{
  using GaltaVan.LabAssistant.Util;

  public interface ISetCriticalTemperatureRangeInterface
  {
    PersistentHandle AddCriticalTemperatureRangeOverride(RangeEx range);
  }
}
