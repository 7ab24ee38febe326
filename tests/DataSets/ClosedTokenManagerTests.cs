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

		/// <summary>
		/// A client's data set is closed when its server's device goes (the server stopped); a value
		/// read from it after that (a remoting answer that holds one) says so instead of waiting on.
		/// </summary>
		[Test]
		public void AReadFromAClosedDataSetClientIsRefusedAsDisconnected()
		{
			ClientWriteTokenManager tokens = new ClientWriteTokenManager(new SilentServer());
			tokens.open();
			tokens.close();
			bool refused = false;
			Thread reader = new Thread(delegate() {
				try
				{
					tokens.AddMajorBlock(this);
				}
				catch (DataSetDisconnectedException)
				{
					refused = true;
				}
			});
			reader.IsBackground = true;
			reader.Start();
			Assert.IsTrue(reader.Join(5000), "the read waits on for a token");
			Assert.IsTrue(refused);
		}
	}
}
