/*
 * Constants shared by both ends of a UDP ping/pong exchange: header text, protocol version,
 * default port and command codes.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	public class PingPongProtocol
	{
		public const string Header = "LabAssistant PingPong UDP";

		public const int PROTOCOL_VERSION = 0x00010001; //65537;

		public const int DefaultPort1 = 27400;

		public const int COMMAND_PING = 1;
		public const int COMMAND_PONG = 2;
	}
}
