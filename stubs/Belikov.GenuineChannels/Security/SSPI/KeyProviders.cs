// Stand-in for Belikov.GenuineChannels (the remoting library): the Windows (SSPI) keys. There is no
// Windows logon here to check a caller against, so the server's key refuses every call made with it.
using System;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Security.Principal;

namespace Belikov.GenuineChannels.Security.SSPI
{
	[Flags]
	public enum SspiFeatureFlags
	{
		None = 0,
	}

	public enum SupportedSspiPackages
	{
		NTLM,
		Negotiate,
	}

	public class KeyProvider_SspiClient : IKeyProvider, IClientKey
	{
		private readonly SspiFeatureFlags flags;
		private readonly SupportedSspiPackages package;
		private readonly string targetName;

		public KeyProvider_SspiClient(SspiFeatureFlags flags, SupportedSspiPackages package, NetworkCredential authIdentity, string targetName)
		{
			this.flags = flags;
			this.package = package;
			this.AuthIdentity = authIdentity;
			this.targetName = targetName;
		}

		/// <summary>The credential to log on with; null for the current Windows logon.</summary>
		public NetworkCredential AuthIdentity { get; set; }

		void IClientKey.WriteProof(ITransportHeaders headers)
		{
			headers[SecurityHeaders.Login] = this.AuthIdentity != null ? this.AuthIdentity.UserName : Environment.UserName;
		}
	}

	public class KeyProvider_SspiServer : IKeyProvider, IServerKey
	{
		private readonly SspiFeatureFlags flags;
		private readonly SupportedSspiPackages package;

		public KeyProvider_SspiServer(SspiFeatureFlags flags, SupportedSspiPackages package)
		{
			this.flags = flags;
			this.package = package;
		}

		IPrincipal IServerKey.Check(ITransportHeaders headers)
		{
			throw new OperationException("GenuineChannels.Exception.Windows.SspiError",
				"Windows authentication (SSPI) is not available on this system.");
		}
	}
}
