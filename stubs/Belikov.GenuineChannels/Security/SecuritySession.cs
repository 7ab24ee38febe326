// Stand-in for Belikov.GenuineChannels (the remoting library): security sessions. Remoting calls made
// inside a SecurityContextKeeper carry a proof made by the key that the session names; the server's
// channel checks it with its own key of that name before the call runs.
using System;
using Belikov.GenuineChannels.Connection;

namespace Belikov.GenuineChannels.Security
{
	/// <summary>A security key that a channel's key store holds (client or server side).</summary>
	public interface IKeyProvider
	{
	}

	[Flags]
	public enum SecuritySessionAttributes
	{
		None = 0,
	}

	/// <summary>Names the key (the store's name for it) that calls made in the session use.</summary>
	public class SecuritySessionParameters
	{
		private readonly string name;
		private readonly SecuritySessionAttributes attributes;
		private readonly GenuineConnectionType connectionType;
		private readonly string connectionName;
		private readonly TimeSpan closeAfterInactivity;
		private readonly TimeSpan timeout;

		public SecuritySessionParameters(string name, SecuritySessionAttributes attributes, TimeSpan timeout,
			GenuineConnectionType connectionType, string connectionName, TimeSpan closeAfterInactivity)
		{
			this.name = name;
			this.attributes = attributes;
			this.timeout = timeout;
			this.connectionType = connectionType;
			this.connectionName = connectionName;
			this.closeAfterInactivity = closeAfterInactivity;
		}

		public string Name { get { return this.name; } }
		public string ConnectionName { get { return this.connectionName; } }
	}

	/// <summary>
	/// Makes its parameters the current security session of this thread until it is disposed,
	/// when the session that was current before comes back.
	/// </summary>
	public class SecurityContextKeeper : IDisposable
	{
		[ThreadStatic]
		private static SecuritySessionParameters current;

		private readonly SecuritySessionParameters previous;
		private bool disposed;

		public SecurityContextKeeper(SecuritySessionParameters parameters)
		{
			this.previous = current;
			current = parameters;
		}

		internal static SecuritySessionParameters Current { get { return current; } }

		public void Dispose()
		{
			if (!this.disposed)
			{
				this.disposed = true;
				current = this.previous;
			}
		}
	}
}
