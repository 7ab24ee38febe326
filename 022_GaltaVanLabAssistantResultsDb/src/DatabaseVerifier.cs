/*
 * Brings a SQL Server results database to the expected schema. VerifyAndCreate walks TableNames in
 * order, asks IsTableMissing about each table, and lets CreateTable dispatch to one Create…Table
 * method per missing table. Each table check and each creation gets its own connection from the
 * DatabaseConnector and returns it through CloseConnection. Some creation methods also seed rows:
 * the -1 rows in ValueIdentification and ValuePaths, and the root project. Once all tables exist,
 * VerifyPredefinedFields adds the predefined value keys and their English names if they are
 * absent.
 */
using System;
using System.Data;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb {
	/// <summary>
	/// Verifies that the tables of the results database exist and
	/// creates the missing ones.
	/// </summary>
	public class DatabaseVerifier {
		/// <summary>
		/// Source of every connection used here. Each method opens a fresh connection and hands it
		/// back, through CloseConnection or disposal, before returning.
		/// </summary>
		DatabaseConnector dc;

		public DatabaseVerifier(DatabaseConnector dc) {
			this.dc = dc;
		}


		// The order here is the order in which the tables are
		// created and must thus not be changed.
		readonly string[] TableNames = new string[]{
			"ResultsFileInformation",
			"ValueIdentification",
			"ValueDescription",
			"FloatInfos",
			"ValuePaths",
			"FloatValues",
			"StringValues",
			"TimeValues",
			"BoolValues",
			"TemporaryFiles",
			"Projects", 
			"Signatures", 
			"Modifiers"
		};

		/// <summary>
		/// Parallel to PredefinedFieldNames by index. VerifyPredefinedFields loops over this
		/// array's length and reads the name at the same index, so both arrays must keep the same
		/// length and order.
		/// </summary>
		readonly string[] PredefinedFieldKeys = new string[] {
			"_filename",
			"_project"
		};

		/// <summary>
		/// Display names for the predefined keys. They are read from the default resource strings
		/// when the verifier is constructed, and stored in ValueDescription with language en-US.
		/// </summary>
		readonly string[] PredefinedFieldNames = new string[] {
			Core.LabAssistantResources.GetDefaultString("filename"),
			Core.LabAssistantResources.GetDefaultString("project")
		};

		/// <summary>
		/// Verifies the tables and creates them if necessary
		/// </summary>
		public void VerifyAndCreate() {
			// Creation follows array order, and a table that is already present is left untouched,
			// so running this on a complete database creates nothing.
			foreach (string tableName in TableNames) {
				if (IsTableMissing(tableName))
					CreateTable(tableName);
			}
			// Must run after the loop, because it reads and writes ValueIdentification and
			// ValueDescription, which the loop has made sure exist.
			VerifyPredefinedFields();
		}

		void VerifyPredefinedFields() {
			using (IDbConnection connection = dc.OpenConnection()) {
				using (IDbCommand command = connection.CreateCommand()) {
					command.CommandText = "SELECT MAX(ValueIdentification) FROM ValueIdentification";
					// The maximum id is read once and then incremented locally for each inserted
					// key. Example: with only the -1 seed row present, MAX is -1, so _filename
					// gets id 0 and _project gets id 1.
					int maxValueId = (int)command.ExecuteScalar();


					for (int i = 0; i < PredefinedFieldKeys.Length; ++i) {
						command.CommandText = "SELECT COUNT(*) FROM ValueIdentification WHERE ValueIdentification.ValueKey = '" +
							PredefinedFieldKeys[i] + "'";
						int count = (int)command.ExecuteScalar();
						// A key that already exists is skipped, so repeated calls add no duplicate
						// rows.
						if (count == 0) {
							// The new key gets parent -1, the seed row that
							// CreateValueIdentificationTable inserts, and the type code 3.
							command.CommandText = "INSERT INTO ValueIdentification(ValueIdentification, ParentValueIdentification, ValueKey, ValueType) VALUES( " + 
								(++maxValueId) +
								",(-1), '" + PredefinedFieldKeys[i] +
								"', " + 3 + ")";
							command.ExecuteScalar();
							// maxValueId already holds the id just assigned, so this description
							// row points to the identification row inserted above.
							command.CommandText = "INSERT INTO ValueDescription(ValueIdentification, LocalizedName, Language) VALUES( " + 
								maxValueId +
								", '" + PredefinedFieldNames[i] + "', 'en-US')";
							command.ExecuteScalar();
						}
					}
				}
			}
		}

		bool IsTableMissing(string tableName) {
			IDbConnection connection = dc.OpenConnection();
			IDataReader reader = null;
			try {
				IDbCommand command = connection.CreateCommand();
				// OBJECT_ID yields NULL when no object with that name exists in the dbo schema, so
				// a NULL first column means the table is missing.
				command.CommandText = "SELECT OBJECT_ID('dbo." + tableName + "')";
				reader = command.ExecuteReader();
				if (!reader.Read()) {
					// No row at all means existence cannot be decided, so this is reported as an
					// error instead of being treated as a missing table.
					throw new DatabaseException("No rows returned when checking for table existances of table, " + tableName, null);
				}
				return reader.IsDBNull(0);
			}
			finally {
				// The reader is closed before the connection is handed back, and both happen even
				// when the query or the check throws.
				if (reader != null)
					reader.Close();
				dc.CloseConnection(connection);
			}
		}


		/// <summary>
		/// Assumes that the tables do not already exist (won't 
		/// work otherwise)
		/// </summary>
		void CreateTable(string tableName) {
			IDbConnection connection = dc.OpenConnection();
			try {
				// Each name maps to one creation method, which uses the passed connection without
				// closing it. A name with no case throws DatabaseException, so any entry added to
				// TableNames needs a matching case here.
				switch (tableName) {
					case "ResultsFileInformation":
						CreateResultsFileInformationTable(connection);
						break;
					case "ValueIdentification":
						CreateValueIdentificationTable(connection);
						break;
					case "ValueDescription":
						CreateValueDescriptionTable(connection);
						break;
					case "FloatInfos":
						CreateFloatInfosTable(connection);
						break;
					case "ValuePaths":
						CreateValuePathsTable(connection);
						break;
					case "FloatValues":
						CreateFloatValuesTable(connection);
						break;
					case "StringValues":
						CreateStringValuesTable(connection);
						break;
					case "TimeValues":
						CreateTimeValuesTable(connection);
						break;
					case "BoolValues":
						CreateBoolValuesTable(connection);
						break;
					case "TemporaryFiles":
						CreateTemporaryFilesTable(connection);
						break;
					case "Projects":
						CreateProjectsTable(connection);
						break;
					case "Signatures":
						CreateSignaturesTable(connection);
						break;
					case "Modifiers":
						CreateModifiersTable(connection);
						break;
					default:
						throw new DatabaseException("There are not method for creating the table, " + tableName, null);
				}
			}
			finally {
				// The connection is handed back even when a CREATE statement fails, for example
				// because the table already exists.
				dc.CloseConnection(connection);
			}
		}

		/// <summary>
		/// The identity column numbers files from 1 automatically, and Deleted and
		/// HasCreationSignature default to 0. A second statement then adds an index on Id.
		/// </summary>
		void CreateResultsFileInformationTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText =
				"CREATE TABLE dbo.ResultsFileInformation " +
				"(ResultsFileIdentification int IDENTITY (1, 1) NOT NULL CONSTRAINT [PK_ResultsFileInformation] PRIMARY KEY CLUSTERED," +
				"DatabaseFilename nvarchar(260) NOT NULL," +
				"Id uniqueidentifier NOT NULL," +
				"RevisionId uniqueidentifier NOT NULL," +
				"Filename nvarchar(260) NOT NULL," +
				"Language nchar (5) NOT NULL," +
				"ProjectId uniqueidentifier NOT NULL," +
				"Deleted bit NOT NULL DEFAULT (0),"+
				"HasCreationSignature bit NOT NULL DEFAULT (0),"+
				"TimeCreated datetime NOT NULL," +
				"TimeModified datetime NOT NULL,"+
				"TimeAccessed datetime NOT NULL,"+
				"ACL varbinary (1000) NOT NULL)";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_ResultsFileInformation_Id] ON dbo.ResultsFileInformation(Id)";
			command.ExecuteNonQuery();
		}

		void CreateValueIdentificationTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = "CREATE TABLE dbo.ValueIdentification (";
			command.CommandText += "ValueIdentification int NOT NULL CONSTRAINT [PK_ValueIdentification] PRIMARY KEY CLUSTERED,";
			command.CommandText += "ParentValueIdentification int NOT NULL,";
			command.CommandText += "ValueKey nvarchar(256) NOT NULL,";
			command.CommandText += "ValueType int NOT NULL)";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_ValueIdentification_ParentValueIdentification] ON dbo.ValueIdentification(ParentValueIdentification)";
			command.ExecuteNonQuery();

			// Seed row with id -1, parent -1 and an empty key. VerifyPredefinedFields uses -1 as
			// the parent of the predefined keys. Because it is inserted here, it is created
			// together with a new table.
			command.CommandText = "INSERT INTO dbo.ValueIdentification(ValueIdentification,ParentValueIdentification, ValueKey, ValueType ) VALUES( -1, -1, '', " +
				2 + " )";
			command.ExecuteNonQuery();
		}

		void CreateValueDescriptionTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = "CREATE TABLE dbo.ValueDescription (";
			command.CommandText += "ValueIdentification int NOT NULL,";
			command.CommandText += "LocalizedName nvarchar(256) NOT NULL,";
			command.CommandText += "Language nchar (5) NOT NULL)";
			command.ExecuteNonQuery();
		}
		
		void CreateFloatInfosTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = "CREATE TABLE dbo.FloatInfos (";
			command.CommandText += "ValueIdentification int NOT NULL,";
			command.CommandText += "Unit nvarchar(256) NULL,";
			command.CommandText += "DefaultPrefix int NULL)";
			command.ExecuteNonQuery();
		}
		
		void CreateValuePathsTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = "CREATE TABLE dbo.ValuePaths (" +
				"ValuePath int NOT NULL CONSTRAINT [PK_ValuePaths] PRIMARY KEY CLUSTERED," +
				"ResultsFileIdentification int NOT NULL," +
				"ProjectId int NOT NULL," +
				"ParentValuePath int NOT NULL," +
				"CollectionId int NOT NULL," +
				"CollectionKey nvarchar(256) NULL)";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_ValuePaths_ParentValuePath] ON dbo.ValuePaths(ParentValuePath)";
			command.ExecuteNonQuery();

			// Seed row with -1 in every listed column. CollectionKey is left out, so it stays
			// NULL.
			command.CommandText = "INSERT INTO dbo.ValuePaths(ValuePath,ResultsFileIdentification, ProjectId, ParentValuePath, CollectionId ) VALUES( -1, -1, -1, -1, -1 )";
			command.ExecuteNonQuery();
		}
		
		void CreateFloatValuesTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			// The composite primary key allows one float per value id and value path. The
			// statements after it add indexes on ValuePath and ParentValuePath.
			command.CommandText = 
				"CREATE TABLE dbo.FloatValues (" + 
				"ValueIdentification int NOT NULL," +
				"ValuePath int NOT NULL," +
				"FloatValue float NOT NULL," +
				"ParentValuePath int NOT NULL, "+
				"ProjectId int NOT NULL, " +
				"CONSTRAINT [PK_FloatValues] PRIMARY KEY CLUSTERED ( ValueIdentification, ValuePath ) )";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_FloatValues_ValuePath] ON dbo.FloatValues(ValuePath)";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_FloatValues_ParentValuePath] ON dbo.FloatValues(ParentValuePath)";
			command.ExecuteNonQuery();
		}
		
		void CreateStringValuesTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = 
				"CREATE TABLE dbo.StringValues (" +
				"ValueIdentification int NOT NULL," +
				"ValuePath int NOT NULL," +
				"StringValue ntext NOT NULL," +
				"ParentValuePath int NOT NULL, " +
				"ProjectId int NOT NULL, " +
				"CONSTRAINT [PK_StringValues] PRIMARY KEY CLUSTERED ( ValueIdentification, ValuePath ) )";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_StringValues_ValuePath] ON dbo.StringValues(ValuePath)";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_StringValues_ParentValuePath] ON dbo.StringValues(ParentValuePath)";
			command.ExecuteNonQuery();

			// The SQL Server 'text in row' option with limit 1000 lets ntext values up to that
			// many bytes be stored in the data row itself. It needs the table to exist, so it runs
			// after CREATE TABLE.
			command.CommandText = "EXEC sp_tableoption 'StringValues', 'text in row', '1000'";
			command.ExecuteNonQuery();
		}
		
		void CreateTimeValuesTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			// Time values are kept in a float column, with the same key and indexes as
			// FloatValues.
			command.CommandText = "CREATE TABLE dbo.TimeValues (" +
				"ValueIdentification int NOT NULL," +
				"ValuePath int NOT NULL," +
				"TimeValue float NOT NULL," +
				"ParentValuePath int NOT NULL, " +
				"ProjectId int NOT NULL, " +
				"CONSTRAINT [PK_TimeValues] PRIMARY KEY CLUSTERED ( ValueIdentification, ValuePath ) )";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_TimeValues_ValuePath] ON dbo.TimeValues(ValuePath)";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_TimeValues_ParentValuePath] ON dbo.TimeValues(ParentValuePath)";
			command.ExecuteNonQuery();
		}

		void CreateBoolValuesTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			// Same key and indexes as FloatValues, with a bit column for the value.
			command.CommandText = "CREATE TABLE dbo.BoolValues (" +
				"ValueIdentification int NOT NULL," +
				"ValuePath int NOT NULL," +
				"BoolValue bit NOT NULL," +
				"ParentValuePath int NOT NULL, " +
				"ProjectId int NOT NULL, " +
				"CONSTRAINT [PK_BoolValues] PRIMARY KEY CLUSTERED ( ValueIdentification, ValuePath ) )";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_BoolValues_ValuePath] ON dbo.BoolValues(ValuePath)";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_BoolValues_ParentValuePath] ON dbo.BoolValues(ParentValuePath)";
			command.ExecuteNonQuery();
		}
		
		void CreateTemporaryFilesTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = "CREATE TABLE dbo.TemporaryFiles (" +
				"Filename nvarchar(260) NOT NULL," +
				"OwnerId uniqueidentifier NOT NULL)";
			command.ExecuteNonQuery();
		}

		void CreateProjectsTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = "CREATE TABLE dbo.Projects (" +
				"ProjectIdentification int IDENTITY(1,1) NOT NULL CONSTRAINT [PK_Projects] PRIMARY KEY CLUSTERED,"+
				"Id uniqueidentifier NOT NULL," +
				"ParentId uniqueidentifier NOT NULL," +
				"Name nvarchar(260) NOT NULL," +
				"Deleted bit NOT NULL DEFAULT (0)," +
				"ACL varbinary(1000) NOT NULL " +
				")";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_Projects_Id] ON dbo.Projects(Id)";
			command.ExecuteNonQuery();


			// Create the root project
			using (CommandBuilder cb = new CommandBuilder(connection)) {
				// The root project is inserted through CommandBuilder with four values: Root's
				// guid as Id, Empty's guid as ParentId, an empty name, and ACL data built from an
				// empty access control list. ProjectIdentification and Deleted are left to the
				// identity and the default.
				cb.Append("INSERT INTO dbo.Projects(Id, ParentId, Name, ACL) VALUES( ");
				cb.BeginParameterList();
				cb.AppendParameter(DbProjectId.Root.ToGuid());
				cb.AppendParameter(DbProjectId.Empty.ToGuid());
				cb.AppendParameter("");
				cb.AppendParameter(Database.CreateAclData(GaltaVan.LabAssistant.Security.AccessControlList.Empty));
				cb.Append(")");
				cb.EndParameterList();
				cb.ExecuteNonQuery();
			}
		}

		void CreateSignaturesTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = "CREATE TABLE dbo.Signatures ("+
				"ResultsFileId uniqueidentifier NOT NULL," +
				"Signer uniqueidentifier NOT NULL," +
				"RevisionId uniqueidentifier NOT NULL," +
				"TimeStamp datetime NOT NULL,"+
				"SigningType int NOT NULL," +
				"Meaning nvarchar(200) NOT NULL," +
				"Details nvarchar(1000) NOT NULL "+
				")";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_Signatures_ResultsFileId] ON dbo.Signatures(ResultsFileId)";
			command.ExecuteNonQuery();
		}

		void CreateModifiersTable(IDbConnection connection) {
			IDbCommand command = connection.CreateCommand();
			command.CommandText = "CREATE TABLE dbo.Modifiers (" +
				"ResultsFileId uniqueidentifier NOT NULL," +
				"Modifier uniqueidentifier NOT NULL," +
				"IsCreator bit NOT NULL "+
				")";
			command.ExecuteNonQuery();

			command.CommandText = "CREATE INDEX [IX_Modifiers_ResultsFileId] ON dbo.Modifiers(ResultsFileId)";
			command.ExecuteNonQuery();
		}
	}
}
