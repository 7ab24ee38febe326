using System;
using System.Threading;
using NUnit.Framework;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.Tests.Devices
{
	/// <summary>
	/// The client's server set: the server that the client always reaches at 127.0.0.1 is named
	/// under its host's name as well (as "/r&lt;host&gt;" names it; the client's server list is
	/// left out, as "/noreg" does). The server is one application domain with its service
	/// provider, the client another.
	/// </summary>
	public class ServerSetTests
	{
		/// <summary>A server's service provider, with the services that the client's server set asks for.</summary>
		private class TestProvider : ServiceProvider
		{
			internal static void Start()
			{
				int port = (int)AppDomain.CurrentDomain.GetData("port");
				LabAssistantCore.InitRemotingServer(port);
				ServerConnectionInfo.InitLocalServerConnectionInfo(new TcpServerConnectionInfo("Test server", ServerId.NewId(), "127.0.0.1", port));
				InitLocal(new TestProvider());
			}

			public override bool HasService(string serviceName) { return true; }
			public override bool CanGetService(string serviceName) { return true; }
			public override bool CanGetAllServices() { return true; }
			public override MarshalByRefObject GetService(string serviceName) { return null; }
		}

		[Test, Timeout(60000)]
		public void ServerReachedUnderTwoNamesIsOneServer()
		{
			AppDomain server = AppDomain.CreateDomain("Server", null, AppDomain.CurrentDomain.SetupInformation);
			AppDomain client = AppDomain.CreateDomain("Client", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				int port = Stubs.GenuineChannelsTests.FreePort();
				server.SetData("port", port);
				client.SetData("port", port);
				server.DoCallBack(TestProvider.Start);
				client.DoCallBack(ConnectUnderTwoNames);
			}
			finally
			{
				AppDomain.Unload(client);
				AppDomain.Unload(server);
			}
		}

		private static void ConnectUnderTwoNames()
		{
			int port = (int)AppDomain.CurrentDomain.GetData("port");
			LabAssistantCore.InitRemotingClient();
			LabAssistantCore.RetrieveRegistryData = false;
			ServerConnectionTracker.AddAdditionalServerConnection(new TcpServerConnectionInfo("127.0.0.1", ServerId.Empty, "127.0.0.1", port));
			ServerConnectionTracker.AddAdditionalServerConnection(new TcpServerConnectionInfo("localhost", ServerId.Empty, "localhost", port));
			ServerConnectionTracker tracker = ServerConnectionTracker.Current;
			tracker.Start();
			// Each server of the set connected (20 s at most).
			for (int i = 0; i < 200 && tracker.GetConnectedServers().Length < tracker.GetAllServers().Length; i++)
				Thread.Sleep(100);
			Assert.AreEqual(1, tracker.GetConnectedServers().Length);
			Assert.AreEqual(1, tracker.GetAllServers().Length);
			tracker.Stop();
		}
	}
}
