/*
 * Holds three static capability identifiers, for injection, syringe definition and stirrer
 * control, each built once from a fixed GUID string.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Pumps
{
  public class PumpCapabilityIds
  {
    public static readonly DeviceCapabilityId Inject = new DeviceCapabilityId("{BDB3EE45-BBCF-454f-A51E-15BFF2CB08DF}");
    public static readonly DeviceCapabilityId DefineSyringe = new DeviceCapabilityId("{32FD829D-B70D-4bde-83C5-1FD6E517E099}");
    public static readonly DeviceCapabilityId ControlStirrer = new DeviceCapabilityId("{632FBD92-50A2-4497-8706-87D24D50FFFC}");
  }
}
