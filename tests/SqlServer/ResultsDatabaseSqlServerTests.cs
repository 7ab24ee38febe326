/*
 * Runs DatabaseVerifier and Database against a SqlServerHost that each test starts on port 0 in a
 * new temporary folder, using a login the host is given before it starts. SetUp builds the tables
 * before every test, and TearDown clears the SqlClient pools before stopping the host and deleting
 * its folder. One test checks that verifying twice adds no duplicate predefined field and that a
 * failing batch inside a transaction leaves nothing after rollback. The other stores value
 * identifications child first and checks that Database still resolves their paths and their parent
 * collection.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Reflection;
using GaltaVan.LabAssistant.ResultsDb;
using NUnit.Framework;
using SqlServer;

namespace GaltaVan.Tests.SqlServer
{
	/// <summary>
	/// The results database server's own classes on the SQL Server stand-in (stubs/SqlServer),
	/// started on a free port of this machine with a new folder for its databases.
	/// </summary>
	public class ResultsDatabaseSqlServerTests
	{
		SqlServerHost host;
		string folder;
		DatabaseConnector connector;

		[SetUp]
		public void StartHost()
		{
			folder = Path.Combine(Path.GetTempPath(), "sqlserver-" + Guid.NewGuid().ToString("N"));
			host = new SqlServerHost(folder, 0);
			host.AddLogin("labassistant", "secret");
			host.Start();
			// host.Port is read only after Start, because the port passed as 0 is chosen when the
			// host starts.
			connector = new DatabaseConnector(DatabaseConnector.DatabaseDriver.Sql, "Data Source=127.0.0.1," + host.Port
				+ ";User ID=labassistant;Password=secret;Initial Catalog=LabAssistantResults;");
			new DatabaseVerifier(connector).VerifyAndCreate();
		}

		[TearDown]
		public void StopHost()
		{
			SqlConnection.ClearAllPools();
			host.Stop();
			Directory.Delete(folder, true);
		}

		[Test]
		public void DuplicateKeyIsRefusedAndTheTransactionLeavesNothing()
		{
			// A second start of the server finds the tables and adds no predefined field twice.
			new DatabaseVerifier(connector).VerifyAndCreate();
			IDbConnection connection = connector.OpenConnection();
			try
			{
				IDbCommand command = connection.CreateCommand();
				command.CommandText = "SELECT COUNT(*) FROM ValueIdentification WHERE ValueKey = '_filename'";
				Assert.AreEqual(1, (int)command.ExecuteScalar());

				command.Transaction = connection.BeginTransaction();
				command.CommandText = "INSERT INTO ValueIdentification(ValueIdentification, ParentValueIdentification, ValueKey, ValueType) VALUES(100, -1, 'mass', 1)\r\n"
					+ "INSERT INTO dbo.ValueIdentification(ValueIdentification, ParentValueIdentification, ValueKey, ValueType) VALUES(-1, -1, '', 2)";
				SqlException e = Assert.Throws<SqlException>(delegate { command.ExecuteNonQuery(); });
				Assert.AreEqual(2627, e.Number);
				StringAssert.Contains("duplicate key", e.Message);
				command.Transaction.Rollback();

				// The rolled-back transaction is detached before the command is reused.
				command.Transaction = null;
				command.CommandText = "SELECT COUNT(*) FROM ValueIdentification WHERE ValueKey = 'mass'";
				Assert.AreEqual(0, (int)command.ExecuteScalar());
			}
			finally
			{
				connector.CloseConnection(connection);
			}
		}

		[Test]
		public void ValuesReadBeforeTheirGroupAndCollectionKeepTheirPlace()
		{
			// Stored, and so read back, child first: a text in a group in a collection.
			IDbConnection connection = connector.OpenConnection();
			try
			{
				IDbCommand command = connection.CreateCommand();
				// Rows are inserted child first (12 under 11, 11 under 10, 10 under -1), so
				// reading them back meets each value before its parent.
				command.CommandText = "INSERT INTO ValueIdentification(ValueIdentification, ParentValueIdentification, ValueKey, ValueType) VALUES(12, 11, 'name', 3)\r\n"
					+ "INSERT INTO ValueIdentification(ValueIdentification, ParentValueIdentification, ValueKey, ValueType) VALUES(11, 10, 'sample', 2)\r\n"
					+ "INSERT INTO ValueIdentification(ValueIdentification, ParentValueIdentification, ValueKey, ValueType) VALUES(10, -1, 'samples', 1)";
				command.ExecuteNonQuery();
			}
			finally
			{
				connector.CloseConnection(connection);
			}
			// The private backupTimer is disposed right after construction, so it does not run
			// during the test.
			Database database = new Database(connector);
			((IDisposable)typeof(Database).GetField("backupTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(database)).Dispose();

			SearchableCollection samples = database.GetSearchableCollection(CultureInfo.InvariantCulture).GetCollection(10);
			// The path is relative to collection 10, joining the group key and the text key:
			// "sample.name".
			Assert.AreEqual("sample.name", samples.GetField(12, false).Path);
			// A search joins the text through the collection that holds it.
			MethodInfo parentCollection = typeof(Database).GetMethod("GetParentCollectionId", BindingFlags.Instance | BindingFlags.NonPublic);
			// Text 12 sits in group 11, yet its parent collection is 10, because the lookup passes
			// over the group.
			Assert.AreEqual(10, parentCollection.Invoke(database, new object[] { 12 }));
		}
	}
}
