// Stand-in for Belikov.GenuineChannels (the remoting library): the "gtcp" URLs of the stand-in
// channel, which are the TCP channel's "tcp" URLs under the channel's own scheme.
using System;

namespace Belikov.GenuineChannels.Utils
{
	internal static class GenuineUrl
	{
		internal const string Scheme = "gtcp://";
		private const string TcpScheme = "tcp://";

		internal static bool IsGenuine(string url)
		{
			return url != null && url.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase);
		}

		internal static string ToTcp(string url)
		{
			return TcpScheme + url.Substring(Scheme.Length);
		}

		internal static string FromTcp(string url)
		{
			return Scheme + url.Substring(TcpScheme.Length);
		}

		/// <summary>"gtcp://host:port" of a URL that may name an object after it.</summary>
		internal static string ChannelPart(string url)
		{
			int slash = url.IndexOf('/', Scheme.Length);
			return slash < 0 ? url : url.Substring(0, slash);
		}
	}
}
