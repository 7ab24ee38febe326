/*
 * Adds a flow-switch interval setter to the heated-device temperature setters.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
	public interface IFlowSwitchDevice : IHeatedDevice
	{
		void SetFlowswitchInterval(double interval);
	}
}
