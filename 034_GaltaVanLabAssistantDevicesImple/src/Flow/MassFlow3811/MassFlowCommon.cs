/*
 * Holds the shared device-type identifier constant for this flow control device.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.MassFlow3811
{
	public class MassFlowCommon
	{
		public const string IdDeviceType = "FlowControl3811";

		public MassFlowCommon() : base()
		{
		}
	}
}
