/*
 * Discovers servers through PingWorkers and reports those that prove to be service providers with
 * all required services. Each ping hit is deduplicated by server id and remoting port, then
 * checked on a pool thread by a ServiceProviderVerifier that tries the host name, then the IP
 * address. A confirmed match raises ServiceProviderFound. A failed check removes the key so a
 * later ping can try again. Stop waits until no report handler is running, and the static
 * FindServiceProvider methods use SingleServerFinder to wait for one given server id.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	public class ServiceProviderFinder : IDisposable
	{
		private ServerConnectionInfoEventHandler serviceProviderFound = null;
		public event ServerConnectionInfoEventHandler ServiceProviderFound
		{
			add
			{
				serviceProviderFound += value;
			}
			remove
			{
				serviceProviderFound -= value;
			}
		}

		/// <summary>
		/// An entry blocks new checks of the same id and port while started. This includes a server
		/// that lacked a required service and so was never reported. Stop does not clear it.
		/// </summary>
		private Dictionary<ServerKey, ExtendedTcpServerConnectionInfo> foundServers =
			new Dictionary<ServerKey, ExtendedTcpServerConnectionInfo>();
		private List<ServiceProviderVerifier> activeVerifiers = new List<ServiceProviderVerifier>();
		/// <summary>
		/// Empty unless given, so any provider with the expected id is reported.
		/// </summary>
		private string[] requiredServices = new string[0];
		
		bool isStarted = false;

		public ServiceProviderFinder(ServerConnectionInfoEventHandler serviceProviderListener)
		{
			ServiceProviderFound += serviceProviderListener;

			// One PingWorker per entry; only one discovery port is listed.
			int[] ports = new int[] { PingPongProtocol.DefaultPort1	};

			pingWorkers = new PingWorker[ports.Length];
			for (int i = 0; i < pingWorkers.Length; i++)
			{
				pingWorkers[i] = new PingWorker(ports[i]);
				pingWorkers[i].ServerConnectionFound += pingWorker_ServerConnectionFound;
			}
		}

		public ServiceProviderFinder(ServerConnectionInfoEventHandler serviceProviderListener, params string[] requiredServices)
			: this(serviceProviderListener)
		{
			// Cloned so later edits to the caller's array do not change the check.
			this.requiredServices = (string[])requiredServices.Clone();
		}

		public void Start()
		{
			lock (this)
			{
				if (isStarted)
					return;

				isStarted = true;

				for (int i = 0; i < pingWorkers.Length; i++)
				{
					pingWorkers[i].Start();
				}
			}
		}

		/// <summary>
		/// isStarted is cleared first so running handlers and verifiers drop their work. The call
		/// then blocks until every ServiceProviderFound handler in progress has returned. Verifiers
		/// still running are not waited for.
		/// </summary>
		public void Stop()
		{
			lock (this)
			{
				if (!isStarted)
					return;

				isStarted = false;
			}

			for (int i = 0; i < pingWorkers.Length; i++)
			{
				pingWorkers[i].Stop();
			}

			lock (this)
			{
				while (pendingReports > 0)
					Monitor.Wait(this);
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			Stop();
		}

		#endregion

		private int pendingReports = 0;

		private void ReportBrokenServer(ServerId serverId, int port)
		{
			lock (this)
			{
				foundServers.Remove(new ServerKey(serverId, port));
			}
		}

		private PingWorker[] pingWorkers;

		private void pingWorker_ServerConnectionFound(object source, ExtendedTcpServerConnectionInfoEventArgs e)
		{
			ExtendedTcpServerConnectionInfo spInfo = e.ServerConnectionInfo;
			ServerId serverId = spInfo.ServerId;
			ServerKey serverKey = new ServerKey(serverId, e.ServerConnectionInfo.RemotingPort);

			ServiceProviderVerifier verifier;
			lock (this)
			{
				if (!isStarted)
					return;

				// The key is already present while a check runs or after one succeeded, so
				// repeated pings are ignored.
				if (foundServers.ContainsKey(serverKey))
					return;

				foundServers.Add(serverKey, spInfo);
			}

			verifier = new ServiceProviderVerifier(this, spInfo);
			
			// Stop may have run while the verifier was built, so isStarted is checked again and
			// the key is taken back out.
			lock (this)
			{
				if (!isStarted)
				{
					foundServers.Remove(serverKey);
					return;
				}

				activeVerifiers.Add(verifier);
			}

			ThreadPoolEx.QueueUserWorkItem(verifier.Run);
		}

		/// <summary>
		/// The same server on two remoting ports gives two keys; the hash adds the port to the id's
		/// hash.
		/// </summary>
		private struct ServerKey : IEquatable<ServerKey>
		{
			internal ServerId m_serverId;
			internal int m_port;

			internal ServerKey(ServerId serverId, int port)
			{
				m_serverId = serverId;
				m_port = port;
			}

			#region IEquatable<ServerKey> Members

			public bool Equals(ServerKey other)
			{
				return other.m_port == m_port && other.m_serverId == m_serverId;
			}

			#endregion

			public override bool Equals(object obj)
			{
				return obj is ServerKey && base.Equals((ServerKey)obj);
			}

			public override int GetHashCode()
			{
				return m_serverId.GetHashCode() + m_port;
			}
		}

		private class ServiceProviderVerifier
		{
			private ServiceProviderFinder owner;

			internal ServiceProviderVerifier(
				ServiceProviderFinder owner,
				ExtendedTcpServerConnectionInfo serverConnectionInfo)
			{
				this.owner = owner;
				this.serverConnectionInfo = serverConnectionInfo;

			}

			private ExtendedTcpServerConnectionInfo serverConnectionInfo;

			/// <summary>
			/// Every required name must be offered; an empty list always passes.
			/// </summary>
			private bool HasRequiredServices(ServiceProvider provider)
			{
				for (int i = 0; i < owner.requiredServices.Length; i++)
				{
					if (!provider.HasService(owner.requiredServices[i]))
						return false;
				}

				return true;
			}

			/// <summary>
			/// True when the provider at this address reports the expected ServerId, whether or not
			/// it was reported. False on an id mismatch, an exception, or a stopped finder.
			/// </summary>
			private bool Try(ServerConnectionInfo connectionInfo)
			{
				try 
				{
					ServiceProvider provider =
						ServiceProvider.GetServiceProvider(connectionInfo);

					ServerId providerId = provider.ServerId;
					if (providerId == serverConnectionInfo.ServerId)
					{
						bool isReportable = HasRequiredServices(provider);
						
						// The count is raised before the handler runs and lowered in finally, so
						// Stop cannot return during a handler, even one that throws.
						lock (owner)
						{
							if (!owner.isStarted)
								return false;

							if (isReportable)
								owner.pendingReports++;
						}

						try
						{
							if (isReportable)
							{
								ServerConnectionInfoEventHandler handler = owner.serviceProviderFound;
								if (handler != null)
								{
									handler(owner, new ServerConnectionInfoEventArgs(connectionInfo));
								}
							}
						}
						finally
						{
							lock (owner)
							{
								if (isReportable)
								{
									owner.pendingReports--;
									Monitor.PulseAll(owner);
								}
							}
						}

						return true;
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
				}

				return false;
			}

			/// <summary>
			/// isBroken stays true unless one Try succeeds, including when an exception escapes.
			/// </summary>
			internal void Run(object state)
			{
				bool isBroken = true;
				try
				{
					ExtendedTcpServerConnectionInfo done = 
						serverConnectionInfo;

					TcpServerConnectionInfo ci =
						new TcpServerConnectionInfo(
							done.DisplayName,
							done.ServerId,
							done.HostName,
							done.RemotingPort);

					if (Try(ci))
					{
						isBroken = false;
						return;
					}

					TcpServerConnectionInfo ci2 =
						new TcpServerConnectionInfo(
							done.DisplayName,
							done.ServerId, 
							done.IpAddress,
							done.RemotingPort);

					if (Try(ci2))
						isBroken = false;
				}
				catch (Exception)
				{
				}
				finally
				{
					// Only while started: a broken server's key is removed so the next ping checks
					// it again, and this verifier leaves the active list.
					lock (owner)
					{
						if (owner.isStarted)
						{
							if (isBroken)
								owner.ReportBrokenServer(serverConnectionInfo.ServerId, serverConnectionInfo.RemotingPort);

							owner.activeVerifiers.Remove(this);
							Monitor.PulseAll(owner);
						}
					}
				}
			}
		}

		/// <summary>
		/// Waits for a report of one ServerId from a finder with no required services.
		/// </summary>
		private class SingleServerFinder
		{
			private ServerId serverId;
			private ServerConnectionInfo foundServerInfo;

			internal SingleServerFinder(ServerId serverId)
			{
				this.serverId = serverId;
			}

			internal ServerConnectionInfo Get(TimeSpan timeout)
			{
				using (ServiceProviderFinder providerFinder =
					new ServiceProviderFinder(providerFinder_ServiceProviderFound))
				{
					// The lock is held during Start, so an early report blocks in the handler
					// until Monitor.Wait releases the lock, and its pulse is not lost. On timeout,
					// foundServerInfo is still null. Leaving the using block stops the finder.
					lock (this)
					{
						providerFinder.Start();
						Monitor.Wait(this, timeout);
					}
				}

				return foundServerInfo;
			}

			internal ServerConnectionInfo Get(AbortActionEvent abortEvent)
			{
				using (ServiceProviderFinder providerFinder =
					new ServiceProviderFinder(providerFinder_ServiceProviderFound))
				{
					lock (this)
					{
						providerFinder.Start();
						AbortActionEvent.WaitForMonitor(abortEvent, this);
					}
				}

				return foundServerInfo;
			}

			internal ServerConnectionInfo Get(AbortActionEvent abortEvent, TimeSpan timeout)
			{
				using (ServiceProviderFinder providerFinder =
					new ServiceProviderFinder(providerFinder_ServiceProviderFound))
				{
					lock (this)
					{
						providerFinder.Start();
						AbortActionEvent.WaitForMonitor(abortEvent, this, (int) timeout.TotalMilliseconds);
					}
				}

				return foundServerInfo;
			}

			/// <summary>
			/// Other ids are ignored without taking the lock.
			/// </summary>
			private void providerFinder_ServiceProviderFound(object source, ServerConnectionInfoEventArgs e)
			{
				if (e.ServerConnectionInfo.ServerId == serverId)
				{
					lock (this)
					{
						foundServerInfo = e.ServerConnectionInfo;
						Monitor.PulseAll(this);
					}
				}
			}
		}

		/// <summary>
		/// ServerId.Empty is rejected before discovery starts; the result is null if no match is
		/// reported within the timeout.
		/// </summary>
		public static ServerConnectionInfo FindServiceProvider(ServerId serverId, TimeSpan timeout)
		{
			if (serverId == ServerId.Empty)
				throw new ArgumentException("Cannot look for empty ServerId");

			SingleServerFinder serverFinder =
				new SingleServerFinder(serverId);

			return serverFinder.Get(timeout);
		}

		public static ServerConnectionInfo FindServiceProvider(ServerId serverId, AbortActionEvent abortEvent)
		{
			if (serverId == ServerId.Empty)
				throw new ArgumentException("Cannot look for empty ServerId");

			SingleServerFinder serverFinder =
				new SingleServerFinder(serverId);

			return serverFinder.Get(abortEvent);
		}

		public static ServerConnectionInfo FindServiceProvider(ServerId serverId, AbortActionEvent abortEvent, TimeSpan timeout)
		{
			if (serverId == ServerId.Empty)
				throw new ArgumentException("Cannot look for empty ServerId");

			SingleServerFinder serverFinder =
				new SingleServerFinder(serverId);

			return serverFinder.Get(abortEvent, timeout);
		}
	}
}
