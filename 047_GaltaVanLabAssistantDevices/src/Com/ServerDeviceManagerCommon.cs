/*
 * Shared constants for the device server protocol: stream names, socket id ranges, command codes
 * and protocol codes.
 */
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Devices.Com
{
	public class ServerDeviceManagerCommon
	{
		/// <summary>
		/// Names that tell the multiplexed device stream apart from the device data stream.
		/// </summary>
		public const string idDeviceMultiplexedStream = "device";
		public const string idDeviceDataStream = "deviceData";

		public const int IDSIDEBANDSOCKET = 3;
		public const int ID_DATASETSOCKET = 4;
		/// <summary>
		/// Client sockets start at 10 and router sockets at 1010. Since 10 + 1000 = 1010, a block
		/// of `NIDSOCKETS` ids starting at the first client socket ends just below the router
		/// range.
		/// </summary>
		public const int IDFIRSTCLIENTSOCKET = 10;
		public const int IDFIRSTROUTERSOCKET = 1010;
		public const int NIDSOCKETS = 1000;

		/// <summary>
		/// Command codes run from 1 to 17 and from 20 to 26. Values 18 and 19 are not defined here.
		/// </summary>
		public const int COMMAND_NEWRPCSERVER = 1;
		public const int COMMAND_LOSTDEVICECOMPONENT = 2;
		public const int COMMAND_CONFIRMLOSTDEVICECOMPONENT = 3;
		public const int COMMAND_DISCONNECT = 4;
		public const int COMMAND_ROUTERDISCONNECTED = 5;
		public const int COMMAND_ROUTERCLOSEDSOCKET = 6;
		public const int COMMAND_CLIENTOPENEDSOCKET = 7;
		public const int COMMAND_CLIENTCLOSEDSOCKET = 8;
		public const int COMMAND_ROUTEROPENCONFIRM = 9;
		public const int COMMAND_ROUTERSTARTUPCOMPLETE = 10;
		public const int COMMAND_CLIENTCREATEDSERVER = 11;
		public const int COMMAND_CLIENTCLOSEDSERVER = 12;
		public const int COMMAND_CLIENTCLOSEDSOCKETCONFIRM = 13;
		public const int COMMAND_CLIENTCLOSEDSERVERCONFIRM = 14;
		public const int COMMAND_CLIENTCREATESERVERCONFIRM = 15;

		public const int COMMAND_CLIENTCREATEDNAMEDSERVER = 16;
		public const int COMMAND_CLIENTCLOSEDNAMEDSERVER = 17;

		public const int COMMAND_NEWNAMEDSERVER = 20;
		public const int COMMAND_LOSTNAMEDSERVER = 21;
		public const int COMMAND_NEWSERVERDEVICE = 22;
		public const int COMMAND_LOSTSERVERDEVICE = 23;
		
		public const int COMMAND_REQUEST_REGISTERED_INFO = 24;
		public const int COMMAND_REGISTERED_INFO = 25;
		
		public const int COMMAND_GREETINGS = 26;

		/// <summary>
		/// Protocol code 3 is not defined here.
		/// </summary>
		public const int PROTOCOL_DEVICECOMPONENT = 0;
		public const int PROTOCOL_BINARY = 1;
		public const int PROTOCOL_NAMED = 2;
		public const int PROTOCOL_DEVICESUPERVISOR = 4;
		public const int PROTOCOL_REGISTERED = 5;

		public ServerDeviceManagerCommon()
		{
		}
	}
}
