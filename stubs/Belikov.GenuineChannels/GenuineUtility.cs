// Stand-in for Belikov.GenuineChannels (the remoting library): what a proxy tells of the remote
// channel that its object lives behind.
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using Belikov.GenuineChannels.DotNetRemotingLayer;
using Belikov.GenuineChannels.TransportContext;
using Belikov.GenuineChannels.Utils;

namespace Belikov.GenuineChannels
{
	public static class GenuineUtility
	{
		/// <summary>
		/// The remote channel URI ("gtcp://host:port" or "gshmem://name") of a proxy and the transport
		/// context of the channel that reaches it; both null for a local object or one not reached over
		/// a stand-in channel.
		/// </summary>
		public static void FetchChannelUriFromMbr(MarshalByRefObject mbr, out string uri, out ITransportContext iTransportContext)
		{
			uri = null;
			iTransportContext = null;
			if (mbr == null || !RemotingServices.IsTransparentProxy(mbr))
				return;
			string url = null;
			ObjRef objRef = RemotingServices.GetObjRefForProxy(mbr);
			if (objRef != null && objRef.ChannelInfo != null)
			{
				foreach (object data in objRef.ChannelInfo.ChannelData)
				{
					IChannelDataStore store = data as IChannelDataStore;
					if (store == null)
						continue;
					foreach (string channelUri in store.ChannelUris)
					{
						if (url == null && GenuineUrl.IsGenuine(channelUri))
							url = channelUri;
					}
				}
			}
			if (url == null)
				url = RemotingServices.GetObjectUri(mbr);
			if (!GenuineUrl.IsGenuine(url))
				return;
			foreach (IChannel channel in ChannelServices.RegisteredChannels)
			{
				BasicChannelWithSecurity genuine = channel as BasicChannelWithSecurity;
				if (genuine != null && GenuineUrl.IsGenuine(url, genuine.Scheme))
				{
					uri = GenuineUrl.ChannelPart(url);
					iTransportContext = genuine.ITransportContext;
					return;
				}
			}
		}

		/// <summary>The remote host of a proxy; null for a local object or one not reached over a stand-in channel.</summary>
		public static HostInformation FetchHostInformationFromMbr(MarshalByRefObject mbr)
		{
			string uri;
			ITransportContext context;
			FetchChannelUriFromMbr(mbr, out uri, out context);
			TransportContextImpl impl = context as TransportContextImpl;
			return uri == null || impl == null ? null : impl.GetHost(uri);
		}
	}
}
