/*
 * Two ways to specify a flow scan: by duration or by rate.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers.RunSequence
{
  public enum ScanParameter
  {
    Duration,
    Rate
  }
}
