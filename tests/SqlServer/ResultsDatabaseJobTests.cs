using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Threading;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using NUnit.Framework;
using SqlServer;

namespace GaltaVan.Tests.SqlServer
{
	/// <summary>
	/// The results database server's Database on the SQL Server stand-in, with the security server
	/// that grants its rights: two programs, here two application domains, each with its own
	/// remoting channels and settings.
	/// </summary>
	public class ResultsDatabaseJobTests
	{
		const int SecurityPort = 28092;

		[Test]
		public void ResultsFileIsIndexedFoundAndItsRevisionReadBack()
		{
			string folder = Path.Combine(Path.GetTempPath(), "resultsdb-" + Guid.NewGuid().ToString("N"));
			SqlServerHost host = new SqlServerHost(Path.Combine(folder, "sql"), 0);
			host.Start();
			AppDomain security = AppDomain.CreateDomain("Security", null, AppDomain.CurrentDomain.SetupInformation);
			AppDomain resultsDb = AppDomain.CreateDomain("ResultsDb", null, AppDomain.CurrentDomain.SetupInformation);
			try
			{
				security.SetData("folder", Path.Combine(folder, "security"));
				security.DoCallBack(StartSecurityServer);
				resultsDb.SetData("folder", folder);
				resultsDb.SetData("connection", "Data Source=127.0.0.1," + host.Port + ";User ID=la;Password=la;Initial Catalog=LabAssistantResults;");
				resultsDb.SetData("securityServerId", security.GetData("securityServerId"));
				resultsDb.SetData("session", security.GetData("session"));
				resultsDb.DoCallBack(StoreSearchAndReadBack);
			}
			finally
			{
				AppDomain.Unload(resultsDb);
				AppDomain.Unload(security);
				host.Stop();
				try { Directory.Delete(folder, true); } catch(IOException) { }
			}
		}

		/// <summary>As the security service starts: its user manager on a new folder, published on
		/// a port of this machine; the administrator logs in.</summary>
		static void StartSecurityServer()
		{
			string folder = (string)AppDomain.CurrentDomain.GetData("folder");
			Directory.CreateDirectory(folder);
			PrimitiveTypes.registerTypes();
			Type settings = typeof(SecurityServerSettings);
			settings.GetField("filesRoot", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, folder);
			settings.GetField("auditFilesFolder", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, folder);
			settings.GetField("settingsRetrieved", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, true);
			ServerId serverId = ServerId.NewId();
			LabAssistantCore.InitRemotingServer(SecurityPort);
			ServerConnectionInfo.InitLocalServerConnectionInfo(new TcpServerConnectionInfo("Security server", serverId, "127.0.0.1", SecurityPort));
			UserManagerImpl.Init(folder, folder, false);
			SecurityServerServiceProvider.Init();
			SecurityServerBase.RegisterStandardPermissions();
			SecurityServerBase.RegisterStandardRoles();
			using(SessionTracker.BeginInternalSession())
				UserManagerImpl.Local.InitDefaultUsers(null);

			Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("Administrator", "ZPA"), null);
			UserManagerImpl.Local.BeginAuthentication("Administrator", false);
			LoginSession session = UserManagerImpl.Local.LoginCurrentUser("Administrator", null);
			UserManagerImpl.Local.AuthenticationFinished("Administrator", "ZPA");
			session.TakeOwnership();
			AppDomain.CurrentDomain.SetData("securityServerId", serverId);
			AppDomain.CurrentDomain.SetData("session", session.SessionId);
		}

