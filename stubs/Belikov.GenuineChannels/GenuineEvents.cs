// Stand-in for Belikov.GenuineChannels (the remoting library): the channel events that the suite
// listens to, raised by the stand-in channel over System.Runtime.Remoting's TCP channel.
using System;
using Belikov.GenuineChannels.TransportContext;

namespace Belikov.GenuineChannels
{
	/// <summary>What happened on a channel.</summary>
	public enum GenuineEventType
	{
		ChannelFailed,
		FailedToListen,
		ListenerFailed,
		GatewayFailedToTalkWithDestination,
		ReconnectingImpossible,
	}

	/// <summary>A channel event and the remote host it concerns (null when it concerns none).</summary>
	public class GenuineEventArgs : EventArgs
	{
		private readonly GenuineEventType eventType;
		private readonly HostInformation hostInformation;
		private readonly Exception sourceException;

		public GenuineEventArgs(GenuineEventType eventType, Exception sourceException, HostInformation hostInformation)
		{
			this.eventType = eventType;
			this.sourceException = sourceException;
			this.hostInformation = hostInformation;
		}

		public GenuineEventType EventType { get { return this.eventType; } }
		public HostInformation HostInformation { get { return this.hostInformation; } }
		public Exception SourceException { get { return this.sourceException; } }
	}

	public delegate void GenuineChannelsGlobalEventHandler(object sender, GenuineEventArgs e);
}
