using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;

namespace GaltaVan.LabAssistant.ResultsDb {	/// <summary>
	/// The DatabaseConnector abstracts away Oledb and Sql connections
	/// </summary>
	public class DatabaseConnector {
		public enum DatabaseDriver{
			OleDb,
			Sql
		}
		DatabaseDriver driver;
		string connectionString;
		/// <summary>
		/// Counts connections opened minus connections closed through this connector. It is not
		/// thread safe.
		/// </summary>
		int connections;

		#region Properties
		public int Connections{ get { return connections; } }
		#endregion

		public DatabaseConnector(DatabaseDriver driver, string connectionString) {
			this.connectionString = connectionString;
			// Undefined enum values are rejected here, so GetConnection never returns null for a
			// constructed connector.
			if(Enum.IsDefined(typeof(DatabaseDriver), driver))
				this.driver = driver;
			else
				throw GetDatabaseException("The specified DatabaseDriver is not defined ("+driver+")", null);
		}

		/// <summary>
		/// This appends driver, connectionstring and connections after the message
		/// Throw exceptions created with this method to get nice debugging info
		/// </summary>
		string GetExceptionMessage(string message) {
			// The message includes the full connection string.
			return message+" - ["+driver+"]["+connectionString+"]["+connections+"]";
		}
		
		/// <summary>
		/// Gets a database exception with a specified message and inner exception
		/// </summary>
		/// <param name="message">message</param>
		/// <param name="innerException">inner exception</param>
		/// <returns>The database exception created</returns>
		DatabaseException GetDatabaseException(string message, Exception innerException) {
			return new DatabaseException(GetExceptionMessage(message), innerException);
		}
		
		/// <summary>
		/// Get a (non-open) connection object and set the connection string
		/// </summary>
		/// <returns>The non open connection object</returns>
		private IDbConnection GetConnection() {
			if(driver == DatabaseDriver.OleDb)
				return new OleDbConnection(connectionString);
			else if(driver == DatabaseDriver.Sql)
				return new SqlConnection(connectionString);
			else
				return null;
		}
		
		/// <summary>
		/// Opens and returns a connection to the database
		/// </summary>
		/// <returns>An open connection to the database</returns>
		public IDbConnection OpenConnection() {
			IDbConnection conn = null;
			try {
				conn = GetConnection();
				conn.Open();
			}
			catch(Exception e) { 
				throw GetDatabaseException("Error opening a connection to the database", e);
			}
			connections++;
			return conn;
		}

		/// <summary>
		/// Closes a connection 
		/// </summary>
		/// <param name="connection">The connection to close</param>
		public void CloseConnection(IDbConnection connection) {
			try {
				connection.Close();
				// The count goes down only when Close succeeds. A failed close is traced and not
				// thrown.
				connections--;
			} catch(Exception ex) {
				// Just output a message to the trace
				Trace.WriteLine(GetExceptionMessage("Error closing connection to the database")+" - "+ex);
			}
		}
	}
}
