using GaltaVan.Util;
using GaltaVan.Com;

namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	public interface PlainTextRPCListener : IEventListener
	{
		/// <summary>
		/// Receives each intercepted call already formatted as text.
		/// </summary>
		void intercepted( string functionCall );
	}

	/// <summary>
	/// Listener for all RPC calls, including local and remote callbacks
	/// </summary>
	public interface RawRPCListener : IEventListener
	{
		/// <summary>
		/// Receives the raw id and buffer of each call before it is decoded.
		/// </summary>
		void snoopLocalCall( int idFunction, ExtractBuffer extractBuffer );

		void snoopCallback( int idFunction, ExtractBuffer extractBuffer );
	}

	public interface ConnectListener : IEventListener
	{
		void connected();
	}
}
