/*
 * Joins two TCP ends over loopback and wraps them as a sub-channel client and server. Checks that
 * a channel the client closes ends in an IOException at the server within five seconds. Checks
 * that the next channel still carries a byte from client to server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GaltaVan.Com;
using NUnit.Framework;

namespace GaltaVan.Tests.Com
{
	/// <summary>
	/// Channels over one stream: the client opens and closes them, the server accepts them.
	/// </summary>
	public class StreamSubChannelTests
	{
		[Test]
		public void AChannelTheClientClosesEndsAtTheServerAndItsIdServesTheNext()
		{
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			TcpClient near = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			StreamSubChannel.Client client = new StreamSubChannel.Client(new TcpClientDuplexStream(near));
			StreamSubChannel.Server server = new StreamSubChannel.Server(new TcpClientDuplexStream(listener.AcceptTcpClient()));
			// Only one connection is needed, since every channel shares that stream.
			listener.Stop();
			client.open();
			server.open();
			try
			{
				client.connect().close();
				Stream closed = server.accept().getStream();
				// The read runs on a task, so a read that never ends fails the assertion instead
				// of hanging the test.
				Task<int> read = Task.Run(() => closed.Read(new byte[1], 0, 1));
				Assert.IsTrue(((IAsyncResult)read).AsyncWaitHandle.WaitOne(5000), "the server's end of the channel stays open");
				Assert.IsInstanceOf<IOException>(read.Exception.InnerException);

				DuplexStream next = client.connect();
				Stream accepted = server.accept().getStream();
				next.getStream().Write(new byte[] { 7 }, 0, 1);
				Assert.AreEqual(7, accepted.ReadByte());
			}
			finally
			{
				client.close();
				server.close();
			}
		}
	}
}
