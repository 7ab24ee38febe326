/*
 * Extends SimpleBusInterface with a token flag setter and a per-packet immediate-transmit query.
 */
using GaltaVan.Com;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.LabAssistant.Server.Server
{
	public interface TokenBus : SimpleBusInterface
	{
		void setToken( bool hasToken );
		bool couldTransmitImmediately (Packet packet);
	}
}
