/*
 * Accepts dataset client connections on a background thread. start opens the stream server and
 * launches the accept loop. Each accepted stream is wrapped in a sub-channel server and then a
 * BinaryServerSocket, which is opened and handed to ValueServerManager.startAccepterThread.
 * shutDown sets the terminating flag, closes the stream server and joins the thread, so start must
 * have run first.
 */
using System.Threading;
using GaltaVan.Util;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using static GaltaVan.Com.StreamSubChannel;

namespace GaltaVan.DataSets
{
	/// <summary> Handles accepting of Dataset client connections.
	/// </summary>
	public class DataSetClientConnector
	{
		private StreamServer streamServer;
		
		// ***************************************************************************
		//  Thread running
		// ***************************************************************************
		private Thread thread;
		private bool terminating;
		
		
        public DataSetClientConnector(StreamServer streamServer)
		{
			this.streamServer = streamServer;
		}
		
        /// <summary>
        /// Registers a stream server named "dataset" on the gateway and accepts connections on it.
        /// </summary>
        public DataSetClientConnector(ServerGateway serverGateway)
            : this(serverGateway.addStreamServer("dataset"))
        {
        }
		
		public void  start()
		{
			streamServer.open();
			
			thread = new ThreadEx(new ThreadStart(run)).Thread;
			thread.Name = "DataSetClientAccepter";
			thread.Start();
		}
		
		public void  shutDown()
		{
			try
			{
				// The flag is set before the server is closed, so the loop sees it on its next
				// pass.
				terminating = true;
				streamServer.close();
                thread.Join();
			}
			catch (System.Threading.ThreadInterruptedException)
			{
			}
		}
		
		private bool shouldTerminate()
		{
			return terminating;
		}
		
		// ***************************************************************************
		//  Thread running
		// ***************************************************************************
		private void  run()
		{
			try
			{
				while (true)
				{
					// The flag is checked only between accepts, not while accept is blocked.
					if (shouldTerminate())
						return ;
					
					DuplexStream stream = streamServer.accept();
                    StreamSubChannel.Server subChannelServer = new StreamSubChannel.Server(stream);

					// Wrapping order matters: raw stream, then sub-channel server, then the binary
					// socket that ValueServerManager works with.
					ValueServerManager.BinaryServerSocket socket = new ValueServerManager.BinaryServerSocket(subChannelServer);
					socket.open();
					ValueServerManager.startAccepterThread(socket, null);
				}
			}
			catch (System.Threading.ThreadInterruptedException)
			{
			}
		}
	}
}
