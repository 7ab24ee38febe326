/*
 * Sets a target RH and estimates the time until it is reached. Exposes the MinRH and MaxRH limits
 * and raises TargetRHSet and TargetRHReached events through the RHSetEventHandler delegate
 * declared here.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{

	public delegate void RHSetEventHandler(object source, RHSetEventArgs e);

	public interface ISetTargetRHInterface : IReadTargetRHInterface
	{
		void SetTargetRH(double rh);
		double ApproximateDurationUntilTargetRHReached();

		double MaxRH { get; }

		double MinRH { get; }


		event RHSetEventHandler TargetRHSet;

		event RHSetEventHandler TargetRHReached;

	} // ISetTargetRHInterface
} // namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
