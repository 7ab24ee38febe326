using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using NUnit.Framework;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Lock;

namespace GaltaVan.Tests.DataSets
{
	public class ClosedTokenManagerTests
	{
		/// <summary>The server side of the token link: it answers nothing.</summary>
		private class SilentServer : ReceiverSocket
		{
			public override void receiveForwardPacket(Packet packet, int hTarget)
			{
			}

			public override bool isSuccessfullyConnected()
			{
				return true;
			}
		}

		/// <summary>A remote object whose answer reads from a data set client that is closed.</summary>
		public class ClosedReader : MarshalByRefObject
		{
			public void Read()
			{
				ClientWriteTokenManager tokens = new ClientWriteTokenManager(new SilentServer());
				tokens.open();
				tokens.close();
				tokens.AddMajorBlock(this);
			}
		}

		/// <summary>
		/// A client's data set is closed when its server's device goes (the server stopped); a value
		/// read from it after that (a remoting answer that holds one) says so instead of waiting on,
		/// and the caller of the remote call gets it as a lost connection.
		/// </summary>
		[Test]
		public void AReadFromAClosedDataSetClientIsRefusedAsDisconnected()
		{
			AppDomain domain = AppDomain.CreateDomain("Closed", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				ClosedReader reader = (ClosedReader)domain.CreateInstanceAndUnwrap(
					typeof(ClosedReader).Assembly.FullName, typeof(ClosedReader).FullName);
				Exception refusal = null;
				Thread caller = new Thread(delegate() {
					try
					{
						reader.Read();
					}
					catch (Exception e)
					{
						refusal = e;
					}
				});
				caller.IsBackground = true;
				caller.Start();
				Assert.IsTrue(caller.Join(5000), "the read waits on for a token");
				Assert.IsInstanceOf<DataSetDisconnectedException>(refusal);
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		private class Client : DuplexStream
		{
			private readonly Stream stream;
			public Client(Stream stream) { this.stream = stream; }
			public Stream getStream() { return stream; }
			public void open() { }
			public void close() { }
		}

		private class Clients : StreamServer
		{
			private readonly Queue<DuplexStream> clients;
			public Clients(params DuplexStream[] clients) { this.clients = new Queue<DuplexStream>(clients); }
			public void open() { }
			public void close() { }
			public DuplexStream accept() { return clients.Dequeue(); }
		}

		/// <summary>A client that drops during its handshake is skipped; the next one is served.</summary>
		[Test]
		public void AClientThatDropsInItsHandshakeDoesNotStopTheAccepter()
		{
			MemoryStream handshake = new MemoryStream();
			DataWriter writer = new DataWriter(handshake);
			writer.writeInt32(7);
			writer.writeInt32(0);
			handshake.Position = 0;
			ValueServerManager.BinaryServerSocket socket = new ValueServerManager.BinaryServerSocket(
				new Clients(new Client(new MemoryStream()), new Client(handshake)));
			Assert.AreEqual(7, socket.accept().Id);
		}
	}
}
