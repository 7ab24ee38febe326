/*
 * Reads the target RH currently set on a flow controller.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{
	public interface IReadTargetRHInterface
	{
		double GetTargetRH();

	} // IReadTargetRHInterface
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
