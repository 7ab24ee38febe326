using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Experiments.Implementations
{
	/// <summary>
	/// The handle of a USB port, as the USB port monitor hands it to a USB port handler.
	/// </summary>
	public interface IUSBPortHandle : IPortHandle
	{
	}
}
