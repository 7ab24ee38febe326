using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using NUnit.Framework;
using GaltaVan.Com;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.PingServer;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.Tests.Server
{
	/// <summary>
	/// The ping server of this machine: a server registers its service provider there, and a
	/// client's UDP ping is answered with the registered providers.
	/// </summary>
	public class PingServerTests
	{
		private const int RemotingPort = 28085;

		/// <summary>A service provider of this machine, as a server publishes it.</summary>
		private class LocalProvider : ServiceProvider
		{
			private LocalProvider()
			{
				SetDisplayName("Test server");
			}

			internal static void Init()
			{
				ServerConnectionInfo.InitLocalServerConnectionInfo(
					new TcpServerConnectionInfo("Test server", ServerId.NewId(), "127.0.0.1", RemotingPort));
				InitLocal(new LocalProvider());
			}

			public override bool HasService(string serviceName) { return false; }
			public override bool CanGetService(string serviceName) { return false; }
			public override bool CanGetAllServices() { return true; }
			public override MarshalByRefObject GetService(string serviceName) { return null; }
		}

		[Test]
		public void RegisteredProviderIsAnsweredUntilItsRegistrationIsReleased()
		{
			AppDomain pingServerDomain = CreateDomain("PingServer");
			AppDomain serverDomain = CreateDomain("Server");
			try
			{
				pingServerDomain.DoCallBack(PingServer.StartLocalServer);
				try
				{
					serverDomain.DoCallBack(RegisterPingAndRelease);
				}
				finally
				{
					pingServerDomain.DoCallBack(PingServer.StopLocalServer);
				}
			}
			finally
			{
				AppDomain.Unload(serverDomain);
				AppDomain.Unload(pingServerDomain);
			}
		}

		[Test]
		public void ALocalServerStartedAgainReplacesTheRunningOne()
		{
			AppDomain pingServerDomain = CreateDomain("PingServer");
			try
			{
				pingServerDomain.DoCallBack(PingServer.StartLocalServer);
				pingServerDomain.DoCallBack(PingServer.StartLocalServer);
				pingServerDomain.DoCallBack(PingServer.StopLocalServer);
			}
			finally
			{
				AppDomain.Unload(pingServerDomain);
			}
		}

		/// <summary>
		/// The ping server and a server are two programs: here two application domains, each
		/// with its own remoting channels.
		/// </summary>
		private static AppDomain CreateDomain(string name)
		{
			return AppDomain.CreateDomain(name, null, AppDomain.CurrentDomain.SetupInformation);
		}

		/// <summary>
		/// As a server does: listens for remote calls, registers its provider at the ping server,
		/// which calls the provider back for its id and name.
		/// </summary>
		private static void RegisterPingAndRelease()
		{
			LabAssistantCore.InitRemotingServer(RemotingPort);
			LocalProvider.Init();
			AcquiredRemoteResource registration = PingServer.RegisterServiceProvider(RemotingPort, true);
			Assert.IsNotNull(registration);

			List<string> providers = Ping();
			Assert.AreEqual(new[] { RemotingPort + " " + ServiceProvider.Local.ServerId + " Test server" }, providers);

			registration.Release();
			Assert.IsEmpty(Ping());
		}

		/// <summary>Pings the ping server as a client does; returns "port id name" of each provider answered.</summary>
		private static List<string> Ping()
		{
			BuildBuffer ping = new BuildBuffer();
			ping.appendString("LabAssistant PingPong UDP");
			ping.appendInt32(0x00010001);
			ping.appendByte(1);
			ping.appendInt32(0);
			using (UdpClient client = new UdpClient(0))
			{
				client.Client.ReceiveTimeout = 5000;
				byte[] packet = ping.copyByteArrayAndFlush();
				client.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 27400));
				IPEndPoint from = null;
				byte[] answer = client.Receive(ref from);

				ExtractBuffer reader = new ExtractBuffer();
				reader.setInput(answer, answer.Length);
				Assert.AreEqual("LabAssistant PingPong UDP", reader.readString());
				reader.readInt32();
				Assert.AreEqual(2, reader.readByte());
				Assert.AreEqual(Dns.GetHostName(), reader.readString());
				List<string> providers = new List<string>();
				for (int n = reader.readInt16(); n > 0; n--)
				{
					int port = reader.readInt32();
					string id = reader.readString();
					providers.Add(port + " " + id + " " + reader.readString());
				}
				return providers;
			}
		}
	}
}
