/*
 * Gets or sets total flow and exposes its minimum and maximum.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{
	public interface ISetTotalFlowInterface
	{
    double TotalFlow { get; set;}
    double MaxTotalFlow { get; }
    double MinTotalFlow { get; }
  }
}
