/*
 * Holds summary data for one results file: its name, path, id, time range, project, operator,
 * controller, download state, pending-download client, creator, change users and requested
 * signature. It is built either from the file's headed data, reading experimentInfo entries under
 * a read lock, or from a flat DataSet of the form UpdateResultsDataSet writes. A pending download
 * is marked by a non-empty client Guid. The pending fields are written only in that case and are
 * removed otherwise. Internal setters change the name, the path and the failure flag, and can
 * clear the pending client.
 */
using System;
using System.IO;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.Documents;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan
{
namespace LabAssistant
{
namespace Results
{
	/// <summary>
	/// The ResultsInfo class represents headline information associated with an
	/// experiment results data set.
	/// </summary>
	[Serializable()]
	public sealed class ResultsInfo {
		private string name;
		private Guid fileId;
		private AbsTime startTime;
		private AbsTime endTime;
		private string project;
		private string _operator;
		private string experimentController;
		private bool downloaded;
		private bool beingModified;
		private string pendingDownloadClientName;
		private AbstractFile pendingDownloadClientFile;
		private Guid pendingDownloadClient;
		private bool pendingDownloadFailed;
		private UserId creator;
		private UserId[] changeUsers;
		private RequestedSignature requestedSignature;
		private string filePath;
		
		/// <summary>
		/// A fixed non-empty Guid, so an info created with isUnknownPending reports DownloadPending
		/// as true.
		/// </summary>
		private static readonly Guid UnknownClientId =new Guid("{987F0515-4B15-4DEC-A388-983F8CB78AD4}");
		
		/// <summary>
		/// Times that are not defined stay AbsTime.Undefined. The root value is cast to DataSet for
		/// every lookup. A DataSetException is handed to Unexpected.exception and construction
		/// continues, leaving any fields not yet read at their defaults. The lock is taken outside
		/// the try blocks and released in finally.
		/// </summary>
		public ResultsInfo(HeadedValue headedValue, string name, string filePath) {
			this.name=name;
			this.filePath=filePath;
			this.fileId=headedValue.FileId;
			Value rootValue=headedValue.Value;
			AcquiredLock al=rootValue.Lock(LockType.READ);
			try {
				try {
					startTime=AbsTime.Undefined;
					endTime=AbsTime.Undefined;
					if(((DataSet)rootValue).HasDefinedTime("experimentInfo.startTime"))
						startTime=AbsTime.FromDouble(((DataSet)rootValue).getRawTime("experimentInfo.startTime"));
					if(((DataSet)rootValue).HasDefinedTime("experimentInfo.endTime"))
						endTime=AbsTime.FromDouble(((DataSet)rootValue).getRawTime("experimentInfo.endTime"));
					project=((DataSet)rootValue).getString("experimentInfo.administrative.project");
					_operator=((DataSet)rootValue).getString("experimentInfo.administrative.operator");
				} catch (DataSetException e) {
					Unexpected.exception(e);
				}
			}
			finally {
				al.Unlock();
			}
		}
		
		/// <summary>
		/// Runs the basic constructor first, then sets the pending and user fields.
		/// experimentController, downloaded and beingModified keep their defaults.
		/// </summary>
		public ResultsInfo(HeadedValue headedValue, string name, string filePath, 
				string pendingDownloadClientName, Guid pendingDownloadClient, AbstractFile pendingDownloadClientFile, 
				RequestedSignature requestedSignature, UserId creator, UserId[] changeUsers) : this(headedValue, name, filePath) {
			this.pendingDownloadClient=pendingDownloadClient;
			this.pendingDownloadClientName=pendingDownloadClientName;
			this.pendingDownloadClientFile=pendingDownloadClientFile;
			this.requestedSignature=requestedSignature;
			this.creator=creator;
			this.changeUsers=changeUsers;
		}
		
		/// <summary>
		/// Sets the fixed unknown client id, a placeholder client name and an UnqualifiedFile built
		/// from name, so the info counts as a pending download.
		/// </summary>
		public ResultsInfo(HeadedValue headedValue, string name, string filePath, bool isUnknownPending) : this(headedValue, name, filePath) {
			if(isUnknownPending) {
				this.pendingDownloadClient=UnknownClientId;
				this.pendingDownloadClientName="<Unknown>";
				this.pendingDownloadClientFile=new UnqualifiedFile(name);
			}
		}
		
		/// <summary>
		/// Copies every field except the pending ones, which are replaced, and resets the failed
		/// flag to false. changeUsers comes through the ChangeUsers property, so a null array in
		/// other becomes an empty copy.
		/// </summary>
		internal ResultsInfo(ResultsInfo other, string pendingDownloadClientName, Guid pendingDownloadClient, AbstractFile pendingDownloadClientFile) {
			this.name=other.Name;
			this.fileId=other.FileId;
			this.startTime=other.StartTime;
			this.endTime=other.EndTime;
			this.project=other.Project;
			this._operator=other.Operator;
			this.experimentController=other.ExperimentController;
			this.downloaded=other.downloaded;
			this.beingModified=other.beingModified;
			this.creator=other.Creator;
			this.changeUsers=other.ChangeUsers;
			this.requestedSignature=other.RequestedSignature;
			this.filePath=other.FilePath;
			this.pendingDownloadClientName=pendingDownloadClientName;
			this.pendingDownloadClientFile=pendingDownloadClientFile;
			this.pendingDownloadClient=pendingDownloadClient;
			this.pendingDownloadFailed=false;
		}
		
		/// <summary>
		/// Reads the flat layout written by UpdateResultsDataSet. If filePath is missing, it is
		/// built from qualifiedName inside EmbeddedResultsFolder, and a DataSetException is thrown
		/// when both are absent. The pending fields are read only when pendingDownloadClient
		/// exists. creator, changeUsers, pendingDownloadFailed and requestedSignature are optional.
		/// </summary>
		internal ResultsInfo(DataSet ds) {
			using(AcquiredLock al=ds.Lock(LockType.READ)) {
				this.name=ds.getString("name");
				if(ds.exists("filePath"))
					this.filePath=ds.getString("filePath");
				else {
					string fileName=ds.getString("qualifiedName");
					if(fileName == null)
						throw new DataSetException();
					this.filePath=Path.Combine(LabAssistantSettings.EmbeddedResultsFolder, fileName);
				}
				this.fileId=new Guid(ds.getString("fileId"));
				startTime=AbsTime.Undefined;
				endTime=AbsTime.Undefined;
				if(ds.HasDefinedTime("startTime"))
					startTime=AbsTime.FromDouble(ds.getRawTime("startTime"));
				if(ds.HasDefinedTime("endTime"))
					endTime=AbsTime.FromDouble(ds.getRawTime("endTime"));
				project=ds.getString("project");
				_operator=ds.getString("operator");
				experimentController=ds.getString("experimentController");
				downloaded=ds.getBoolean("downloaded").booleanValue();
				beingModified=ds.getBoolean("beingModified").booleanValue();
				if(ds.exists("pendingDownloadClient")) {
					pendingDownloadClient=new Guid(ds.getString("pendingDownloadClient"));
					pendingDownloadClientFile=AbstractFileConverter.CreateFile(ds.getValue("pendingDownloadClientFile"));
					pendingDownloadClientName=ds.getString("pendingDownloadClientName");
					// getValueWeak with an as-cast tolerates a missing or differently typed entry,
					// leaving the flag false.
					BooleanValue pendingDownloadFailed=ds.getValueWeak("pendingDownloadFailed") as BooleanValue;
					if(pendingDownloadFailed != null && pendingDownloadFailed.Get() != null)
						this.pendingDownloadFailed=pendingDownloadFailed.Get().booleanValue();
				}
				StringValue creator=ds.getValueWeak("creator") as StringValue;
				if(creator != null && creator.Get() != null)
					this.creator=new UserId(creator.Get());
				StringVectorValue changeUsers=ds.getValueWeak("changeUsers") as StringVectorValue;
				if(changeUsers != null) {
					this.changeUsers=new UserId[changeUsers.Count];
					for(int i=0;i < this.changeUsers.Length;i++)
						this.changeUsers[i]=new UserId(changeUsers[i]);
				}
				// The stored integer is cast straight to the enum, matching the (int) cast on
				// write.
				if(ds.exists("requestedSignature"))
					this.requestedSignature=(RequestedSignature)ds.getRawInteger("requestedSignature");
			}
		}
		
		/// <summary>
		/// Writes under a write lock. An undefined time is stored as a null time, which
		/// HasDefinedTime in the DataSet constructor then treats as undefined. With no pending
		/// client, all four pending keys are removed, so reading the set back gives DownloadPending
		/// false. changeUsers is always replaced, with an empty vector when null.
		/// </summary>
		internal void UpdateResultsDataSet(DataSet resultsData) {
			DataSet ds=resultsData;
			using(AcquiredLock al=resultsData.Lock(LockType.WRITE)) {
				ds.setString("name", this.name);
				ds.setString("filePath", this.filePath);
				ds.setString("fileId", this.fileId.ToString());
				ds.setTime("startTime", this.startTime.Valid ? new CDouble(this.startTime.ToDouble()) : null);
				ds.setTime("endTime", this.endTime.Valid ? new CDouble(this.endTime.ToDouble()) : null);
				ds.setString("project", this.project);
				ds.setString("operator", this._operator);
				ds.setString("experimentController", this.experimentController);
				ds.setBoolean("downloaded", this.downloaded);
				ds.setBoolean("beingModified", this.beingModified);
				if(this.pendingDownloadClient != Guid.Empty) {
					ds.setString("pendingDownloadClient", this.pendingDownloadClient.ToString());
					ds.replaceValue(AbstractFileConverter.CreateDataSet(this.pendingDownloadClientFile), "pendingDownloadClientFile");
					ds.setString("pendingDownloadClientName", this.pendingDownloadClientName);
					ds.setBoolean("pendingDownloadFailed", this.pendingDownloadFailed);
				}
				else {
					if(ds.exists("pendingDownloadClient"))
						ds.removeValue("pendingDownloadClient");
					if(ds.exists("pendingDownloadClientFile"))
						ds.removeValue("pendingDownloadClientFile");
					if(ds.exists("pendingDownloadClientName"))
						ds.removeValue("pendingDownloadClientName");
					if(ds.exists("pendingDownloadFailed"))
						ds.removeValue("pendingDownloadFailed");
				}
				ds.setString("creator", this.creator.ToString());
				StringVectorValue changeUsers=new StringVectorValue();
				if(this.changeUsers != null) {
					foreach(UserId userId in this.changeUsers)
						changeUsers.Add(userId.ToString());
				}
				ds.replaceValue(changeUsers, "changeUsers");
				ds.setInteger("requestedSignature", (int)this.requestedSignature);
			}
		}
		
		/// <summary>
		/// Fills a new empty DataSet, which the internal DataSet constructor can read back.
		/// </summary>
		public DataSet toDataSet() {
			DataSet ds=new DataSet();
			UpdateResultsDataSet(ds);
			return ds;
		}

		public string Name {
			get { return this.name; }
		}
		
		/// <summary>
		/// For example, "run1.rslt" gives "run1".
		/// </summary>
		public string NameWithoutExtension {
			get { return Path.GetFileNameWithoutExtension(this.name); }
		}
		
		internal void SetName(string value) {
			this.name=value;
		}
		
		public string FilePath {
			get { return this.filePath; }
		}
		
		internal void SetFilePath(string value) {
			this.filePath=value;
		}

		public Guid FileId {
			get { return this.fileId; } 
		}
		
		public AbsTime StartTime {
			get { return this.startTime; }
		}
		
		public AbsTime EndTime {
			get { return this.endTime; }
		}
		
		public string Project {
			get { return this.project; }
		}
		
		public UserId Creator {
			get { return this.creator; }
		}
		
		public UserId[] ChangeUsers {
			// Returns a copy, so callers cannot change the stored array, and never returns null.
			get { return this.changeUsers==null ? new UserId[0] : (UserId[])this.changeUsers.Clone(); }
		}
		
		public RequestedSignature RequestedSignature {
			get { return this.requestedSignature; }
		}
		
		public string ExperimentController {
			get { return this.experimentController; }
		}
		
		public string Operator {
			get { return this._operator; }
		}
		
		public bool isDownloaded() {
			return this.downloaded;
		}
		
		public bool isBeingModified() {
			return this.beingModified;
		}
		
		public Guid PendingDownloadClient {
			get { return this.pendingDownloadClient; }
		}
		
		public string PendingDownloadClientName {
			get { return this.pendingDownloadClientName; }
		}

		public AbstractFile PendingDownloadClientFile {
			get { return this.pendingDownloadClientFile; }
		}
		
		public bool PendingDownloadFailed {
			get { return this.pendingDownloadFailed; }
		}
		
		internal void SetPendingDownloadFailed(bool value) {
			this.pendingDownloadFailed=value;
		}
		
		/// <summary>
		/// pendingDownloadFailed is left unchanged, but once the client is empty,
		/// UpdateResultsDataSet removes that key along with the other pending keys.
		/// </summary>
		internal void ClearPendingClient() {
			this.pendingDownloadClient=Guid.Empty;
			this.pendingDownloadClientFile=null;
			this.pendingDownloadClientName=null;
		}
		
		/// <summary>
		/// True whenever a client Guid is set, including the fixed unknown client id.
		/// </summary>
		public bool DownloadPending {
			get { return this.pendingDownloadClient != Guid.Empty; }
		}
        
		public override string ToString() {
			return this.name;
		}
    }
}
}
}
