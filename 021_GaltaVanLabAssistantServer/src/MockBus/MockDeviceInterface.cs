/*
 * Declares connect, which takes a ReceiverSocket, and a parameterless disconnect.
 */
namespace GaltaVan.LabAssistant.Server.MockBus
{
	using GaltaVan.Com.Socket;

	public interface MockDeviceInterface
	{
		void connect (ReceiverSocket receiver);
		void disconnect ();
	}
}
