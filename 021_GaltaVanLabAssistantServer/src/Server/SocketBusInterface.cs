/*
 * Declares factories for addressed and datagram ReceiverSocket objects, plus a parameterless
 * problem notification.
 */
namespace GaltaVan.LabAssistant.Server.Server
{
	using GaltaVan.Com.Socket;

	public interface SocketBusInterface
	{
		ReceiverSocket createSocket (int trgAddress, int port);
		ReceiverSocket createDatagramSocket (int port);
		void NotifyProblems();
	}
}
