namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4
{
	/// <summary>
	/// The RPC server device of the TAM4 instruments: the one of the TAM3 instruments.
	/// </summary>
	public abstract class RPCServerDevice : Tam3.RPCServerDevice
	{
		protected RPCServerDevice(string idDeviceType, int idDevice)
			: base(idDeviceType, idDevice)
		{
		}

		protected RPCServerDevice(string idDeviceType, string idDevice)
			: base(idDeviceType, idDevice)
		{
		}
	}
}
