namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// A device as the server's device manager holds it: the device base that the client-side
	/// device calls, and what the server's saver and shutdown call.
	/// </summary>
	public interface IServerDevice : IServerDeviceBase
	{
		/// <summary>
		/// Saves the persistent data when they have changed.
		/// </summary>
		void SaveDeviceData();

		/// <summary>
		/// Stops the device's work when the server shuts down.
		/// </summary>
		void Terminate();
	}

	/// <summary>
	/// A server device that has a client-side device of its own.
	/// </summary>
	public interface IDeviceServer
	{
		Device Device { get; }
	}
}
