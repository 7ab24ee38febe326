/*
 * Batches SQL statements into one provider command so that many statements go to the server in a
 * single execution. NewCommand starts each statement and separates it from the previous one with a
 * line break. Append adds literal SQL, and AppendParameter adds values either inline or as named
 * parameters on the shared command. The Execute methods send the accumulated text and then Clear
 * resets the builder for the next batch; NewCommand also flushes on its own once the batch reaches
 * AutoExecuteBatchSize statements. A transaction given to the constructor is attached to each
 * command the builder creates.
 */
using System;
using System.Text;
using System.Data;
using System.Globalization;

namespace GaltaVan.LabAssistant.ResultsDb {
	/// <summary>
	/// Utility class for building SQL commands, in an attempt to make the code more flexible and maintainable..
	/// </summary>
	internal class CommandBuilder : IDisposable {
		IDbConnection connection;
		IDbTransaction transaction;
		IDbCommand command;
		bool closeConnection;
		int parameterNo;
		/// <summary>
		/// Number of statements in the current batch; when it is zero, ExecuteNonQuery and
		/// ExecuteScalar send nothing and return their defaults.
		/// </summary>
		int nCommands;
		bool inParameterList;
		bool firstParameter = true;	//Used to implement comma separators after each parameter, not just before them
		/// <summary>
		/// Setting this to zero turns the automatic flush in NewCommand off.
		/// </summary>
		int autoExecuteBatchSize = 1500;	//Auto execute the query if there are more than 1500 commands 
		StringBuilder commandText = new StringBuilder();
		
		#region Constructors
		internal CommandBuilder(IDbConnection connection, IDbTransaction transaction) {
			this.connection = connection;
			this.transaction = transaction;
		}

		/// <summary>
		/// Only this constructor can set closeConnection, so only builders created through it close
		/// the connection in Dispose.
		/// </summary>
		internal CommandBuilder(IDbConnection connection, bool closeConnection)	 {
			this.connection = connection;
			this.closeConnection = closeConnection;
		}

		internal CommandBuilder(IDbConnection connection) {
			this.connection = connection;
		}
		#endregion
		
		internal int AutoExecuteBatchSize {
			get { return autoExecuteBatchSize; }
			set { autoExecuteBatchSize = value; }
		}

		/// <summary>
		/// Resets to an empty batch; the next Append or NewCommand creates a fresh command, so
		/// parameters from the finished batch are not carried over.
		/// </summary>
		internal void Clear() {
			command.Dispose(); command = null;
			commandText.Length = 0;
			nCommands = 0;
			parameterNo = 0;
		}

		internal int ExecuteNonQuery() {
			int retVal = 0;
			if(nCommands > 0) {
				// The whole batch runs as one execution, so the returned count is what the
				// provider reports for all of its statements together.
				command.CommandText = commandText.ToString();
				retVal = command.ExecuteNonQuery();
				Clear();
			}
			return retVal;
		}

		internal object ExecuteScalar() {
			object retVal = null;
			if(nCommands > 0) {
				command.CommandText = commandText.ToString();
				retVal = command.ExecuteScalar();
				Clear();
			}
			return retVal;
		}

		internal IDataReader ExecuteReader() {
			// Unlike the other Execute methods, this one has no empty-batch check and sends the
			// text as it stands.
			command.CommandText = commandText.ToString();
			IDataReader retVal = command.ExecuteReader();
			Clear();
			return retVal;
		}

		internal IDbCommand Command {
			get {
				// Reading Command on an empty builder starts a statement through NewCommand, which
				// counts it in nCommands.
				if(command == null)
					NewCommand();
				command.CommandText = commandText.ToString();
				return command;
			}
		}

