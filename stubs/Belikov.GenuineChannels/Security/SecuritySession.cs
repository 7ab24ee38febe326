// Stand-in for Belikov.GenuineChannels (the remoting library): security sessions. Remoting calls made
// inside a SecurityContextKeeper carry a proof made by the key that the session names; the server's
// channel checks it with its own key of that name before the call runs, until a proof of the session
// has been accepted.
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
	/// when the session that was current before comes back. The session is established by its
	/// first call that the server accepts: later calls in it run as the user proved then, as they
	/// do over an established session (a password changed meanwhile does not end it).
	/// </summary>
	public class SecurityContextKeeper : IDisposable
	{
		[ThreadStatic]
		private static SecurityContextKeeper current;

		private readonly SecuritySessionParameters parameters;
		private readonly SecurityContextKeeper previous;
		private readonly string token = Guid.NewGuid().ToString("N");
		private bool disposed;

		public SecurityContextKeeper(SecuritySessionParameters parameters)
		{
			this.parameters = parameters;
			this.previous = current;
			current = this;
		}

		internal static SecurityContextKeeper Current { get { return current; } }
		internal SecuritySessionParameters Parameters { get { return this.parameters; } }
		/// <summary>Names the session to the server, which keeps the user it proved by it.</summary>
		internal string Token { get { return this.token; } }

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
