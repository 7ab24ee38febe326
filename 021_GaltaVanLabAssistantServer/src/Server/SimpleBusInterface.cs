/*
 * Declares a bus that registers and removes SenderSocket snoopers and sends a packet to an address
 * and port.
 */
namespace GaltaVan.LabAssistant.Server.Server
{
	using GaltaVan.Com;
	using GaltaVan.Com.Socket;

	public interface SimpleBusInterface
	{
		void addSnooper (SenderSocket snooper);
		void removeSnooper (SenderSocket snooper);
		void sendPacket (Packet packet, int address, int port);
	}
}
