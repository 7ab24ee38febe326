/*
 * Sets an offset, absolute or relative, with an optional listener told of the change.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters
{
  public interface IDefineOffsetInterface
  {
    void setOffset(double offset, bool relative, IDefineOffsetListener listener);
    void setOffset(double offset, bool relative);
  }
}
