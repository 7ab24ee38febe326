// Stand-in for Belikov.GenuineChannels (the remoting library): its shared-memory channel, named
// "gshmem", for calls between processes of one machine, over System.Runtime.Remoting's IPC channel.
// A channel with "listen" = "gshmem://name" publishes its objects at "gshmem://name/uri", where the
// other processes reach them; a channel without it listens under a name of its own, so that the other
// side can call back the objects it hands out. "includeVersions" goes to the binary formatters.
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.Utils;

namespace Belikov.GenuineChannels.GenuineSharedMemory
{
	public class GenuineSharedMemoryChannel : BasicChannelWithSecurity
	{
		private static int unnamedChannels;

		private readonly string name = "gshmem";
		private readonly int priority = 1;
		private readonly IpcClientChannel client;
		private readonly IpcServerChannel server;

		public GenuineSharedMemoryChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider,
			IServerChannelSinkProvider serverSinkProvider)
		{
			Hashtable formatterProperties = new Hashtable();
			string listen = null;
			if (properties != null)
			{
				foreach (DictionaryEntry entry in properties)
				{
					switch ((string) entry.Key)
					{
						case "name": this.name = (string) entry.Value; break;
						case "priority": this.priority = Convert.ToInt32(entry.Value); break;
						case "listen": listen = (string) entry.Value; break;
						case "includeVersions":
							formatterProperties["includeVersions"] = Convert.ToString(entry.Value);
							break;
					}
				}
			}
			string portName = listen == null
				? "gshmem-" + Process.GetCurrentProcess().Id + "-" + AppDomain.CurrentDomain.Id + "-" + Interlocked.Increment(ref unnamedChannels)
				: GenuineUrl.ChannelPart(listen).Substring(GenuineUrl.SharedMemory.Length);

			Hashtable clientProperties = new Hashtable();
			clientProperties["name"] = this.name + ".client";
			Hashtable serverProperties = new Hashtable();
			serverProperties["name"] = this.name + ".server";
			serverProperties["portName"] = portName;

			this.client = new IpcClientChannel(clientProperties, new HeadSinkProvider(this,
				this.WithSecurity(clientSinkProvider ?? new BinaryClientFormatterSinkProvider(formatterProperties, null))));
			this.server = new IpcServerChannel(serverProperties,
				this.WithSecurity(serverSinkProvider ?? new BinaryServerFormatterSinkProvider(formatterProperties, null)));
			this.SetTransport(GenuineUrl.SharedMemory, this.client, this.server);
		}

		public override string ChannelName { get { return this.name; } }
		public override int ChannelPriority { get { return this.priority; } }

		protected override string TransportChannelUri { get { return this.server.GetChannelUri(); } }
	}
}
