using System.Net.Sockets;
using System.IO;
using GaltaVan.Com;

namespace GaltaVan.DataSets {
	/**
	 * Convenience class for testing StreamTest.
	 */
	public class TestServerConnection {
		
		private string hostName;
		private int hostPort;
		
		public TestServerConnection(string hostName, int hostPort) {
			this.hostName = hostName;
			this.hostPort = hostPort;
		}
		
		/**
		 * Abstraction for opening a Socket and starting a stream. This is intended for
		 * proof of concept use only.
		 * @param idStream a string identifier of the stream to open.
		 * @return a connected stream.
		 * @throws IOException if the stream can not be opened.
		 */
		public DuplexStream openStream(string idStream) {
			
			// Sends the id string and expects Int32 1 back, matching the gateway handshake; any
			// other reply closes nothing and throws IOException.
			DuplexStream duplexStream = new TcpClientDuplexStream(hostName, hostPort);
			TcpClient tcpClient = ((TcpClientDuplexStream)duplexStream).getTcpClient();
			// Disables Nagle so the short id message is sent at once.
			tcpClient.NoDelay = true;
			
			// This is not nice. Normally using the DuplexStream should suffice
			Stream dataStream = duplexStream.getStream();
			DataWriter writer = new DataWriter(dataStream);
			
			writer.writeString(idStream);
			
			DataReader reader = new DataReader(dataStream);
			int returnValue = reader.readInt32();
			if(returnValue != 1) {
				throw new IOException(string.Format("Invalid response from server: {0}. idStream: {1}", returnValue, idStream));
			}
			
			return duplexStream;
		}
	}
}
