using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using Belikov.GenuineChannels.GenuineTcp;
using NUnit.Framework;

namespace GaltaVan.Tests.Stubs
{
	/// <summary>
	/// A call through the "gtcp" channel between two application domains on 127.0.0.1: the server
	/// domain publishes an object, the client domain reaches it by URL.
	/// </summary>
	[TestFixture]
	public class GenuineChannelsTests
	{
		public class Echo : MarshalByRefObject
		{
			public string Say(string text)
			{
				return AppDomain.CurrentDomain.FriendlyName + ": " + text;
			}
		}

		/// <summary>Lives in a test domain: registers a "gtcp" channel there and serves or calls.</summary>
		public class Side : MarshalByRefObject
		{
			public void Serve(int port)
			{
				System.Collections.Hashtable props = new System.Collections.Hashtable();
				props["port"] = port.ToString();
				BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
				formatter.TypeFilterLevel = TypeFilterLevel.Full;
				ChannelServices.RegisterChannel(new GenuineTcpChannel(props, null, formatter), false);
				RemotingServices.Marshal(new Echo(), "echo");
			}

			public string Call(string url, string text)
			{
				ChannelServices.RegisterChannel(new GenuineTcpChannel(null, null, null), false);
				Echo echo = (Echo) Activator.GetObject(typeof(Echo), url);
				return echo.Say(text);
			}
		}

		/// <summary>A TCP port of 127.0.0.1 that nothing listens on now.</summary>
		internal static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint) listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static Side CreateSide(string name, out AppDomain domain)
		{
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = Path.GetDirectoryName(typeof(Side).Assembly.Location);
			domain = AppDomain.CreateDomain(name, null, setup);
			return (Side) domain.CreateInstanceAndUnwrap(typeof(Side).Assembly.FullName, typeof(Side).FullName);
		}

		[Test, Timeout(30000)]
		public void CallReachesObjectPublishedInOtherDomain()
		{
			AppDomain serverDomain, clientDomain;
			Side server = CreateSide("server", out serverDomain);
			Side client = CreateSide("client", out clientDomain);
			try
			{
				int port = FreePort();
				server.Serve(port);
				Assert.AreEqual("server: hello", client.Call("gtcp://127.0.0.1:" + port + "/echo", "hello"));
			}
			finally
			{
				AppDomain.Unload(clientDomain);
				AppDomain.Unload(serverDomain);
			}
		}
	}
}
