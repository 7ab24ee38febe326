/*
 * Remotable base for the object through which a process hands out its services by name. A subclass
 * registers one instance as the process-wide Local through InitLocal, which stores it and
 * publishes it through .NET Remoting under the URI ServiceProvider. Other processes reach it
 * through GetServiceProvider, which appends that URI to a connection's remoting URL. Server
 * identity comes from the local ServerConnectionInfo, while ProviderInstanceId differs for every
 * object instance.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Runtime.Remoting;
			
	/// <summary>
	/// Provides access to the various LabAssistant servers, i.e. user manager, data server, message server.
	/// </summary>
	public abstract class ServiceProvider : MarshalByRefObject
	{
		private static ServiceProvider local;

		public abstract bool HasService(string serviceName);
		public abstract bool CanGetService(string serviceName);
		public abstract bool CanGetAllServices();
		public abstract MarshalByRefObject GetService(string serviceName);

		private Guid providerInstanceId = Guid.NewGuid();
		private string displayName = "<Unknown>";

		protected ServiceProvider()
		{
		}

		/// <summary>
		/// Throws on a second registration, even of the same object.
		/// </summary>
		protected static void SetLocal(ServiceProvider localServiceProvider)
		{
			if (local != null)
				throw new InvalidOperationException("Cannot initialize ServiceProvider twice");
			local = localServiceProvider;
		}

		/// <summary>
		/// Must follow SetLocal; Marshal makes the local instance reachable at the well-known URI
		/// ServiceProvider.
		/// </summary>
		protected static void Start()
		{
			if (local == null)
			{
				throw new InvalidOperationException("ServiceProvider must be set before it can be started");
			}

			RemotingServices.Marshal(local, "ServiceProvider");
		}

		protected static void InitLocal(ServiceProvider localServiceProvider)
		{
			SetLocal(localServiceProvider);
			Start();
		}

		/// <summary>
		/// Returns a local service provider.
		/// The local service provider is a singleton, and may only be accessed on the same machine and in the same process.
		/// </summary>
		/// <returns>The local service provider.</returns>
		public static ServiceProvider Local
		{
			get
			{
				return local;
			}
		}

		/// <summary>
		/// The display name of the the service provider.
		/// </summary>
		public virtual string DisplayName
		{
			get
			{
				return this.displayName;
			}
		}

		protected void SetDisplayName(string displayName)
		{
			if (displayName == null)
				throw new ArgumentNullException("DisplayName must not be null");
			this.displayName = displayName;
		}

		/// <summary>
		/// Only the first character is upper-cased and the rest keep their case, so host labpc with
		/// format "{0} Server" gives "Labpc Server"; an empty host name is passed through
		/// unchanged.
		/// </summary>
		public static string CreateDefaultDisplayName(string format)
		{
			string hostName = System.Net.Dns.GetHostName();
			string capitalizedHostName = hostName;
			if (capitalizedHostName.Length > 0)
				capitalizedHostName = hostName.ToUpper().Substring(0, 1) + hostName.Substring(1);

			return string.Format(format, capitalizedHostName);
		}


		public virtual ServerConnectionInfo GetUserManagerConnection()
		{
			return UserManagerProxy.Current.ConnectionInfo;
		}

		/// <summary>
		/// Requires ServerConnectionInfo.Local to be initialized; otherwise reading it throws
		/// NullReferenceException.
		/// </summary>
		public ServerId ServerId
		{
			get
			{
				return ServerConnectionInfo.Local.ServerId;
			}
		}

		/// <summary>
		/// A Guid uniquely identifying this instance of the ServiceProvider.
		/// This means that the Guid changes between different instances and is
		/// not persistent even for the same instance on the same machine.
		/// </summary>
		public Guid ProviderInstanceId
		{
			get
			{
				return providerInstanceId;
			}
		}

		/// <summary>
		/// The version of the class that implements the provider
		/// </summary>
		public virtual System.Version ProviderVersion
		{
			get
			{
				return this.GetType().Assembly.GetName().Version;
			}
		}

		/// <summary>
		/// A connection equal to the local one, by its type's Equals, returns the in-process
		/// singleton without remoting. Otherwise a slash is added if missing and ServiceProvider is
		/// appended to the remoting URL; Activator.GetObject only builds a proxy, so a server that
		/// cannot be reached shows up on the first call.
		/// </summary>
		public static ServiceProvider GetServiceProvider(ServerConnectionInfo connectionInfo)
		{
			if (connectionInfo.Equals(ServerConnectionInfo.Local))
				return Local;
			else
			{
				string remotingUrl = connectionInfo.GetRemotingUrl();
				if (!remotingUrl.EndsWith("/"))
					remotingUrl += "/";
				remotingUrl += "ServiceProvider";

				return (ServiceProvider)Activator.GetObject(
					typeof(ServiceProvider),
					remotingUrl);
			}
		}

		/// <summary>
		/// Returning null keeps the published object alive for the life of the process instead of
		/// letting its remoting lease expire.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// No lifetime service, see
			// http://msdn.microsoft.com/en-us/library/ms973837.aspx#remoteobj_lifetime_topic9
			return null;
		}
	}
}
