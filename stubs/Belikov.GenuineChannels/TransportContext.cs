// Stand-in for Belikov.GenuineChannels (the remoting library): a channel's transport context (its key
// store) and what it knows of a remote host, over System.Runtime.Remoting's TCP channel.
using System;
using System.Collections;
using Belikov.GenuineChannels.Security;

namespace Belikov.GenuineChannels.TransportContext
{
	/// <summary>The security keys of a channel, by name; a security session names the key it uses.</summary>
	public interface IKeyStore
	{
		IKeyProvider GetKey(string name);
		void SetKey(string name, IKeyProvider keyProvider);
	}

	/// <summary>What a channel holds for its connections.</summary>
	public interface ITransportContext
	{
		IKeyStore IKeyStore { get; }
	}

	internal sealed class KeyStore : IKeyStore
	{
		private readonly Hashtable keys = Hashtable.Synchronized(new Hashtable());

		public IKeyProvider GetKey(string name)
		{
			return (IKeyProvider) this.keys[name];
		}

		public void SetKey(string name, IKeyProvider keyProvider)
		{
			this.keys[name] = keyProvider;
		}
	}

	internal sealed class TransportContextImpl : ITransportContext
	{
		private readonly KeyStore keyStore = new KeyStore();
		private readonly Hashtable hosts = new Hashtable();

		public IKeyStore IKeyStore { get { return this.keyStore; } }

		/// <summary>The one HostInformation of a remote channel URI ("gtcp://host:port").</summary>
		internal HostInformation GetHost(string uri)
		{
			lock (this.hosts)
			{
				HostInformation host = (HostInformation) this.hosts[uri];
				if (host == null)
				{
					host = new HostInformation(uri);
					this.hosts[uri] = host;
				}
				return host;
			}
		}
	}

	/// <summary>A remote host that a channel talks to, known by its channel URI.</summary>
	public class HostInformation
	{
		private readonly string uri;

		internal HostInformation(string uri)
		{
			this.uri = uri;
		}

		public string Uri { get { return this.uri; } }

		/// <summary>
		/// A security session lasts as long as its SecurityContextKeeper, so no session stays open
		/// with the host and there is nothing to tear down.
		/// </summary>
		public void DestroySecuritySession(string name)
		{
		}

		public override string ToString()
		{
			return this.uri;
		}
	}
}
