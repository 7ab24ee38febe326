using System;
using System.Runtime.Remoting;

using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// A service provider for the results database and related services.
	/// </summary>
	public class ResultsDatabaseServiceProvider : ServiceProvider {
		/// <summary>
		/// Set by the constructor, so the DisplayName setter throws NullReferenceException if used
		/// before Init.
		/// </summary>
		static ResultsDatabaseServiceProvider instance;

		Database database;
		ResultsDatabaseConfigurator configurator = new ResultsDatabaseConfigurator();


		/// <param name="database">Database to return when getting a 
		/// results database service.</param>
		private ResultsDatabaseServiceProvider(Database database) : base() {
			instance = this;
			this.database = database;
		}

		/// <summary>
		/// Initializes the results database service provider with a certain database.
		/// </summary>
		/// <param name="database">The database to be return when getting a 
		/// results database service.</param>
		public static void Init(Database database) {
			InitLocal(new ResultsDatabaseServiceProvider(database));
		}

		/// <summary>
		/// Gets or sets the display name of this service provider.
		/// </summary>
		public static string DisplayName {
			get { return Local.DisplayName; }
			// The getter reads Local while the setter writes to instance. Both point to the object
			// registered by Init.
			set { instance.SetDisplayName(value); }
		}


		/// <summary>
		/// Checks if the caller have permission to get the database service.
		/// </summary>
		public override bool CanGetAllServices() {
			return RightsManagerProxy.Current.HasPermission(
				DatabaseSettings.DbAcoId, ServerRights.Connect);
		}


		/// <summary>
		/// Is the ResultsDatabase service provided by this?
		/// </summary>
		public override bool HasService(string serviceName) {
			switch (serviceName) {
				case "ResultsDatabase":
					return true;
				case "ResultsDatabaseConfigurator":
					return true;
			}
			return false;

		}


		/// <summary>
		/// Checks if the caller have permission to get the database service.
		/// </summary>
		public override bool CanGetService(string serviceName) {
			// The configurator is handed out without any permission check. Every other service
			// needs the Connect right on the database.
			if (serviceName == "ResultsDatabaseConfigurator")
				return true;

			return HasService(serviceName) && CanGetAllServices();
		}


		/// <summary>
		/// Gets the database. If the user does not have the right to access the database
		/// an exception is thrown (unless you try to call this before Init).
		/// </summary>
		public override MarshalByRefObject GetService(string serviceName) {
			if (!this.CanGetService(serviceName))
				throw new System.UnauthorizedAccessException("The caller does not have " +
					"permission to get the service with name: " + serviceName);


			switch (serviceName) {
				case "ResultsDatabase":
					return database;
				case "ResultsDatabaseConfigurator":
					return configurator;
			}
			// Only reached for names that CanGetService accepted but this switch does not handle,
			// so HasService and this switch must list the same names.
			throw new NotImplementedException("The service: " + serviceName + 
				" is not implemented by this server.");
		}
	}
}
