using GaltaVan;
using GaltaVan.Com;

namespace GaltaVan.LabAssistant.Server.Server
{
	/// <summary>
	///  RS485 Packet
	/// </summary>
	/// <remarks>
	/// This class implements a RS-485 pPacket that can be sent across the bus.
	/// 
	/// Since Commo doens't have built in support for buses, a special packet is
	/// required.
	/// </remarks>
	public class RS485Packet
	{
		//=====================================================[RS:Constructor]

        // This the the raw packet that is sent to/from the device
        internal PooledPacket packet;
        internal int    port;
		public RS485Packet()
		{
           
		}

        public Packet Packet { get { return packet; } }
        public int Port { get { return port; } }
    }

	class DeviceConnectorPacketType
	{
		public const int RESET = 0;
		public const int HELLO_HERE_I_AM = 1;
		public const int OPEN_ROUTER = 2;
		public const int ROUTER_OPENED = 3;
	}

}
