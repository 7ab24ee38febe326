using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Communication.Rpc
{
    /// <summary>
    /// Starts and stops the local services that the client may manage (registry value
    /// ManageServices): the device and experiment server and the service locator, by their
    /// service names.
    /// </summary>
    public abstract class LabAssistantServiceInterface
    {
        public const string DeviceAndExperimentServerName = "TAMAssistantServer";
        public const string ServiceLocatorName = "TAMAssistantServiceLocator";

        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

        /// <summary>Starts the server unless it runs; true when this call started it.</summary>
        public virtual bool EnsureRunningDeviceAndExperimentServer()
        {
            return EnsureRunning(DeviceAndExperimentServerName);
        }

        public virtual bool EnsureRunningServiceLocator()
        {
            return EnsureRunning(ServiceLocatorName);
        }

        public virtual void StopDeviceAndExperimentServer()
        {
            ServiceHelper.StopService(DeviceAndExperimentServerName, Timeout);
        }

        public virtual void StopServiceLocator()
        {
            ServiceHelper.StopService(ServiceLocatorName, Timeout);
        }

        /// <summary>Stops a server that does not end by itself, waiting only briefly.</summary>
        public virtual void TerminateDeviceAndExperimentServer()
        {
            ServiceHelper.StopService(DeviceAndExperimentServerName, TimeSpan.FromSeconds(5));
        }

        private static bool EnsureRunning(string serviceName)
        {
            if (ServiceHelper.IsServiceRunning(serviceName))
                return false;
            return ServiceHelper.StartService(serviceName, Timeout);
        }
    }

    /// <summary>
    /// The service interface the client uses. Managing services needs administrator rights, which
    /// a user without them gets by elevation; the process here has them (or no services are
    /// managed), so the calls are made directly.
    /// </summary>
    public class ElevatingServiceInterface : LabAssistantServiceInterface
    {
    }
}
