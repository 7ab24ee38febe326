/*
 * Exposes this server's named remote services to callers, allowing access only from the embedded
 * session or to callers holding the Connect right on the server's ACO. Create must run first: its
 * constructor records the singleton that the DisplayName setter uses, and hands the same object to
 * ServiceProvider.SetLocal. HasService lists the service names and GetService maps each one to an
 * object; CanGetService joins the name check with the permission check.
 */
using System;
using System.Security.Principal;
using System.Runtime.Remoting;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Server
{
    public class DeviceAndExperimentServerServiceProvider : ServiceProvider
    {
        private DeviceAndExperimentServerServiceProvider()
        {
            // The constructor stores itself so that the static DisplayName setter can reach
            // SetDisplayName on the registered provider.
            instance = this;
        }

        private static DeviceAndExperimentServerServiceProvider instance;

        public static void Create()
        {
            ServiceProvider.SetLocal(new DeviceAndExperimentServerServiceProvider());
        }

        public static void Start()
        {
            ServiceProvider.Start();
        }

        public static string DisplayName
        {
            get { return Local.DisplayName; }
            // This is null until Create has run, so setting the name before then throws
            // NullReferenceException.
            set { instance.SetDisplayName(value); }
        }

        public override bool CanGetAllServices()
        {
            SessionId session = SessionTracker.CurrentSession; 
            // An empty session never matches here, even if the embedded id is also empty, so it
            // falls through to the rights check.
            if( session != SessionId.Empty && session == LabAssistantSettings.EmbeddedSessionId )
            {
                return true;
            }

            return RightsManagerProxy.Current.HasPermission
                    ( RouterSettings.ServerAcoId, ServerRights.Connect );
        }

        /// <summary>
        /// Keep these names in step with the GetService switch, because CanGetService only admits
        /// names listed here.
        /// </summary>
        public override bool HasService(string serviceName)
        {
            switch (serviceName)
            {
                case "CrashService":
                case "ExperimentManager":
                case "DeviceManager":
                case "ResultsManager":
                case "BinarySocketsProvider":
                case "DeviceAndExperimentServerConfigurator":
                case "RouterStatusService":     return true;
                default:                        return false;
            }
        }

        public override bool CanGetService(string serviceName)
        {
            return (HasService(serviceName) && this.CanGetAllServices());
        }

        public override System.MarshalByRefObject GetService(string serviceName)
        {
            if (!CanGetService(serviceName))
            {
                throw new System.UnauthorizedAccessException
                    ("The caller does not have permission to get the service with name: " + serviceName);
            }

            // A name not in HasService fails CanGetService and raises UnauthorizedAccessException
            // before reaching this switch. CrashService and RouterStatusService return a new
            // object on each call, while the other names return shared instances.
            switch (serviceName)
            {
                case "CrashService":                    return new CrashService();
                case "ExperimentManager":               return ExperimentManager.Local;
                case "DeviceManager":                   return DeviceManager.Local;
                case "ResultsManager":                  return ResultsManager.Local;
                case "BinarySocketsProvider":           return BinarySocketsProvider.Instance;
                case "DeviceAndExperimentServerConfigurator":
                                                        return DeviceAndExperimentServerConfigurator.Local;
                case "RouterStatusService":             return new RouterStatusServiceImpl();
                default:                                throw new System.NotImplementedException("The service: " + serviceName + " is not implemented by this server.");
            }
        }
    }
}
