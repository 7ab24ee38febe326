/*
 * Gets and sets a syringe's volume and length through paired accessor methods.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps
{
  public interface IDefineSyringeInterface
  {
    void setSyringeVolume(double volume);
    double getSyringeVolume();
    void setSyringeLength(double length);
    double getSyringeLength();
  }
}
