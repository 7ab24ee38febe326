/*
 * Publishes one remoting service provider through which clients reach the user, rights and audit
 * managers. Init creates the single instance, which marshals itself under the URI
 * "ServiceProvider" and also becomes the local provider. The DisplayName setter uses that
 * instance, so Init must run first. Because CanGetAllServices returns true, access depends only on
 * whether the name is one of the three services.
 */
using System;
using System.Runtime.Remoting;
using GaltaVan.Util;
using GaltaVan.LabAssistant.ResultsDb;
namespace GaltaVan.LabAssistant.Security
{
	public class SecurityServerServiceProvider : ServiceProvider
	{
        private static SecurityServerServiceProvider instance;

		private SecurityServerServiceProvider() 
		{
            instance = this;
			RemotingServices.Marshal(this, "ServiceProvider");		
		}

		public static void Init()
		{
			ServiceProvider.InitLocal(new SecurityServerServiceProvider());
		}

		public static string DisplayName
		{
			get
			{
		        return ServiceProvider.Local.DisplayName;
			}
            set
            {
                instance.SetDisplayName(value);
            }
		}

        public override bool CanGetAllServices()
        {
            return true;
        }

        public override bool HasService(string serviceName)
        {
            switch ( serviceName )
            {
                case "UserManager":
                case "RightsManager":
                case "AuditManager":
                    return true;
                default:
                    return false;
            }
        }

        public override bool CanGetService(string serviceName)
        {
            return HasService(serviceName) && CanGetAllServices();
        }

        public override MarshalByRefObject  GetService(string serviceName)
        {
            // Any name other than the three services fails here with UnauthorizedAccessException.
            if ( !CanGetService(serviceName) )
            {
                throw new UnauthorizedAccessException(
                    "The caller does not have permission to get the service with name: " 
                    + serviceName);
            }

            switch ( serviceName )
            {
                case "UserManager":
                    return UserManagerImpl.Local;
                case "RightsManager":
                   return RightsManagerImpl.Local;
                case "AuditManager":
                    return AuditManagerImpl.Local;
                default:
                    throw new NotImplementedException("The service: " + serviceName + " is not implemented by this server.");
            }
        }
	}
}
