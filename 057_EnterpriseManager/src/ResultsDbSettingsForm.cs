namespace GaltaVan.LabAssistant.ResultsDb
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	using GaltaVan.LabAssistant.Security;

	/// <summary>
	/// The settings page of the results database in the security browser: the database server
	/// that the security server names, and the security server that the database itself uses
	/// (asked of its "ResultsDatabaseConfigurator" service). Both are changed elsewhere (the
	/// security server's page and the database's own setup), so this page has nothing to apply.
	/// </summary>
	public class ResultsDbSettingsForm : UserControl, ISecuritySettingsEditor
	{
		private Label databaseLabel;
		private Label userManagerLabel;

		public event EventHandler SettingsChanged;

		public ResultsDbSettingsForm()
		{
			this.databaseLabel = new Label();
			this.databaseLabel.Location = new Point(12, 12);
			this.databaseLabel.Size = new Size(420, 20);
			this.userManagerLabel = new Label();
			this.userManagerLabel.Location = new Point(12, 40);
			this.userManagerLabel.Size = new Size(420, 20);
			this.Controls.Add(this.databaseLabel);
			this.Controls.Add(this.userManagerLabel);
			this.Name = "ResultsDbSettingsForm";
			this.Text = "Results database";
		}

		public void SetSecurityObject(IRightsManager rightsManager, AcoId objectId, bool usingEmbeddedSecurityServer)
		{
			ServerConnectionInfo database = rightsManager != null ? rightsManager.UserManager.ResultsDbConnectionInfo : null;
			databaseLabel.Text = "Results database: " + (database != null ? database.ToString() : "(none)");
			userManagerLabel.Text = "Security server of the database: " + GetDatabaseUserManager(database);
		}

		private static string GetDatabaseUserManager(ServerConnectionInfo database)
		{
			if(database == null)
				return "(none)";
			try
			{
				string[] serviceNames = new string[] { "ResultsDatabaseConfigurator" };
				ServerConnection connection = ServerConnector.Connect(database, serviceNames);
				IResultsDatabaseConfigurator configurator =
					(IResultsDatabaseConfigurator)connection.ServiceProvider.GetService(serviceNames[0]);
				ServerConnectionInfo userManager = configurator.UserManagerConnection;
				return userManager != null ? userManager.ToString() : "(none)";
			}
			catch(Exception ex)
			{
				if(!GaltaVan.Util.ExceptionManager.IsCommunicationException(ex) && !(ex is ServerConnectionException))
					throw;
				return "(the database does not answer)";
			}
		}

		public void ApplyChanges()
		{
		}

		public void CancelChanges()
		{
		}

		public bool HasChanges()
		{
			return false;
		}

		protected virtual void OnSettingsChanged(EventArgs e)
		{
			if(SettingsChanged != null)
				SettingsChanged(this, e);
		}
	}
}
