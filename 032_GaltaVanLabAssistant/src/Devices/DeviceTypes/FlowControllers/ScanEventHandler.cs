/*
 * Handler signature for flow-controller scan events carrying ScanEventArgs.
 */
namespace GaltaVan.LabAssistant.Devices.DeviceTypes.FlowControllers
{
	public delegate void ScanEventHandler(object source, ScanEventArgs e);
}
