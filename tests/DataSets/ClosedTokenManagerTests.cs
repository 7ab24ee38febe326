using System;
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
	}
}
