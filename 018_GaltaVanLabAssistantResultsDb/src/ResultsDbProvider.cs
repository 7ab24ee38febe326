using System;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// The program's one connection to the results database, made on first use with the
	/// connection info that <see cref="ResultsDbConnector.DefaultResultsDbConnectionInfo"/> holds
	/// (the connector follows its changes and reconnects after a lost connection).
	/// </summary>
	public class ResultsDbProvider
	{
		private static ResultsDbConnector connector;
		private static object connectorLock = new object();

		private ResultsDbProvider()
		{
		}

		private static ResultsDbConnector Connector
		{
			get {
				lock (connectorLock) {
					if (connector == null)
						connector = ResultsDbConnector.Create();
					return connector;
				}
			}
		}

		/// <summary>
		/// Waits for a connect that is running; false while no results database is reachable.
		/// </summary>
		public static bool HasResultsDb
		{
			get { return Connector.HasResultsDb; }
		}

		/// <summary>
		/// Null while no results database is reachable.
		/// </summary>
		public static IResultsDatabase ResultsDb
		{
			get { return Connector.ResultsDb; }
		}

		public static Guid ResultsDbGuid
		{
			get { return Connector.ResultsDbGuid; }
		}

		/// <summary>
		/// Called when a call to the database failed on communication: drops the connection and
		/// starts reconnecting.
		/// </summary>
		public static void ConnectionLost()
		{
			Connector.ConnectionLost();
		}
	}
}
