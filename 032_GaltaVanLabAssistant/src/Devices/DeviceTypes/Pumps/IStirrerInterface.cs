/*
 * Sets the stirrer rate in rps; MaxRate is nullable, so a maximum may be absent.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps
{
  public interface IStirrerInterface
  {
    double? MaxRate { get; }
    void SetStirrerRate(double rps);
  }
}
