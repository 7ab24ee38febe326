// Stand-in for Belikov.GenuineChannels (the remoting library): its TCP channel, named "gtcp", over
// System.Runtime.Remoting's TCP channel. Objects are published and reached at "gtcp://host:port/uri";
// calls go through the caller's sink chains with the security sinks at their ends. A channel without
// a "port" listens on a free port, so that the other side can call back the objects it hands out.
// Objects are published at "machineName" (127.0.0.1 unless the properties give it).
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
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
		}

		public override string ChannelName { get { return this.name; } }
		public override int ChannelPriority { get { return this.priority; } }

		public override object ChannelData
		{
			get { return new ChannelDataStore(new string[] { GenuineUrl.FromTcp(this.server.GetChannelUri()) }); }
		}

		public override string Parse(string url, out string objectURI)
		{
			objectURI = null;
			if (!GenuineUrl.IsGenuine(url))
				return null;
			string channelUri = this.client.Parse(GenuineUrl.ToTcp(url), out objectURI);
			return channelUri == null ? null : GenuineUrl.FromTcp(channelUri);
		}

		public override IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
		{
			objectURI = null;
			if (url == null)
			{
				IChannelDataStore data = remoteChannelData as IChannelDataStore;
				if (data != null)
				{
					foreach (string uri in data.ChannelUris)
					{
						if (GenuineUrl.IsGenuine(uri))
						{
							url = uri;
							break;
						}
					}
				}
			}
			if (!GenuineUrl.IsGenuine(url))
				return null;
			return this.client.CreateMessageSink(GenuineUrl.ToTcp(url), null, out objectURI);
		}

		public override string[] GetUrlsForUri(string objectURI)
		{
			string channelUri = GenuineUrl.FromTcp(this.server.GetChannelUri());
			return new string[] { channelUri + (objectURI.StartsWith("/") ? "" : "/") + objectURI };
		}

		public override void StartListening(object data)
		{
			this.server.StartListening(data);
		}

		public override void StopListening(object data)
		{
			this.server.StopListening(data);
		}

		/// <summary>
		/// First provider of the TCP client channel: builds the caller's chain with this channel as
		/// its channel, as the caller's providers expect.
		/// </summary>
		private sealed class HeadSinkProvider : IClientChannelSinkProvider
		{
			private readonly GenuineTcpChannel channel;

			internal HeadSinkProvider(GenuineTcpChannel channel, IClientChannelSinkProvider next)
			{
				this.channel = channel;
				this.Next = next;
			}

			public IClientChannelSinkProvider Next { get; set; }

			public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
			{
				return new UriSink(this.Next.CreateSink(this.channel, url, remoteChannelData));
			}
		}

		/// <summary>
		/// First sink of a client chain: a call to an object reached by its "gtcp" URL goes out with
		/// the TCP channel's URL, which the server's TCP channel knows.
		/// </summary>
		private sealed class UriSink : IMessageSink, IClientChannelSink
		{
			private readonly IClientChannelSink next;

			internal UriSink(IClientChannelSink next)
			{
				this.next = next;
			}

			private static IMessage ToTcp(IMessage msg)
			{
				IMethodMessage call = msg as IMethodMessage;
				if (call != null && GenuineUrl.IsGenuine(call.Uri))
					msg.Properties["__Uri"] = GenuineUrl.ToTcp(call.Uri);
				return msg;
			}

			public IMessageSink NextSink { get { return (IMessageSink) this.next; } }
			public IClientChannelSink NextChannelSink { get { return this.next; } }
			public IDictionary Properties { get { return this.next.Properties; } }

			public IMessage SyncProcessMessage(IMessage msg)
			{
				return this.NextSink.SyncProcessMessage(ToTcp(msg));
			}

			public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
			{
				return this.NextSink.AsyncProcessMessage(ToTcp(msg), replySink);
			}

			public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, System.IO.Stream requestStream,
				out ITransportHeaders responseHeaders, out System.IO.Stream responseStream)
			{
				this.next.ProcessMessage(ToTcp(msg), requestHeaders, requestStream, out responseHeaders, out responseStream);
			}

			public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, System.IO.Stream stream)
			{
				this.next.AsyncProcessRequest(sinkStack, ToTcp(msg), headers, stream);
			}

			public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, System.IO.Stream stream)
			{
				sinkStack.AsyncProcessResponse(headers, stream);
			}

			public System.IO.Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
			{
				return this.next.GetRequestStream(msg, headers);
			}
		}
	}
}
