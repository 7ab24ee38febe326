/*
 * Remoting sink providers that place a session sink at their point in the channel chain. Each
 * CreateSink first asks the next provider for its sink, or uses null when there is none, and then
 * wraps that sink in a SessionClientSink or a SessionServerSink.
 */
using GaltaVan.Util;
using Belikov.GenuineChannels.GenuineHttp;
using Belikov.GenuineChannels.Security;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels;
using Belikov.GenuineChannels.Streaming;
using System.Runtime.Remoting.Channels;

using System.Runtime.Remoting.Messaging;

namespace GaltaVan.LabAssistant.Security
{
	public class SessionClientSinkProvider : IClientChannelSinkProvider
	{
		private IClientChannelSinkProvider next;

		public SessionClientSinkProvider()
		{
		}

		public SessionClientSinkProvider(IClientChannelSinkProvider next)
		{
			this.next = next;
		}

		public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
		{
			IClientChannelSink next = null;
			if(this.next != null)
				next = this.next.CreateSink(channel, url, remoteChannelData);

			// The channel must be a BasicChannelWithSecurity, and a non-null next sink must also
			// be an IMessageSink; otherwise the casts throw InvalidCastException.
			return new SessionClientSink((BasicChannelWithSecurity) channel, (IMessageSink) next, url);
		}

		public IClientChannelSinkProvider Next
		{
			get
			{
				return next;
			}
			set
			{
				next = value;
			}
		}
	}
	
	public class SessionServerSinkProvider : IServerChannelSinkProvider
	{
		private IServerChannelSinkProvider next;

		public SessionServerSinkProvider()
		{
		}

		public SessionServerSinkProvider(IServerChannelSinkProvider next)
		{
			this.next = next;
		}

		public IServerChannelSink CreateSink(IChannelReceiver channel)
		{
			IServerChannelSink next = null;
			if(this.next != null)
				next = this.next.CreateSink(channel);

			return new SessionServerSink(next);
		}

		public IServerChannelSinkProvider Next
		{
			get
			{
				return next;
			}
			set
			{
				next = value;
			}
		}

		/// <summary>
		/// Publishes no channel data of its own.
		/// </summary>
		public void GetChannelData(IChannelDataStore channelData)
		{
		}
	}
}
