/*
 * Remote-callable settings object for the results database's Security Server connection. Returning
 * null from InitializeLifetimeService keeps it alive without a lease. Changing the connection
 * demands the ChangeSecuritySettings right.
 */
using System;

using GaltaVan.Diagnostics;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb {

	public class ResultsDatabaseConfigurator : MarshalByRefObject, IResultsDatabaseConfigurator {

		public ResultsDatabaseConfigurator() {

		}

		public override object InitializeLifetimeService() {
			return null;
		}

		public bool CanChange {
			get {
				return RightsManagerProxy.Current.HasPermission(DatabaseSettings.DbAcoId, GenericRights.ChangeSecuritySettings);
			}
		}

		public ServerConnectionInfo UserManagerConnection {
			get {
				return DatabaseSettings.UserManagerConnectionInfo;
			}
			set {
				RightsManagerProxy.Current.DemandPermission(DatabaseSettings.DbAcoId, GenericRights.ChangeSecuritySettings);
				if (!UserManagerProxy.Current.NoSecurity) {
					// The old server's link is cleared before switching, so it stops pointing at
					// this database.
					UserManagerProxy.Current.ResultsDbConnectionInfo = null;
				}
				LabAssistantCore.SecurityLogger.Info("Results database disconnected from Security Server.");

				DatabaseSettings.UserManagerConnectionInfo = value;
				// The proxy is rebuilt for the new connection right after the setting is stored.
				UserManagerProxy.InitCurrent(value);

				LabAssistantCore.SecurityLogger.Info("Results database connected to Security Server.");
			}
		}
	}
}
