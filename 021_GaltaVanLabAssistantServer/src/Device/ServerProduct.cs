namespace GaltaVan.LabAssistant.Server.Device
{
	using GaltaVan.LabAssistant.Devices.ISP;
	using GaltaVan.Persistence;

	/// <summary>
	/// Base class of product class that creates a class.
	/// It may be replaced by <see cref="SubscribingServerProduct"/> which extends its functionality. 
	/// </summary>
	public class ServerProduct
	{	
		/// <summary> Constructs a new ServerProduct.
		/// </summary>
		protected ServerProduct()
		{
		}

		/// <summary>
		/// Adds a new device to the ServerDeviceManager indtroducing it to the system.
		/// </summary>
		/// <param name="device">The device to add.</param>
		protected void newDevice(ServerDevice device)
		{
			// Registration goes through the static ServerDeviceManager, so a product holds no
			// device list of its own.
			ServerDeviceManager.newDevice(device);
		}
	}
}
