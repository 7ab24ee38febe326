using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using Belikov.GenuineChannels.GenuineSharedMemory;
using NUnit.Framework;

namespace GaltaVan.Tests.Stubs
{
	/// <summary>
	/// A call through the "gshmem" channel between two application domains: the server domain
	/// listens under a name and publishes an object there, the client domain, whose channel has no
	/// listen name, reaches it by URL and hands it an object that the server calls back.
	/// </summary>
	[TestFixture]
	public class GenuineSharedMemoryTests
	{
		public class Greeter : MarshalByRefObject
		{
			public string Greet(Greeter caller, string text)
			{
				return AppDomain.CurrentDomain.FriendlyName + " to " + caller.Name() + ": " + text;
			}

			public string Name()
			{
				return AppDomain.CurrentDomain.FriendlyName;
			}
		}

		/// <summary>Lives in a test domain: registers a "gshmem" channel there and serves or calls.</summary>
		public class Side : MarshalByRefObject
		{
			private static IServerChannelSinkProvider FullFormatter()
			{
				BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
				formatter.TypeFilterLevel = TypeFilterLevel.Full;
				return formatter;
			}

			public void Serve(string listen)
			{
				Hashtable props = new Hashtable();
				props["listen"] = listen;
				ChannelServices.RegisterChannel(new GenuineSharedMemoryChannel(props, null, FullFormatter()), false);
				RemotingServices.Marshal(new Greeter(), "greeter");
			}

			public string Call(string url, string text)
			{
				ChannelServices.RegisterChannel(new GenuineSharedMemoryChannel(new Hashtable(), null, FullFormatter()), false);
				Greeter greeter = (Greeter) Activator.GetObject(typeof(Greeter), url);
				return greeter.Greet(new Greeter(), text);
			}
		}

		private static Side CreateSide(string name, out AppDomain domain)
		{
			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = Path.GetDirectoryName(typeof(Side).Assembly.Location);
			domain = AppDomain.CreateDomain(name, null, setup);
			return (Side) domain.CreateInstanceAndUnwrap(typeof(Side).Assembly.FullName, typeof(Side).FullName);
		}

		[Test, Timeout(30000)]
		public void CallAndCallbackReachTheOtherDomainByListenName()
		{
			AppDomain serverDomain, clientDomain;
			Side server = CreateSide("server", out serverDomain);
			Side client = CreateSide("client", out clientDomain);
			try
			{
				server.Serve("gshmem://GaltaVanTestsSharedMemory");
				Assert.AreEqual("server to client: hello",
					client.Call("gshmem://GaltaVanTestsSharedMemory/greeter", "hello"));
			}
			finally
			{
				AppDomain.Unload(clientDomain);
				AppDomain.Unload(serverDomain);
			}
		}
	}
}