		/// <summary>As the results database server starts (ResultsDbBase): the tables checked, the
		/// security server joined and the database's rights registered; then, as the logged-in
		/// administrator, a results file is stored in a project, searched for and read back.</summary>
		static void StoreSearchAndReadBack()
		{
			AppDomain domain = AppDomain.CurrentDomain;
			string folder = (string)domain.GetData("folder");
			// The settings the service reads from the registry, given here instead.
			Hashtable settings = (Hashtable)typeof(SettingsCollection).GetField("dictionary", BindingFlags.Instance | BindingFlags.NonPublic)
				.GetValue(typeof(DatabaseSettings).GetField("settings", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
			settings["DbFilesRoot"] = folder;
			settings["DbAcoId"] = AcoId.NewId().ToString();
			settings["DbDatabaseName"] = "LabAssistantResults";
			// Its temporary files go to a fixed Windows folder (c:\LabAssistant data\...), which Mono
			// does not map: a folder of the test's instead.
			Directory.CreateDirectory(Path.Combine(folder, "tmp"));
			typeof(DatabaseSettings).GetField("temporaryFileNameManager", BindingFlags.Static | BindingFlags.NonPublic)
				.SetValue(null, new GaltaVan.LabAssistant.Util.TemporaryFileNameManager(Path.Combine(folder, "tmp"), "tmp", "tmp"));
			PrimitiveTypes.registerTypes();

			DatabaseConnector connector = new DatabaseConnector(DatabaseConnector.DatabaseDriver.Sql, (string)domain.GetData("connection"));
			new DatabaseVerifier(connector).VerifyAndCreate();
			LabAssistantCore.InitRemotingClient();
			UserManagerProxy.InitCurrent(new TcpServerConnectionInfo("Security server", (ServerId)domain.GetData("securityServerId"), "127.0.0.1", SecurityPort));
			RightsManagerProxy.Current.RegisterObject(new AcoInfo(DatabaseSettings.DbAcoId, AcoId.Empty, "Results Database",
				StandardRights.ResultsDbProject, StandardAcoTypeIds.ResultsDb, 100, false));
			typeof(ResultsDbBase).GetMethod("RegisterStandardPermissions", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null);
			Database database = new Database(connector);

			string results = Path.Combine(folder, "run.rslt");
			DataSet data = new DataSet();
			data.addDataSet(null, "experimentInfo", "Experiment info").setString("operator", "Operator", "Ann");
			data.addDataSet("experimentInfo.samples.0").setString("name", "Name", "Gly");
			data.addDataSet("experimentInfo.samples.1").setString("name", "Name", "Suc");
			ResultsDocument document = new ResultsDocument(data);
			document.SaveAs(new DiskFile(results), new LabAssistantResultsFileWriter());

			using(SessionTracker.BeginSession((SessionId)domain.GetData("session")))
			{
				// As the client stores a document: under the ids it was saved with.
				Guid revision = document.RevisionId;
				DbFileId fileId = new DbFileId(document.FileId);
				IFileTransferInterface transfer = database.GetFileTransferInterface("Glycine run.rslt", "/Glycine", fileId, revision,
					false, true, "LabAssistantResultsFile", null, null);
				using(Stream output = transfer.CreateFileOutputStream("Glycine run.rslt"))
				{
					byte[] bytes = File.ReadAllBytes(results);
					output.Write(bytes, 0, bytes.Length);
				}
				transfer.EndTransfer();

				SearchDefinition search = new SearchDefinition();
				search.AddFileFilter("glycine*");
				SearchResult found = database.DoSearch(search, 100);
				Assert.AreEqual(1, found.Entries.Length);
				Assert.AreEqual("Glycine run.rslt", found.Entries[0].FileName);
				Assert.AreEqual(fileId, found.Entries[0].FileId);

				// A search by a value of the file, asking for that value back.
				int operatorId = FindField(database.GetSearchableCollection(CultureInfo.InvariantCulture), "experimentInfo.operator");
				SearchCriterionCollection criteria = new SearchCriterionCollection();
				criteria.Add(new SearchStringFieldCriterion(operatorId, "ann", StringMatch.Equals));
				search = new SearchDefinition(criteria, new int[] { operatorId });
				search.AddProject(database.GetProjectRoot(), true);
				found = database.DoSearch(search, 100);
				Assert.AreEqual(1, found.Entries.Length);
				Assert.AreEqual("Ann", found.Entries[0].RequestedFields[0]);
				// A file filter holds for a search by value too.
				search.AddFileFilter("sucrose*");
				Assert.AreEqual(0, database.DoSearch(search, 100).Entries.Length);

				// A file with two samples, Gly and Suc: the sample name asked for first is left out, as
				// two criteria search the samples, and the operator asked for after it still comes.
				SearchableCollection searchable = database.GetSearchableCollection(CultureInfo.InvariantCulture);
				int samplesId = FindField(searchable, "experimentInfo.samples"), nameId = FindField(searchable, "name");
				foreach(string name in new string[] { "gly", "suc" })
				{
					SearchCriterionCollection sample = new SearchCriterionCollection(samplesId);
					sample.Add(new SearchStringFieldCriterion(nameId, name, StringMatch.Equals));
					criteria.Add(sample);
				}
				search = new SearchDefinition(criteria, new int[] { nameId, operatorId });
				found = database.DoSearch(search, 100);
				Assert.AreEqual(1, found.Entries.Length);
				Assert.AreEqual(new object[] { null, "Ann" }, found.Entries[0].RequestedFields);

				search = new SearchDefinition();
				search.AddFileFilter("sucrose*");
				Assert.AreEqual(0, database.DoSearch(search, 100).Entries.Length);

				Assert.AreEqual(revision, database.GetRevisionInfo(fileId, revision).RevisionId);
				using(Stream input = database.OpenRead(fileId, revision, "Glycine run.rslt"))
					Assert.AreEqual(File.ReadAllBytes(results), new BinaryReader(input).ReadBytes(1 << 20));

				// Moved to another project, the file's project value follows it.
				DbProjectId sucrose = database.CreateProject("/Sucrose");
				database.MoveFile(fileId, sucrose);
				criteria = new SearchCriterionCollection();
				criteria.Add(new SearchStringFieldCriterion(FindField(database.GetSearchableCollection(CultureInfo.InvariantCulture), "_project"),
					database.GetProjectPath(sucrose), StringMatch.Equals));
				search = new SearchDefinition(criteria, new int[0]);
				search.AddProject(database.GetProjectRoot(), true);
				found = database.DoSearch(search, 100);
				Assert.AreEqual(1, found.Entries.Length);
				Assert.AreEqual(sucrose, found.Entries[0].Project);

				// An edited file stored without ids takes them from its header, its new revision too.
				ResultsDocument other = new ResultsDocument(new DataSet());
				other.SaveAs(new DiskFile(Path.Combine(folder, "other.rslt")), new LabAssistantResultsFileWriter());
				other.RootData.addDataSet(null, "experimentInfo", "Experiment info").setString("operator", "Operator", "Bo");
				string otherPath = Path.Combine(folder, "edited.rslt");
				other.SaveAs(new DiskFile(otherPath), new LabAssistantResultsFileWriter());
				Assert.AreNotEqual(other.FileId, other.RevisionId);
				transfer = database.GetFileTransferInterface("Water run.rslt", "/Glycine", DbFileId.Empty, Guid.Empty,
					false, true, "LabAssistantResultsFile", null, null);
				using(Stream output = transfer.CreateFileOutputStream("Water run.rslt"))
				{
					byte[] bytes = File.ReadAllBytes(otherPath);
					output.Write(bytes, 0, bytes.Length);
				}
				transfer.EndTransfer();
				Assert.AreEqual(other.RevisionId, database.GetRevisionInfo(new DbFileId(other.FileId), other.RevisionId).RevisionId);

				// A new revision stored into another project takes the file out of its own: the
				// administrator denied deleting there is refused.
				UserId administrator = UserManagerProxy.Current.GetAccessToken(SessionTracker.CurrentSession).UserId;
				database.SetAccessControlList(sucrose, new AccessControlList(new ACE[] { new ACE(EntryType.Deny, administrator,
					new PermissionId[] { ResultsDbRights.Delete }) }, new RoleEntry[0], true));
				Assert.Throws<UnauthorizedAccessException>(() => database.GetFileTransferInterface("Glycine run.rslt", "/Glycine",
					fileId, Guid.NewGuid(), false, true, "LabAssistantResultsFile", null, null));

				// A search, also one run as the client starts it, lists a file only to who may read it.
				search = new SearchDefinition();
				search.AddFileFilter("glycine*");
				Assert.AreEqual(1, database.EndSearch(database.BeginSearch(search, 100, null)).Entries.Length);
				database.SetAccessControlList(fileId, new AccessControlList(new ACE[] { new ACE(EntryType.Deny, administrator,
					new PermissionId[] { ResultsDbRights.Read }) }, new RoleEntry[0], true));
				Assert.AreEqual(0, database.DoSearch(search, 100).Entries.Length);

				// A project moved under another is found there when the database is opened again.
				DbProjectId glycine = database.GetProjectId("/Glycine");
				database.MoveProject(glycine, sucrose);
				Assert.AreEqual("Sucrose/Glycine", new Database(connector).GetProjectPath(glycine));

				// A rename that cannot be written, its file's values lost, fails instead of passing.
				using(System.Data.IDbConnection connection = connector.OpenConnection())
				{
					System.Data.IDbCommand command = connection.CreateCommand();
					command.CommandText = "DELETE FROM ValuePaths WHERE ValuePath <> -1";
					command.ExecuteNonQuery();
				}
				Assert.Throws<DatabaseException>(() => database.RenameFile(new DbFileId(other.FileId), "Tea run.rslt"));
			}
		}

		static int FindField(SearchableCollection collection, string path)
		{
			foreach(SearchableItem item in collection)
			{
				if(item.Path == path)
					return item is SearchableField ? ((SearchableField)item).FieldId : ((SearchableCollection)item).CollectionId;
				if(item is SearchableCollection)
				{
					int id = FindField((SearchableCollection)item, path);
					if(id >= 0)
						return id;
				}
			}
			return -1;
		}
	}
}