		#region Create command and append simple strings
		internal void NewCommand() {
			// Flushing first puts the statement being started into the new batch; with a size of
			// 1500, the 1501st call executes the first 1500 statements and this one becomes the
			// first of the next batch.
			if(autoExecuteBatchSize != 0 && nCommands >= autoExecuteBatchSize) {
				ExecuteNonQuery();
			}
			if(command == null) {
				command = connection.CreateCommand();
				if(transaction != null)
					command.Transaction = transaction;
			}

			// Statements in a batch are separated by a line break, not a semicolon.
			if(nCommands > 0)
				commandText.Append("\r\n");
			// Resets comma handling so that a parameter list in the new statement starts without a
			// leading comma.
			firstParameter = true;
			nCommands++;
		}

		internal void Append(string str) {
			if(command == null)
				NewCommand();
			commandText.Append(str);
		}

		internal void BeginParameterList() {
			firstParameter = true;
			inParameterList = true;
		}

		internal void EndParameterList() {
			inParameterList = false;
		}
		#endregion

		#region Appending parameters
		internal void AppendParameter(DbType type, object value) {
			if(command == null)
				throw new InvalidOperationException("Cannot append a parameter unless a command has been started.");
			if(value == null)
				throw new ArgumentNullException("Cannot append a null parameter.");
			if(inParameterList) {
				// A comma goes before every parameter except the first in the list; for example 5,
				// "a", true gives 5, @p_0, 1.
				if(!firstParameter)
					commandText.Append(", ");
				else
					firstParameter = false;
			}
			
			// Int32 and Boolean values are written into the SQL as literals (invariant digits, or
			// 1 and 0) and use no parameter; every other type becomes a named parameter.
			if(type == DbType.Int32) {
				commandText.Append(((int)value).ToString(CultureInfo.InvariantCulture));
			} else if(type == DbType.Boolean) {
				commandText.Append((bool)value ? "1" : "0");
			} else {
				IDataParameter param = command.CreateParameter();
				string parName = "@p_"+parameterNo++;
				param.ParameterName =  parName;
				param.DbType = type;
				param.Value = value;
				command.Parameters.Add(param);
				commandText.Append(parName);
			}
		}

		/// <summary>
		/// Unlike AppendParameter, this only registers the parameter and returns its name for the
		/// caller to place in the text; it adds no comma.
		/// </summary>
		internal string AddParameter(DbType type, object value) {
			if(command == null)
				throw new InvalidOperationException("Cannot add a parameter unless a command has been started.");
			if(value == null)
				throw new ArgumentNullException("Cannot add a null parameter.");
			
			IDataParameter param = command.CreateParameter();
			string parName = "@p_"+parameterNo++;
			param.ParameterName =  parName;
			param.DbType = type;
			param.Value = value;
			command.Parameters.Add(param);
			return parName;
		}

		internal void AppendParameter(int value) {
			AppendParameter(DbType.Int32, value);
		}

		internal string AddParameter(int value) {
			return AddParameter(DbType.Int32, value);
		}

		internal void AppendParameter(string value) {
			AppendParameter(DbType.String, value);
		}

		internal void AppendParameter(double value) {
			AppendParameter(DbType.Double, value);
		}

		internal void AppendParameter(bool value) {
			AppendParameter(DbType.Boolean, value);
		}

		internal void AppendParameter(Guid value) {
			AppendParameter(DbType.Guid, value);
		}

		internal string AddParameter(Guid value){
			return AddParameter(DbType.Guid, value);
		}

		internal void AppendParameter(byte[] value) {
			AppendParameter(DbType.Binary, value);
		}

		internal void AppendParameter(DateTime value) {
			AppendParameter(System.Data.DbType.DateTime, value);
		}
		#endregion

		// Implement IDisposable.
		// Do not make this method virtual.
		// A derived class should not be able to override this method.
		public void Dispose()
		{
			// Close my command
			if(command != null) {
				command.Dispose();
			}
			command = null;
			// The connection is closed only when the builder was created to own it; otherwise it
			// stays open for the caller.
			if(closeConnection) {
				// Close my connection
				if(connection != null) {
					connection.Close();
					connection = null;
				}
			}
		}
	}
}
