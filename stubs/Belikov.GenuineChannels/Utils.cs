// Stand-in for Belikov.GenuineChannels (the remoting library): the URLs of the stand-in channels,
// which are the underlying transport's URLs under the channel's own scheme: "gtcp://" for the TCP
// channel's "tcp://", "gshmem://" for the IPC channel's "ipc://".
using System;

namespace Belikov.GenuineChannels.Utils
{
	internal static class GenuineUrl
	{
		internal const string Tcp = "gtcp://";
		internal const string SharedMemory = "gshmem://";

		/// <summary>Each scheme of a stand-in channel, followed by its transport's scheme.</summary>
		private static readonly string[] schemes = { Tcp, "tcp://", SharedMemory, "ipc://" };

		internal static bool IsGenuine(string url)
		{
			return IsGenuine(url, Tcp) || IsGenuine(url, SharedMemory);
		}

		internal static bool IsGenuine(string url, string scheme)
		{
			return url != null && url.StartsWith(scheme, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The transport's URL of a channel's URL.</summary>
		internal static string ToTransport(string url)
		{
			return Swap(url, 0);
		}

		/// <summary>The channel's URL of a transport's URL.</summary>
		internal static string FromTransport(string url)
		{
			return Swap(url, 1);
		}

		private static string Swap(string url, int from)
		{
			for (int i = 0; i < schemes.Length; i += 2)
			{
				if (IsGenuine(url, schemes[i + from]))
					return schemes[i + 1 - from] + url.Substring(schemes[i + from].Length);
			}
			return url;
		}

		/// <summary>"scheme://host:port" of a URL that may name an object after it.</summary>
		internal static string ChannelPart(string url)
		{
			int slash = url.IndexOf('/', url.IndexOf("://", StringComparison.Ordinal) + 3);
			return slash < 0 ? url : url.Substring(0, slash);
		}
	}
}
