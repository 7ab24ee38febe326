namespace GaltaVan.LabAssistant.Devices.Com
{
	/// <summary>
	/// A connection to a device component that the server has found, such as an RPC client of an
	/// instrument; the RemoteDeviceManager announces each to its subscribers.
	/// </summary>
	public interface RemoteDeviceComponent
	{
	}
}
