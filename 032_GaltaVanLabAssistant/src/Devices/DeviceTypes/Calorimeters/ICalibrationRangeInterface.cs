/*
 * Exposes two nullable ranges, so an implementer can report neither value.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public interface ICalibrationRangeInterface
  {
    double? FullRange { get; }
    double? CalibrationRange { get; }
  }
}
