/*
 * Keeps the list of known results files and their download state, and publishes it as a remoting
 * service. A single local instance is built by the static initializer. On a server it loads the
 * saved list from the "Router" data folder and marshals itself under ServiceName, and
 * GetResultsManager returns either this instance or a remote proxy. Every read and write of the
 * list happens under the static syncRoot. Each change rewrites the saved file and raises
 * ResultsFilesChanged or PendingDownloadFilesChanged, depending on whether the affected entry has
 * a pending download client. RefreshFileList rebuilds the whole list from the .rslt files in two
 * folders.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.IO;

using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Results {
	/// <summary>
	/// Deriving from MarshalByRefObject lets remote callers work on the server's instance through a
	/// proxy instead of a copy.
	/// </summary>
	public class ResultsManager : MarshalByRefObject {		
		public EventHandlerCollection ResultsFilesChanged { get { return resultsFilesChanged.Collection; } }
		/// <summary>
		/// Raised for changes to entries without a pending download client; the dispatcher below
		/// covers entries that have one.
		/// </summary>
		EventDispatcher resultsFilesChanged = new EventDispatcher();


		public EventHandlerCollection PendingDownloadFilesChanged { get { return pendingDownloadFilesChanged.Collection; } }
		EventDispatcher pendingDownloadFilesChanged = new EventDispatcher();


		public const string ServiceName = "ResultsManager";
		const string ResultsInfosFileName = "ResultsFilesInfo";
		const string ResultsInfosFileHeader = "Lab Assistant Results Info";

		/// <summary>
		/// Static, although only one instance exists locally. Methods that already hold it, such as
		/// SetPendingDownload calling GetResultsInfoIndex or SaveResultsFilesData, take it again,
		/// which works because C# locks are reentrant on the same thread.
		/// </summary>
		private static object syncRoot = new object();

		/// <summary>
		/// Entries are ResultsInfo objects. An entry whose PendingDownloadClient is Guid.Empty
		/// counts as public, and any other entry counts as pending.
		/// </summary>
		ArrayList resultsInfos = new ArrayList();

		/// <summary>
		/// Created when the class is first used, so on a server that first use also loads the saved
		/// list and publishes the service.
		/// </summary>
		static ResultsManager local = new ResultsManager();

		/// <summary>
		/// When not running as a server, the list starts empty and nothing is published.
		/// </summary>
		private ResultsManager() {
			if(LabAssistantCore.IsServer) {
				ReadResultsFilesData();
				RemotingServices.Marshal(this, ServiceName);
			}
		}

		public override object InitializeLifetimeService() {
			// Returns a null lease to make the service live forever
			return null;
		}


		string ResultsFilesDataFolder {
			get {
				return Path.Combine(LabAssistantSettings.CommonApplicationDataFolder, "Router");							
			}
		}

		
		/// <summary>
		/// Tries the .lads file, then .tmp, then .dat, and uses the first one that yields a "files"
		/// vector; read errors are swallowed. A completed save leaves only the .lads file, so the
		/// fallbacks matter only when that file is missing or unreadable.
		/// </summary>
		void ReadResultsFilesData() {
			if(Directory.Exists(this.ResultsFilesDataFolder)) {
				VectorValue filesVector = null;
				string fileNameBase = Path.Combine(ResultsFilesDataFolder, ResultsInfosFileName);
				try {
					HeadedValue.ReadHeadedValue rhv = HeadedValue.readHeadedValue(fileNameBase + ".lads", ResultsInfosFileHeader);						
					filesVector = rhv.HeadedValue.Value.getValueWeak("files") as VectorValue;
				} catch(Exception) {
				}
				if(filesVector == null) {
					try {
						HeadedValue.ReadHeadedValue rhv = HeadedValue.readHeadedValue(fileNameBase + ".tmp", ResultsInfosFileHeader);
						filesVector = rhv.HeadedValue.Value.getValueWeak("files") as VectorValue;
					} catch(Exception) {
					}
				}
				if(filesVector == null) {
					try {
						HeadedValue.ReadHeadedValue rhv = HeadedValue.readHeadedValue(fileNameBase + ".dat", ResultsInfosFileHeader);
						filesVector = rhv.HeadedValue.Value.getValueWeak("files") as VectorValue;
					} catch(Exception) {
					}
				}
				if(filesVector != null) {
					for(int i=0; i < filesVector.Count; i++) {
						// Each entry is converted on its own, so one whose ResultsInfo
						// construction throws is dropped without losing the rest.
						DataSet ds = filesVector[i] as DataSet;
						try {
							ResultsInfo ri = new ResultsInfo(ds);
                            resultsInfos.Add(ri);
						} catch(Exception) {}
					}					
				}				
			}
		}

		/// <summary>
		/// Writes to .tmp first and then copies it over .lads, so an interrupted write never
		/// truncates the .lads file. A failure is reported, and the in-memory list stays as it is.
		/// </summary>
		void SaveResultsFilesData() {
			lock(syncRoot) {
				// first put the values in a dataset
				VectorValue vector = new VectorValue();
				for(int i=0; i < resultsInfos.Count; i++) {
					vector.Add(((ResultsInfo) resultsInfos[i]).toDataSet());
				}
				DataSet files = new DataSet();
				files.addValue(vector, "files");
				// now write dataset to temp file then rename it
				try {
					FileUtilities.ValidateFolderPath(this.ResultsFilesDataFolder, true, true);									
					string fileNameBase = Path.Combine(ResultsFilesDataFolder, ResultsInfosFileName);
					HeadedValue.writeHeadedValue(fileNameBase + ".tmp", new HeadedValue(files), ResultsInfosFileHeader, false);
					File.Copy(fileNameBase + ".tmp", fileNameBase + ".lads", true);
					File.Delete(fileNameBase + ".tmp");
					File.Delete(fileNameBase + ".dat");
				} catch(Exception exc) {
					Unexpected.exception(exc);
				}
			}
		}

		/// <summary>
		/// Returns the local instance for the local connection; for any other connection it fetches
		/// the remote service registered under ServiceName.
		/// </summary>
		public static ResultsManager GetResultsManager(ServerConnectionInfo serverConnectionInfo) {
			if(serverConnectionInfo == null)
				throw new ArgumentNullException("serverConnectionInfo");
			
			if(serverConnectionInfo.Equals(ServerConnectionInfo.Local))
				return ResultsManager.Local;

			ServiceProvider serviceProvider = ServiceProvider.GetServiceProvider(serverConnectionInfo);
			ResultsManager returnValue = (ResultsManager)serviceProvider.GetService(ResultsManager.ServiceName);
			return returnValue;
		}

		/// <summary>
		/// Returns only entries without a pending download client.
		/// </summary>
		public ResultsInfo[] GetResultsFiles() {
			ResultsInfo[] returnValue;
			lock(syncRoot) {
				ArrayList publicFiles = new ArrayList();
				foreach(ResultsInfo info in resultsInfos) {
					if(info.PendingDownloadClient == Guid.Empty)
						publicFiles.Add(info);
				}
				returnValue = (ResultsInfo[])publicFiles.ToArray(typeof(ResultsInfo));
			}
			return returnValue;
		}

		/// <summary>
		/// Matches by exact string comparison and returns the first hit, or null.
		/// </summary>
		public ResultsInfo GetResultsInfo(string filePath) {
			lock(syncRoot) {
				foreach(ResultsInfo info in resultsInfos) {
					if(info.FilePath == filePath)
						return info;
				}
				return null;
			}
		}

		public ResultsInfo GetResultsInfo(Guid fileId) {
			lock(syncRoot) {
				foreach(ResultsInfo info in resultsInfos) {
					if(info.FileId == fileId)
						return info;
				}
				return null;
			}
		}

		/// <summary>
		/// Returns -1 when no entry has this id.
		/// </summary>
		int GetResultsInfoIndex(Guid fileId) {
			lock(syncRoot) {
				for(int i=0; i < resultsInfos.Count; i++) {
					ResultsInfo info = (ResultsInfo)resultsInfos[i];
					if(info.FileId == fileId)
						return i;
				}
				return -1;
			}
		}

		/// <summary>
		/// Lists pending entries the current user may see: unsigned ones, or ones the user created.
		/// With no access token the user id is UserId.Empty, so only unsigned entries match unless
		/// an entry's Creator is also UserId.Empty. Failed downloads are included only when
		/// requested.
		/// </summary>
		public ResultsInfo[] GetPendingDownloadResultsFiles(bool includeFailedDownloads) {
			AccessToken token = UserManagerProxy.Current.GetAccessToken(SessionTracker.CurrentSession);
			UserId currentUserId;
			if(token != null)
				currentUserId = token.UserId;
			else
				currentUserId = UserId.Empty;
			ResultsInfo[] returnValue;
			lock(syncRoot) {
				ArrayList matchingFiles = new ArrayList();
				foreach(ResultsInfo info in resultsInfos) {
					if(info.PendingDownloadClient != Guid.Empty) {
						if(info.RequestedSignature == GaltaVan.LabAssistant.Security.RequestedSignature.None ||
							info.Creator == currentUserId) {
							if(includeFailedDownloads || !info.PendingDownloadFailed)
								matchingFiles.Add(info);
						}
					}
				}
				returnValue = (ResultsInfo[])matchingFiles.ToArray(typeof(ResultsInfo));
			}
			return returnValue;
		}

		/// <summary>
		/// An entry matches by client guid, or when its pending file is a DbFile in the given
		/// results database. Passing Guid.Empty as clientGuid also matches every entry that has no
		/// pending client.
		/// </summary>
		public ResultsInfo[] GetPendingDownloadResultsFiles(Guid clientGuid, Guid resultsDbGuid, bool includeFailedDownloads) {
			AccessToken token = UserManagerProxy.Current.GetAccessToken(SessionTracker.CurrentSession);
			UserId currentUserId;
			if(token != null)
				currentUserId = token.UserId;
			else
				currentUserId = UserId.Empty;
			ResultsInfo[] returnValue;
			lock(syncRoot) {
				ArrayList matchingFiles = new ArrayList();
				foreach(ResultsInfo info in resultsInfos) {
					if(info.PendingDownloadClient == clientGuid ||
						(info.PendingDownloadClientFile is DbFile &&
						((DbFile)info.PendingDownloadClientFile).ResultsDbGuid == resultsDbGuid)) {
						if(info.RequestedSignature == GaltaVan.LabAssistant.Security.RequestedSignature.None ||
							info.Creator == currentUserId) {
							if(includeFailedDownloads || !info.PendingDownloadFailed)
								matchingFiles.Add(info);
						}
					}
				}
				returnValue = (ResultsInfo[])matchingFiles.ToArray(typeof(ResultsInfo));
			}
			return returnValue;
		}
		
		/// <summary>
		/// An unknown fileId does nothing. For signed results, only the creator may change the
		/// location unless security is off. The entry is replaced by a new ResultsInfo instead of
		/// being modified in place.
		/// </summary>
		public void SetPendingDownload(Guid fileId, AbstractFile file, string clientName, Guid clientGuid) {
			lock(syncRoot) {
				FileWithId fileWithId = file as FileWithId;
				if(fileWithId != null && fileWithId.FileId != fileId)
					throw new ArgumentException("Id of file doesn't match id of results", "fileId");
				int index = this.GetResultsInfoIndex(fileId);
				if(index >= 0) {
					ResultsInfo info = (ResultsInfo)resultsInfos[index];
					if(info.RequestedSignature != GaltaVan.LabAssistant.Security.RequestedSignature.None &&
						!UserManagerProxy.Current.NoSecurity) {
						AccessToken token = UserManagerProxy.Current.GetAccessToken(SessionTracker.CurrentSession);
						if(token == null || token.UserId != info.Creator)
							throw new UnauthorizedAccessException("Only the creator of the experiment may change the download location.");
					}
					resultsInfos[index] = new ResultsInfo(info, clientName, clientGuid, file);
					SaveResultsFilesData();
					pendingDownloadFilesChanged.Invoke(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Opens with FileShare.None, so no other reader can share the file. Returns null both when
		/// no entry has this id and when the file is already in use; the caller owns the returned
		/// stream.
		/// </summary>
		public Stream GetInputStream(Guid fileId) {
			lock(syncRoot) {
				foreach(ResultsInfo info in resultsInfos) {
					if(info.FileId == fileId) {
						if(!File.Exists(info.FilePath))
							throw new FileNotFoundException("Internal Error, file not found!");
						try {
							return new FileStream(info.FilePath, FileMode.Open, FileAccess.Read, FileShare.None);
						} catch(IOException) {
							// in case the file is being used by another process
							return null;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The file is deleted before the entry is removed, so if the delete throws, the entry
		/// stays in the list and false is returned. Returning straight after Remove keeps the
		/// enumeration from continuing over the changed list.
		/// </summary>
		public bool Remove(Guid fileId) {
			lock(syncRoot) {
				foreach(ResultsInfo info in resultsInfos) {
					if(info.FileId == fileId) {
						try {
							File.Delete(info.FilePath);
							this.resultsInfos.Remove(info);
							SaveResultsFilesData();
							if(info.PendingDownloadClient != Guid.Empty)
								pendingDownloadFilesChanged.Invoke(this, EventArgs.Empty);
							else
								resultsFilesChanged.Invoke(this, EventArgs.Empty);
							return true;
						} catch(Exception) {
							return false;
						}
					}
				}
			}
			return false;
		}


		/// <summary>
		/// Only the client whose guid equals this process's LabAssistantSettings.ClientGuid may
		/// complete the download; any other client gets false. The entry is modified in place, and
		/// both events fire because it moves from pending to public.
		/// </summary>
		public bool RemovePendingDownload(Guid fileId, string newFilePath, string newName) {
			lock(syncRoot) {
				foreach(ResultsInfo info in resultsInfos) {
					if(info.FileId == fileId && info.PendingDownloadClient != Guid.Empty) {
						if(info.PendingDownloadClient != LabAssistantSettings.ClientGuid)
							return false;
						info.ClearPendingClient();
						try {
							File.Delete(info.FilePath);
						} catch(Exception) {
						}
						info.SetFilePath(newFilePath);
						info.SetName(newName);
						SaveResultsFilesData();
						pendingDownloadFilesChanged.Invoke(this, EventArgs.Empty);
						resultsFilesChanged.Invoke(this, EventArgs.Empty);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Marks every matching pending entry and saves, but raises no event.
		/// </summary>
		public void DownloadFailed(Guid fileId) {
			lock(syncRoot) {
				foreach(ResultsInfo info in resultsInfos) {
					if(info.FileId == fileId && info.PendingDownloadClient != Guid.Empty) {
						info.SetPendingDownloadFailed(true);
						SaveResultsFilesData();
					}
				}
			}
		}

		/// <summary>
		/// Chooses the event from the new entry's pending client, the same way Remove does.
		/// </summary>
		private void AddResultsFile(ResultsInfo resInfo) {
			lock(syncRoot) {
				resultsInfos.Add(resInfo);		
				SaveResultsFilesData();
				if(resInfo.PendingDownloadClient != Guid.Empty)
					pendingDownloadFilesChanged.Invoke(this, EventArgs.Empty);
				else
					resultsFilesChanged.Invoke(this, EventArgs.Empty);
			}
		}

		public static ResultsManager Local {
			get {
				return local;
			}
		}

		/// <summary>
		/// Always adds to the local instance, never to a remote one.
		/// </summary>
		public static void AddResults(ResultsInfo resultsInfo) {
			ResultsManager.Local.AddResultsFile(resultsInfo);
		}
		
		public void SetFileModifier(Guid fileId, IFileModifier modifier) {}

		public void SetName(Guid fileId, string newName) {}


		/// <summary>
		/// Accepts only the "experimentInfo" key, so reading a file loads just that entry.
		/// </summary>
		class ExperimentInfoFilter : KeyFilter {
			#region KeyFilter Members

			public bool accept(string key)
			{
				return key.Equals("experimentInfo");
			}
			#endregion
		}
		
		/// <summary>
		/// Called under syncRoot from RefreshFileList. If a file's id matches an entry already in
		/// the list, the file is fully re-read, given a new id and written as "Duplicate of
		/// &lt;other file name&gt;" in its own folder, made unique; the original file is then
		/// deleted. An IOException skips only that file, while any other exception stops the scan
		/// of this folder and is reported.
		/// </summary>
		void AppendFiles(string path, bool isPending) {
			if(path != null) {
				try {
					// we only accept .rslt files
					string[] fileNames = Directory.GetFiles(path, "*.rslt");
					if(fileNames == null)
						return;
					ExperimentInfoFilter filter = new ExperimentInfoFilter();
					for(int i=0; i < fileNames.Length; i++) { 
						try {
							string fileName = fileNames[i];
							// we use the filter here so we don't read the data members
							// this improves the speed.
							HeadedValue.ReadHeadedValue rhv = HeadedValue.readHeadedValue(fileName, filter, 
								ResultsFileHeaderDefinition.ResultsFileHeader);
							ResultsInfo ri = new ResultsInfo(rhv.HeadedValue, Path.GetFileName(fileName),
								fileName, isPending);
							ResultsInfo other = this.GetResultsInfo(ri.FileId);
							if(other != null) {
								// This file is a duplicate.  
								// Copy the file and give it a new id - but only do this if the
								// file ids are the same since it would be just as bad to copy
								// identical files over each other as it would to have two files
								// with the same id.
								string newFilePath = 
									Path.Combine(Path.GetDirectoryName(ri.FilePath), "Duplicate of "
									+ Path.GetFileName(other.FilePath));
								newFilePath = FileUtilities.CreateUniqueFilePath(newFilePath);
								// A null filter reads every entry, so the rewritten copy keeps the
								// full file contents and not just experimentInfo.
								rhv = HeadedValue.readHeadedValue(fileName, null,
									ResultsFileHeaderDefinition.ResultsFileHeader);
								rhv.HeadedValue.FileId = Guid.NewGuid();
								HeadedValue.writeHeadedValue(newFilePath, 
									rhv.HeadedValue, ResultsFileHeaderDefinition.ResultsFileHeader, false);								
								File.Delete(ri.FilePath);
								ri = new ResultsInfo(rhv.HeadedValue, Path.GetFileName(newFilePath),
									newFilePath, isPending);
							}
							resultsInfos.Add(ri);

						
						} catch(IOException) {
							// catch this because the file may already be open by
							// a server
						}
					}
				} catch(Exception exc) {
					ExceptionManager.UnexpectedException(exc, true);
				}
			}
		}

		/// <summary>
		/// Clears the list and scans the embedded folder as public, then the pending folder as
		/// pending. Because of this order, an id found in both folders keeps its embedded file, and
		/// the pending one is rewritten as a duplicate. Afterwards it saves the list and raises
		/// both events.
		/// </summary>
		public void RefreshFileList() {
			string EmbeddedResultsFolder;
			lock(syncRoot) {
				resultsInfos.Clear();
				EmbeddedResultsFolder = FileUtilities.ValidateFolderPath(LabAssistantSettings.EmbeddedResultsFolder, false);
				AppendFiles(EmbeddedResultsFolder, false);
				EmbeddedResultsFolder = FileUtilities.ValidateFolderPath(LabAssistantSettings.PendingDownloadResultsFolder, false);
				AppendFiles(EmbeddedResultsFolder, true);
				SaveResultsFilesData();
				resultsFilesChanged.Invoke(this, EventArgs.Empty);
				pendingDownloadFilesChanged.Invoke(this, EventArgs.Empty);
			}
		}
	}	
}
