/*
 * Adds a heatsink identifier to the signal-conditions contract for calorimeter signals.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  using GaltaVan.LabAssistant.Devices.DeviceTypes.Common;

  public interface ICalorimeterSignalInterface : ISignalConditionsProvider
  {
    HeatsinkId IdHeatsink { get; }
  }
}
