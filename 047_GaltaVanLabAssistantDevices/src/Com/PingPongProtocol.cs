using GaltaVan.Com;

namespace GaltaVan.LabAssistant.Devices.Com
{
	/// <summary>
	/// Summary description for PingPongProtocol.
	/// </summary>
	public class PingPongProtocol
	{
		/// <summary>
		/// UDP message "LabAssistant UDP"
		/// </summary>
		public const string header = "LabAssistant UDP";
		/// <summary>
		/// 1.1
		/// </summary>
		public const int PROTOCOL_VERSION = 0x00010001;

		/// <summary>
		/// Server wants to know if device is available.
		/// </summary>
		public const int COMMAND_PING = 0x0001;
		/// <summary>
		/// Device should answer pong.
		/// </summary>
		public const int COMMAND_PONG = 0x0002;
		/// <summary>
		/// Ignore this message
		/// </summary>
		public const int COMMAND_IGNORE_ME = 0x0003;
	}
}
