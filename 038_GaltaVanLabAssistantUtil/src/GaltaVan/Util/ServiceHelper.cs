using System;
using System.ServiceProcess;
using System.Threading;
using GaltaVan.Util;

namespace GaltaVan.Util
{
	/// <summary>
	/// Static helper class with specific methods for starting and monitoring
	/// services.
	/// </summary>
	public sealed class ServiceHelper
	{
		private ServiceHelper()
		{
		}

		/// <summary>
		/// Starts the given service and waits for it to start.
		/// </summary>
		/// <param name="serviceName">The name of the service to start</param>
		/// <param name="timeOut">The maximum amount of time to wait for the service to start.</param>
		/// <returns>True if the service was able to successfully start
		/// and it was actually running before the time-out.</returns>
		public static bool StartService(string serviceName, TimeSpan timeOut)
		{
			// Every non-fatal failure, including an unknown service or insufficient rights, ends
			// as false; fatal exceptions go to ExceptionManager.
			try
			{
				using (var sc = new ServiceController(serviceName))
				{
					// Start throws if the service is already running, so an already running
					// service yields false.
					sc.Start();
					sc.Refresh();
					// Any status other than Running or StartPending right after Start gives up at
					// once instead of waiting.
					if (!(sc.Status == ServiceControllerStatus.Running
						|| sc.Status == ServiceControllerStatus.StartPending))
						return false;
					TickCount startTime = TickCount.Now;
					// Polls once a second, so the actual wait can exceed timeOut by up to one
					// second.
					while (sc.Status != ServiceControllerStatus.Running
						&& TickCount.Now - startTime < timeOut)
					{
						Thread.Sleep(1000);
						sc.Refresh();
					}
					return sc.Status == ServiceControllerStatus.Running;
				}
			}
			catch (Exception e)
			{
				if (ExceptionManager.IsFatalException(e))
					ExceptionManager.UnexpectedException(e);
			}
			return false;
		}

		/// <summary>
		/// Stops the given service and waits for it to stop.
		/// </summary>
		/// <param name="serviceName">The name of the service to stop</param>
		/// <param name="timeOut">The maximum amount of time to wait for the service to stop.</param>
		/// <returns>True if the service was able to successfully stop
		/// and stopped before the time-out.</returns>
		public static bool StopService(string serviceName, TimeSpan timeOut)
		{
			try
			{
				using (var sc = new ServiceController(serviceName))
				{
					// Stop throws when the service is already stopped, which is reported as false.
					sc.Stop();
					sc.Refresh();
					TickCount startTime = TickCount.Now;
					while (sc.Status != ServiceControllerStatus.Stopped
						&& TickCount.Now - startTime < timeOut)
					{
						Thread.Sleep(1000);
						sc.Refresh();
					}
					return sc.Status == ServiceControllerStatus.Stopped;
				}
			}
			catch (Exception e)
			{
				if (ExceptionManager.IsFatalException(e))
					ExceptionManager.UnexpectedException(e);
			}
			return false;
		}

		/// <summary>
		/// Checks whether the given service is running.
		/// </summary>
		/// <param name="serviceName">The name of the service to check</param>
		/// <returns>True if the service is running.</returns>
		public static bool IsServiceRunning(string serviceName)
		{
			try
			{
				using (ServiceController sc = new ServiceController(serviceName))
				{
					return sc.Status == ServiceControllerStatus.Running;
				}
			}
			catch (Exception e)
			{
				if (ExceptionManager.IsFatalException(e))
					ExceptionManager.UnexpectedException(e);
			}
			return false;
		}

		/// <summary>
		/// Checks whether the given service exists.
		/// </summary>
		/// <param name="serviceName">The name of the service to check</param>
		/// <returns>True if the service exists.</returns>
		public static bool Exists(string serviceName)
		{
			try
			{
				using (ServiceController sc = new ServiceController(serviceName))
				{
					// Reading ServiceName looks the service up and throws for unknown names; that
					// exception is how a missing service turns into false.
					return sc.ServiceName == serviceName;
				}
			}
			catch (Exception e)
			{
				if (ExceptionManager.IsFatalException(e))
					ExceptionManager.UnexpectedException(e);
			}
			return false;
		}
	}
}
