/*
 * Two measurement modes: differential only, or separate signals plus differential.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public enum NonDifferentialMeasurement
  {
    OnlyDifferential = 0,
    SeparateAndDifferential = 1
  }
}
