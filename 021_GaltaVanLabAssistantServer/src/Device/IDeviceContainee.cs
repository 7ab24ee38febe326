namespace GaltaVan.LabAssistant.Server.Device
{
	using GaltaVan.LabAssistant.Devices;

	/// <summary>
	/// Told by the ContainerManager when a container that lists this device appears or lets it go.
	/// </summary>
	public interface IDeviceContainee
	{
		void AddContainer(IServerDevice device);
		void RemoveContainer(IServerDevice device);
	}
}
