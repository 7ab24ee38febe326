/*
 * Supplies a ReceiverSocket to callers through getSocket.
 */
namespace GaltaVan.Com.Socket
{
	public interface SocketProvider
	{
		ReceiverSocket getSocket();
	}
}
