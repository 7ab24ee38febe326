/*
 * Hands out receiver sockets, opening a new one on the wrapped ManagedMultiplexerSocket on each
 * getSocket call.
 */
namespace GaltaVan.LabAssistant.Server.Server
{
using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.Com.Socket;

public class ManagedMultiplexedSocketProvider : SocketProvider
{
	private ManagedMultiplexerSocket parallelSocket;

	public ManagedMultiplexedSocketProvider(ManagedMultiplexerSocket parallelSocket)
	{
		this.parallelSocket = parallelSocket;
	}

	public ReceiverSocket getSocket()
	{
		return parallelSocket.openSocket();
	}
}
}
