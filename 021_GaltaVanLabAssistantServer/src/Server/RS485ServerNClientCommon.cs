/*
 * Holds two integer constants: a sideband socket port number and a server address.
 */
namespace GaltaVan.LabAssistant.Server.Server
{
	public class RS485ServerNClientCommon	
	{
		public RS485ServerNClientCommon ()
		{
		}

		public const int PortRS485ServerClientSidebandSocket = 2;
		public const int AddressRS485Server = 1;
	}
}
