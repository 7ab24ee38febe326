/*
 * Event delegate whose event arguments carry a device identifier.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex {
	public delegate void DeviceIdEventHandler(object sender, DeviceIdEventArgs e);
}
