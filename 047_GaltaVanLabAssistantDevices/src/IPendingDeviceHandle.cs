namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Stands for a device that the DeviceManager lists as pending until the device itself is added
	/// in its place.
	/// </summary>
	public interface IPendingDeviceHandle
	{
	}
}
