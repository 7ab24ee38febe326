/*
 * Warns the device of an injection lasting roughly the given duration.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public interface IInjectionReceptacleInterface
  {
    void BraceForInjection(double approxDuration);

  }
}
