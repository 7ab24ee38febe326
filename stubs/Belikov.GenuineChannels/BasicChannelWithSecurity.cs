// Stand-in for Belikov.GenuineChannels (the remoting library): the base of its channels, which holds
// the channel's transport context (its security keys), raises its events, puts the security sinks
// into the sink chains that the caller hands in, and carries the channel's URLs ("gtcp://",
// "gshmem://") to the System.Runtime.Remoting transport channels underneath ("tcp://", "ipc://").
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using Belikov.GenuineChannels.Security;
using Belikov.GenuineChannels.TransportContext;
using Belikov.GenuineChannels.Utils;

namespace Belikov.GenuineChannels.DotNetRemotingLayer
{
	public abstract class BasicChannelWithSecurity : IChannelSender, IChannelReceiver
	{
		private readonly TransportContextImpl transportContext = new TransportContextImpl();
		private string scheme;
		private IChannelSender client;
		private IChannelReceiver server;

		public ITransportContext ITransportContext { get { return this.transportContext; } }

		public event GenuineChannelsGlobalEventHandler GenuineChannelsEvent;

		internal void RaiseEvent(GenuineEventType eventType, Exception e, string remoteUri)
		{
			GenuineChannelsGlobalEventHandler handler = this.GenuineChannelsEvent;
			if (handler != null)
				handler(this, new GenuineEventArgs(eventType, e,
					remoteUri == null ? null : this.transportContext.GetHost(remoteUri)));
		}

		/// <summary>The scheme of this channel's URLs ("gtcp://" or "gshmem://").</summary>
		internal string Scheme { get { return this.scheme; } }

		/// <summary>Sets the transport channels that carry this channel's calls, under its scheme.</summary>
		protected void SetTransport(string scheme, IChannelSender client, IChannelReceiver server)
		{
			this.scheme = scheme;
			this.client = client;
			this.server = server;
		}

		/// <summary>The transport's URL of the server channel ("tcp://host:port", "ipc://name").</summary>
		protected abstract string TransportChannelUri { get; }

		/// <summary>The client chain with the security sink at its end (before the transport).</summary>
		protected IClientChannelSinkProvider WithSecurity(IClientChannelSinkProvider chain)
		{
			IClientChannelSinkProvider last = chain;
			while (last.Next != null)
				last = last.Next;
			last.Next = new SecurityClientSinkProvider(this);
			return chain;
		}

		/// <summary>The server chain with the security sink at its end (before the dispatcher).</summary>
		protected IServerChannelSinkProvider WithSecurity(IServerChannelSinkProvider chain)
		{
			IServerChannelSinkProvider last = chain;
			while (last.Next != null)
				last = last.Next;
			last.Next = new SecurityServerSinkProvider(this);
			return chain;
		}

		public abstract string ChannelName { get; }
		public abstract int ChannelPriority { get; }

		public object ChannelData
		{
			get { return new ChannelDataStore(new string[] { GenuineUrl.FromTransport(this.TransportChannelUri) }); }
		}

		public string Parse(string url, out string objectURI)
		{
			objectURI = null;
			if (!GenuineUrl.IsGenuine(url, this.scheme))
				return null;
			string channelUri = this.client.Parse(GenuineUrl.ToTransport(url), out objectURI);
			return channelUri == null ? null : GenuineUrl.FromTransport(channelUri);
		}

		public IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
		{
			objectURI = null;
			if (url == null)
			{
				IChannelDataStore data = remoteChannelData as IChannelDataStore;
				if (data != null)
				{
					foreach (string uri in data.ChannelUris)
					{
						if (GenuineUrl.IsGenuine(uri, this.scheme))
						{
							url = uri;
							break;
						}
					}
				}
			}
			if (!GenuineUrl.IsGenuine(url, this.scheme))
				return null;
			IMessageSink sink = this.client.CreateMessageSink(GenuineUrl.ToTransport(url), null, out objectURI);
			return sink == null ? null : new UriSink(sink);
		}

		public string[] GetUrlsForUri(string objectURI)
		{
			string channelUri = GenuineUrl.FromTransport(this.TransportChannelUri);
			return new string[] { channelUri + (objectURI.StartsWith("/") ? "" : "/") + objectURI };
		}

		public void StartListening(object data)
		{
			this.server.StartListening(data);
		}

		public void StopListening(object data)
		{
			this.server.StopListening(data);
		}

		/// <summary>
		/// First provider of the transport's client channel: builds the caller's chain with this
		/// channel as its channel, as the caller's providers expect.
		/// </summary>
		protected sealed class HeadSinkProvider : IClientChannelSinkProvider
		{
			private readonly BasicChannelWithSecurity channel;

			internal HeadSinkProvider(BasicChannelWithSecurity channel, IClientChannelSinkProvider next)
			{
				this.channel = channel;
				this.Next = next;
			}

			public IClientChannelSinkProvider Next { get; set; }

			public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
			{
				return this.Next.CreateSink(this.channel, url, remoteChannelData);
			}
		}

		/// <summary>
		/// Before the transport's sinks: a call to an object reached by the channel's URL goes out
		/// with the transport's URL, which the transport's sinks and its server channel know.
		/// </summary>
		private sealed class UriSink : IMessageSink
		{
			private readonly IMessageSink next;

			internal UriSink(IMessageSink next)
			{
				this.next = next;
			}

			private static IMessage ToTransport(IMessage msg)
			{
				IMethodMessage call = msg as IMethodMessage;
				if (call != null && GenuineUrl.IsGenuine(call.Uri))
					msg.Properties["__Uri"] = GenuineUrl.ToTransport(call.Uri);
				return msg;
			}

			public IMessageSink NextSink { get { return this.next; } }

			public IMessage SyncProcessMessage(IMessage msg)
			{
				return this.next.SyncProcessMessage(ToTransport(msg));
			}

			public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
			{
				return this.next.AsyncProcessMessage(ToTransport(msg), replySink);
			}
		}
	}
}
