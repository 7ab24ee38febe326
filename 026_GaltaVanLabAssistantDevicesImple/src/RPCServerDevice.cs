using System;

using GaltaVan.LabAssistant.Server.Device;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3
{
	/// <summary>
	/// A server device whose instrument talks RPC and is known by a numeric device id, the id that
	/// its RPC clients announce.
	/// </summary>
	public abstract class RPCServerDevice : ServerDevice
	{
		protected RPCServerDevice(string idDeviceType, int idDevice)
			: this(idDeviceType, idDevice.ToString())
		{
		}

		protected RPCServerDevice(string idDeviceType, string idDevice)
			: base(idDeviceType, idDevice, String.Empty)
		{
		}

		/// <summary>
		/// The device id as a number, or null where it is not one.
		/// </summary>
		public int? IntIdDevice
		{
			get
			{
				int id;
				return int.TryParse(IdDevice, out id) ? id : (int?)null;
			}
		}
	}
}
