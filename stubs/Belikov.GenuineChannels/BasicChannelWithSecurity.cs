// Stand-in for Belikov.GenuineChannels (the remoting library): the base of its channels, which holds
// the channel's transport context (its security keys), raises its events and puts the security
// sinks into the sink chains that the caller hands in.
using System;
using System.Runtime.Remoting.Channels;
using Belikov.GenuineChannels.Security;
using Belikov.GenuineChannels.TransportContext;

namespace Belikov.GenuineChannels.DotNetRemotingLayer
{
	public abstract class BasicChannelWithSecurity : IChannelSender, IChannelReceiver
	{
		private readonly TransportContextImpl transportContext = new TransportContextImpl();

		public ITransportContext ITransportContext { get { return this.transportContext; } }

		public event GenuineChannelsGlobalEventHandler GenuineChannelsEvent;

		internal void RaiseEvent(GenuineEventType eventType, Exception e, string remoteUri)
		{
			GenuineChannelsGlobalEventHandler handler = this.GenuineChannelsEvent;
			if (handler != null)
				handler(this, new GenuineEventArgs(eventType, e,
					remoteUri == null ? null : this.transportContext.GetHost(remoteUri)));
		}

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
		public abstract object ChannelData { get; }
		public abstract string Parse(string url, out string objectURI);
		public abstract System.Runtime.Remoting.Messaging.IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI);
		public abstract string[] GetUrlsForUri(string objectURI);
		public abstract void StartListening(object data);
		public abstract void StopListening(object data);
	}
}
