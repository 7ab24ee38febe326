// Stand-in for Belikov.GenuineChannels (the remoting library): its TCP channel, named "gtcp", over
// System.Runtime.Remoting's TCP channel. Objects are published and reached at "gtcp://host:port/uri";
// calls go through the caller's sink chains with the security sinks at their ends. A channel without
// a "port" listens on a free port, so that the other side can call back the objects it hands out.
// Objects are published at "machineName" (127.0.0.1 unless the properties give it).
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.Utils;

namespace Belikov.GenuineChannels.GenuineTcp
{
	public class GenuineTcpChannel : BasicChannelWithSecurity
	{
		private readonly string name = "gtcp";
		private readonly int priority = 1;
		private readonly TcpClientChannel client;
		private readonly TcpServerChannel server;

		public GenuineTcpChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider,
			IServerChannelSinkProvider serverSinkProvider)
		{
			Hashtable clientProperties = new Hashtable();
			Hashtable serverProperties = new Hashtable();
			serverProperties["port"] = "0";
			serverProperties["machineName"] = "127.0.0.1";
			if (properties != null)
			{
				foreach (DictionaryEntry entry in properties)
				{
					string key = (string) entry.Key;
					switch (key)
					{
						case "name": this.name = (string) entry.Value; break;
						case "priority": this.priority = Convert.ToInt32(entry.Value); break;
						case "port":
						case "bindTo":
						case "machineName":
							serverProperties[key] = entry.Value;
							break;
						case "InvocationTimeout":
							clientProperties["timeout"] = entry.Value;
							break;
					}
				}
			}
			clientProperties["name"] = this.name + ".client";
			serverProperties["name"] = this.name + ".server";

			this.client = new TcpClientChannel(clientProperties,
				new HeadSinkProvider(this, this.WithSecurity(clientSinkProvider ?? new BinaryClientFormatterSinkProvider())));
			this.server = new TcpServerChannel(serverProperties,
				this.WithSecurity(serverSinkProvider ?? new BinaryServerFormatterSinkProvider()));
			this.SetTransport(GenuineUrl.Tcp, this.client, this.server);
		}

		public override string ChannelName { get { return this.name; } }
		public override int ChannelPriority { get { return this.priority; } }

		protected override string TransportChannelUri { get { return this.server.GetChannelUri(); } }
	}
}
