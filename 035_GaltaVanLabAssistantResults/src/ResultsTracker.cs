/*
 * Downloads pending results files from the results managers of connected servers, plus the local
 * manager, into each file's client-side destination. Files that request a signature are routed
 * through a signing prompt before download. The server tracker's connection set builds the manager
 * array. Each manager's pending-changed event and each final ResumeDownload run
 * DownloadPendingResults. That pass downloads unsigned files directly, queues signature-requesting
 * ones in pendingSignatureFiles and posts CheckPendingSignatures to the main thread. That check
 * prompts one queued file at a time; opening a results form for signing parks the queue in
 * currentSignForm until that form is disposed. All state is static and shared.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using System.Windows.Forms;



using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.Documents;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Security;


using ConnectionInfo = GaltaVan.LabAssistant.Security.ServerConnectionInfo;


namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Carries the file affected by a results event and its file id; used for ResultsDownloaded,
	/// FileSigningPending and FileSigned.
	/// </summary>
	public class ResultsEventArgs : EventArgs
	{
		private AbstractFile file;
		private Guid fileId;
		public ResultsEventArgs(AbstractFile file, Guid fileId) 
		{
			this.file = file;
			this.fileId = fileId;
		}

		public AbstractFile File{get{return file;}}
		public Guid FileId{get{return fileId;}}
	}

	/// <summary>
	/// Holds only static members, so the private constructor keeps it from being instantiated.
	/// </summary>
	public class ResultsTracker
	{
		/// <summary>
		/// Starts empty, so a download pass before any server set is applied does nothing;
		/// SetResultsManagers replaces the whole array.
		/// </summary>
		private static ResultsManager[] resultsManagers = new ResultsManager[0];
		private static ServerConnectionTracker serverTracker = null;
		/// <summary>
		/// Files whose success message is skipped once; the next download pass removes a file's
		/// entry as soon as it appears as pending, whatever then happens to it.
		/// </summary>
		private static ArrayList suppressedMessageFiles = new ArrayList();

		/// <summary>
		/// Queue of ResultsInfoFile waiting for the signing prompt; CheckPendingSignatures takes
		/// from the front, and DownloadPendingResults reconciles it against what the managers still
		/// list.
		/// </summary>
		private static ArrayList pendingSignatureFiles = new ArrayList();
		/// <summary>
		/// File ids the user answered Suppress for; nothing here removes them, so later passes do
		/// not queue those files for signing again.
		/// </summary>
		private static ArrayList failedSignatureFiles = new ArrayList();

		public static event ResultsEventHandler ResultsDownloaded;
		public static event ResultsEventHandler FileSigningPending;
		public static event ResultsEventHandler FileSigned;

		private static ResultsExplorer resultsExplorer = null;

		/// <summary>
		/// While set, the prompt loop stops and InvokePendingSignaturesCheck posts nothing; cleared
		/// when this form is disposed or its file drops out of the pending list.
		/// </summary>
		private static ResultsForm currentSignForm;
		private static ResultsInfoFile currentSignFile;

		/// <summary>
		/// Nesting count of SuspendDownload calls; any download pass or signature check requested
		/// while it is above zero only sets downloadPendingOnResume.
		/// </summary>
		private static int downloadSuspendCount = 0;
		private static bool downloadPendingOnResume = false;
		/// <summary>
		/// Re-entry guard: the signing dialog and message boxes run modal message loops, so a
		/// posted CheckPendingSignatures could otherwise start inside the running one.
		/// </summary>
		private static bool checkingPendingSignatures = false;

		/// <summary>
		/// Copies the whole input stream into destFile. With allowReservedFiles it first takes an
		/// output stream already reserved for that file. Otherwise a DiskFile gets a new file at
		/// its path (FileMode.CreateNew throws IOException if it exists). A DbFile gets a database
		/// output stream carrying the signature. Any other file type throws
		/// InvalidOperationException.
		/// </summary>
		private static void DownloadResultsFromStream(AbstractFile destFile, Stream iStream, bool allowReservedFiles, SigningInfo signature)
		{
			Stream outStream = null;
			if (allowReservedFiles) 
			{
				outStream = ResultsFileReserver.ReleaseReservedFile(destFile, true);
			}
			if (outStream == null)
			{
				if (destFile is DiskFile)
				{
					string filePath = ((DiskFile)destFile).FilePath;
					outStream = new FileStream(filePath, 
						FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
				}
				else if (destFile is DbFile)
				{
					outStream = ((DbFile)destFile).CreateOutputStream(
						Guid.Empty, Guid.Empty, "LabAssistantResultsFile", 
						null, signature, null);
				}
				else
					throw new InvalidOperationException(
						"Unknown destFile supplied to DownloadResultsFromStream");
			}

			try 
			{
				if (outStream != null)
				{
					// Copies in 64 KB chunks until Read returns 0; for a 150 KB input the reads
					// are 64, 64, 22 and 0 KB, and the final zero-length write is harmless.
					byte[] buffer = new byte[64 * 1024];
					int bytesRead;
					do
					{
						bytesRead = iStream.Read(buffer,0,buffer.Length);
						outStream.Write(buffer,0,bytesRead);
					}while(bytesRead > 0);
				}
			}
			finally
			{
				// Closes the output even when the copy throws, so a DiskFile is not left locked
				// with FileShare.None.
				outStream.Close();
			}
		}

		/// <summary>
		/// Must be set before a Signature result is handled, because CheckPendingSignatures opens
		/// the signing form through it.
		/// </summary>
		public static ResultsExplorer ResultsExplorer
		{
			set{resultsExplorer = value;}
			get{return resultsExplorer;}
		}

		/// <summary>
		/// Adding an already listed file has no effect, so one suppression covers only one download
		/// pass.
		/// </summary>
		public static void SuppressDownloadMessage(AbstractFile file)
		{
			if (!suppressedMessageFiles.Contains(file))
				suppressedMessageFiles.Add(file);
		}

		public static void ReRegisterForDownloadMessage(AbstractFile file)
		{
			if (suppressedMessageFiles.Contains(file))
				suppressedMessageFiles.Remove(file);
		}

		/// <summary>
		/// Shows the modal signing form for one document. The signature is returned only when the
		/// dialog ends with OK and is null otherwise. The form's SignatureResult is returned either
		/// way, and the callers branch on that result alone.
		/// </summary>
		private static SignatureResult RetrieveSignature(RequestedSignature requestedSignature, UserId[] changeUsers, string documentName, out SigningInfo signature)
		{
			using (SigningForm form = new SigningForm())
			{
				form.DocumentName = documentName;
				form.MandatorySignature = (requestedSignature == RequestedSignature.Mandatory);
				form.ChangeUsers = changeUsers;
				form.SigningType = LabAssistant.Security.SigningType.AnySignature;
				if (BaseUIProvider.ShowDialog(form, BaseUIProvider.MainForm) == DialogResult.OK)
				{
					signature = form.Signature;
				}
				else
					signature = null;
				return form.SignatureResult;
			}
		}

		/// <summary>
		/// Downloads one pending result into resInfo.PendingDownloadClientFile under a progress
		/// indicator, then clears it from the manager's pending list. Returns true only when the
		/// copy completed. A null input stream returns false with nothing changed.
		/// UnauthorizedAccessException and communication errors return false silently; other errors
		/// are reported as unexpected first.
		/// </summary>
		private static bool DownloadResults(
			ResultsManager resManager, ResultsInfo resInfo, SigningInfo signature)
		{
			try
			{
				bool downloaded = false;
				using (Stream iStream = resManager.GetInputStream(resInfo.FileId))
				{
					if (iStream!=null)
					{
                        try
                        {
                            using (
                                LengthyOperation.Begin(
                                BaseUIProvider.MainForm, "Downloading results..."))
                            {
                                DownloadResultsFromStream(resInfo.PendingDownloadClientFile,
                                    iStream, true, signature);
                                downloaded = true;
                            }
                        }
                        catch (Exception)
                        {
                            // A failed copy is reported to the manager only once; if the entry was
                            // already marked failed, the method falls through and returns false.
                            if (!resInfo.PendingDownloadFailed)
                            {
                                resManager.DownloadFailed(resInfo.FileId);
                                return false;
                            }
                        }
					    
					}																						
				}			
				if (downloaded)
				{
					// In embedded mode a disk destination is cleared with its path and name
					// through RemovePendingDownload; every other case uses Remove by id.
					if (LabAssistantCore.IsEmbedded && resInfo.PendingDownloadClientFile is DiskFile)
					{
						DiskFile pendingFile = (DiskFile)resInfo.PendingDownloadClientFile;
						resManager.RemovePendingDownload(resInfo.FileId, 
							pendingFile.FilePath, pendingFile.Name);
					}
					else
						resManager.Remove(resInfo.FileId);

					return true;
				}
			}
			catch (UnauthorizedAccessException) {}
			catch (Exception x)
			{
				if (!ExceptionManager.IsCommunicationException(x))
					ExceptionManager.UnexpectedException(x, true);
			}

			return false;
		}

		/// <summary>
		/// Prompts for each queued file until the queue empties or a results form is opened for
		/// signing. Each file leaves the queue before its prompt, so a failure or suppression does
		/// not re-prompt it from here. UnSigned and UnSignedHideOption download at once with the
		/// returned signature and show a message. Signature opens the results form and ends the
		/// loop. Suppress records the id.
		/// </summary>
		public static void CheckPendingSignatures()
		{
			if (checkingPendingSignatures)
				return;
			// Deferral sets the same flag as a deferred download, so ResumeDownload runs a full
			// pass, which ends by posting this check again.
			if (downloadSuspendCount > 0)
			{
				downloadPendingOnResume = true;
				return;
			}
			checkingPendingSignatures = true;
			while (pendingSignatureFiles.Count > 0 && currentSignForm == null)
			{
				ResultsInfoFile file = (ResultsInfoFile)pendingSignatureFiles[0];

				pendingSignatureFiles.RemoveAt(0);
				SigningInfo signature;
				SignatureResult result =
					RetrieveSignature(file.ResInfo.RequestedSignature, 
					file.ResInfo.ChangeUsers, file.NameWithoutExtension, out signature);

				string message;
				MessageBoxIcon icon;
				switch(result) 
				{
                    case SignatureResult.UnSigned:
                    case SignatureResult.UnSignedHideOption:
                        if (DownloadResults(file.ResManager, file.ResInfo, signature))
                        {
                            if (ResultsDownloaded != null)
                            {
                                ResultsEventArgs e = new ResultsEventArgs(
                                    file.ResInfo.PendingDownloadClientFile, file.ResInfo.FileId);
                                ResultsDownloaded(null, e);
                            }
                            if (result == SignatureResult.UnSigned)
                                message = string.Format(
                                    "Results file '{0}' has been signed and added to results database.",
                                    file.FullName);
                            else
                                message = string.Format(
                                    "Results file '{0}' has been added to results database.",
                                    file.FullName);
                            icon = MessageBoxIcon.Information;
                        }
                        else
                        {
                            if (result == SignatureResult.UnSigned)
                                message = string.Format(
                                    "Failed to sign and download results file '{0}'. To download the failed file, use \"Download Results\" on the \"File\" menu.",
                                    file.FullName);
                            else
                                message = string.Format(
                                    "Failed to download results file '{0}'. To download the failed file, use \"Download Results\" on the \"File\" menu.",
                                    file.FullName);
                            icon = MessageBoxIcon.Warning;
                            // make sure the window doesn't still exist...
                            ResultsForm form = ResultsExplorer.GetResultsForm(file);
                            if (form != null)
                                form.Dispose();
                        }
                        MessageBox.Show(BaseUIProvider.MainForm, message,
                            LabAssistantCore.ApplicationName,
                            MessageBoxButtons.OK, icon);
						break;
					// ShowResults may return null; the loop then moves on to the next queued file
					// instead of stopping.
					case SignatureResult.Signature:
						currentSignForm = resultsExplorer.ShowResults(file, 
							file.ResInfo.RequestedSignature);
						if (currentSignForm != null)
						{
							currentSignFile = file;
							// The Disposed handler frees the queue once the user closes this form.
							currentSignForm.Disposed += new EventHandler(currentSignForm_Disposed);
						}
						break;
					case SignatureResult.Suppress:
						failedSignatureFiles.Add(file.FileId);
						break;
				}

			}
			checkingPendingSignatures = false;
		}		

		/// <summary>
		/// Called from the results form opened for signing. It prompts again for currentSignFile
		/// and, for an unsigned result, downloads it and reports the outcome. It returns false on a
		/// failed download or Suppress. Any other result, such as Signature, returns true with
		/// nothing downloaded. currentSignForm stays set, so the queue only resumes when that form
		/// is disposed.
		/// </summary>
		internal static bool SignDocument(ResultsForm form)
		{
			if (form == null)
				throw new ArgumentNullException();
			if (form != currentSignForm)
				throw new InvalidOperationException();
			bool success = true;
			ResultsInfoFile file = currentSignFile;
			SigningInfo signature;
			SignatureResult result =
				RetrieveSignature(file.ResInfo.RequestedSignature, 
				file.ResInfo.ChangeUsers, file.NameWithoutExtension, out signature);
			string message;
			MessageBoxIcon icon;
			switch(result)
			{
                case SignatureResult.UnSignedHideOption:
                case SignatureResult.UnSigned:
                    if (DownloadResults(file.ResManager, file.ResInfo, signature))
                    {
                        if (ResultsDownloaded != null)
                        {
                            ResultsEventArgs e = new ResultsEventArgs(file.ResInfo.PendingDownloadClientFile, file.ResInfo.FileId);
                            ResultsDownloaded(null, e);
                        }
                        if (result == SignatureResult.UnSigned)
                            message = string.Format(
                                "Results file '{0}' has been signed and added to results database.",
                                file.FullName);
                        else
                            message = string.Format(
                                "Results file '{0}' has been added to results database.",
                                file.FullName);
                        icon = MessageBoxIcon.Information;
                    }
                    else
                    {
                        if (result == SignatureResult.UnSigned)
                            message = string.Format(
                                "Failed to sign and download results file '{0}'. To download the failed file, use \"Download Results\" on the \"File\" menu.",
                                file.FullName);
                        else
                            message = string.Format(
                                "Failed to download results file '{0}'. To download the failed file, use \"Download Results\" on the \"File\" menu.",
                                file.FullName);
                        icon = MessageBoxIcon.Warning;
                        success = false;
                    }
                    MessageBox.Show(BaseUIProvider.MainForm, message,
                        LabAssistantCore.ApplicationName,
                        MessageBoxButtons.OK, icon);
					break;
				case SignatureResult.Suppress:
					failedSignatureFiles.Add(file.FileId);
					success = false;
					break;
			}
			return success;
		}

		/// <summary>
		/// Posts the check asynchronously to the main thread so the caller, such as a Disposed
		/// handler, finishes before any prompt appears; nothing is posted while a signing form is
		/// open or the queue is empty.
		/// </summary>
		private static void InvokePendingSignaturesCheck()
		{
			if (pendingSignatureFiles.Count > 0 && currentSignForm == null)
			{
				DelegateDispatcher.MainThreadInvoker.BeginInvoke(new System.Windows.Forms.MethodInvoker(CheckPendingSignatures), null);
			}
		}

		/// <summary>
		/// Runs one pass over every manager's pending list and shows a single summary message. It
		/// raises ResultsDownloaded for each downloaded file. It then reconciles the signature
		/// queue with this pass's requests and posts the signing check.
		/// </summary>
		private static void DownloadPendingResults(bool showSuccessMessage)
		{
			if (downloadSuspendCount > 0)
			{
				downloadPendingOnResume = true;
				return;
			}

			// This pass satisfies any deferred request, so the flag is cleared before the work
			// starts.
			downloadPendingOnResume = false;
			ArrayList successFiles = new ArrayList();
			ArrayList pendedSignaturesFiles = new ArrayList();
			ArrayList failedFiles = new ArrayList();
			ArrayList reguestedSignatureFiles = new ArrayList();
			
			// Wait cursor
			
			LengthyOperation fileSetWaiter = 
				LengthyOperation.Begin(BaseUIProvider.MainForm, "Please wait...");
				
			// Each manager has its own try block, so one unreachable or refusing server does not
			// stop the others; the wait indicator is ended in the finally in any case.
			try 
			{
				for (int managerIndex=0; managerIndex<resultsManagers.Length; managerIndex++) 
					try 
					{		
						foreach(ResultsInfo info in 
						  resultsManagers[managerIndex].GetPendingDownloadResultsFiles(
								LabAssistantSettings.ClientGuid, 
								ResultsDbProvider.ResultsDbGuid,
								false))
						{							
							int supressIndex = suppressedMessageFiles.IndexOf(
								info.PendingDownloadClientFile); 
							
							bool supressMsg = (supressIndex >= 0);
							
							if (supressMsg)
								suppressedMessageFiles.RemoveAt(supressIndex);
							
							// Signature-requesting files are collected for the queue, not
							// downloaded here, unless the user suppressed them earlier.
							if (info.RequestedSignature != RequestedSignature.None)
							{
								if (!failedSignatureFiles.Contains(info.FileId))
									reguestedSignatureFiles.Add(new ResultsInfoFile(
										resultsManagers[managerIndex], info));
							}
							else if (DownloadResults(resultsManagers[managerIndex], 
									info, null)
                                    )
							{
								// A suppressed file still goes into pendedSignaturesFiles, so it
								// gets the ResultsDownloaded event but no line in the message.
								if (!supressMsg)
									successFiles.Add(info);
								pendedSignaturesFiles.Add(info);
							}
							else
							{
                                // The flag is read from the entry as fetched, so files already
                                // marked failed before this pass are not listed again.
                                if (!info.PendingDownloadFailed)
									failedFiles.Add(info);
							}																	  
						}		
					} 
					catch (UnauthorizedAccessException) {}
					catch (Exception x)
					{
						if (!ExceptionManager.IsCommunicationException(x))
							ExceptionManager.UnexpectedException(x, true);
					}

			}
			finally
			{
				if (fileSetWaiter!=null)
					fileSetWaiter.End();
			}
		
			// For example, two successes and one failure with showSuccessMessage true give a
			// "downloaded" header with two names on their own lines, then the failure header, its
			// name and the menu hint; with showSuccessMessage false and no failures nothing is
			// shown.
			if (successFiles.Count>0 || failedFiles.Count>0)
			{
				StringBuilder sb = new StringBuilder();
				if (successFiles.Count>0)
				{
					if (showSuccessMessage)
					{
						sb.Append("Results file(s) downloaded: ");
						for (int i=0; i<successFiles.Count; i++)
						{					
							if(successFiles.Count>0) sb.Append(Environment.NewLine);						
							sb.Append(((ResultsInfo)successFiles[i]).PendingDownloadClientFile.FullName);
						}
					}
				}
				if (failedFiles.Count>0)
				{
					if (sb.Length>0)sb.Append(Environment.NewLine);
					sb.Append("Failed to download results file(s): ");
					for (int i=0; i<failedFiles.Count; i++)
					{				
						if(failedFiles.Count>0) sb.Append(Environment.NewLine);						
						sb.Append(((ResultsInfo)failedFiles[i]).PendingDownloadClientFile.FullName);
					}
					sb.Append(Environment.NewLine);
					sb.Append(Environment.NewLine);
					sb.Append("To download the failed files, use \"Download Results\" on the \"File\" menu.");
				}
				if (sb.Length>0)
				{
					MessageBox.Show(BaseUIProvider.MainForm, sb.ToString(), 
						LabAssistantCore.ApplicationName,
						MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}

			if (ResultsDownloaded != null)
			{
				foreach(ResultsInfo info in pendedSignaturesFiles)
				{
					ResultsEventArgs e = new ResultsEventArgs(
						info.PendingDownloadClientFile, info.FileId);
					ResultsDownloaded(null, e);
				}
			}

			// Walks backwards so RemoveAt does not shift entries not yet visited. A queued file
			// missing from this pass's requests leaves the queue and raises FileSigned. If it is
			// the file of the open signing form, that form is detached so the queue can continue.
			int sigIndex = pendingSignatureFiles.Count;
			while(--sigIndex>=0)
			{
				ResultsInfoFile info = (ResultsInfoFile)
					pendingSignatureFiles[sigIndex];
				if (!reguestedSignatureFiles.Contains(info))
				{
					pendingSignatureFiles.RemoveAt(sigIndex);
					if (currentSignForm != null && currentSignForm.Document.File.Equals(info))
					{
						currentSignForm.Disposed -= new EventHandler(currentSignForm_Disposed);
						currentSignForm = null;
						currentSignFile = null;
					}
					if (FileSigned != null)
						FileSigned(null, new ResultsEventArgs(info, info.FileId));
					
				}
			}
			// Only newly seen requests are appended and announced, so a file still pending across
			// passes keeps its queue position and gets FileSigningPending once.
			foreach(ResultsInfoFile info in reguestedSignatureFiles)
			{
				if (!pendingSignatureFiles.Contains(info))
				{
					pendingSignatureFiles.Add(info);
					if (FileSigningPending != null)
						FileSigningPending(null, new ResultsEventArgs(info, info.FileId));
				}
			}
			InvokePendingSignaturesCheck();
		}


		private ResultsTracker(){}

		/// <summary>
		/// Unhooks the pending-changed handler from the old managers, installs the new array, hooks
		/// each new manager on the main thread, then runs an immediate download pass. Each
		/// manager's hook is guarded separately, so a failing server does not stop the rest.
		/// </summary>
		private static void SetResultsManagers(ResultsManager[] newResultsManagers)
		{
			for (int i=0; i<resultsManagers.Length; i++)
				try 
				{
					resultsManagers[i].PendingDownloadFilesChanged.Remove(
						new EventHandler(ResultsManager_PendingChanged));
				}
				catch (Exception x) 
				{ 
					if (!ExceptionManager.IsCommunicationException(x))
						ExceptionManager.UnexpectedException(x, true);
				}
			resultsManagers = newResultsManagers;
			for (int i=0; i<resultsManagers.Length; i++)
				try 
				{
					resultsManagers[i].PendingDownloadFilesChanged.AddMainThread(
						new EventHandler(ResultsManager_PendingChanged));
				}
				catch (Exception x) 
				{
					if (!ExceptionManager.IsCommunicationException(x))
						ExceptionManager.UnexpectedException(x, true);
				}
			DownloadPendingResults(true);
		}

		public static ServerConnectionTracker ServerTracker
		{
			get{return serverTracker;}
			// Ignoring the same value avoids a double subscription. A non-null tracker rebuilds
			// the manager set at once; assigning null only unsubscribes and keeps the current
			// managers.
			set
			{
				if (serverTracker == value)
					return;
				if (serverTracker != null)
					serverTracker.ServerConnectionSetChanged -= 
						new EventHandler(serverTracker_ServerConnectionSetChanged);
				serverTracker = value;
				if (serverTracker != null)
				{
					serverTracker.ServerConnectionSetChanged +=
						new EventHandler(serverTracker_ServerConnectionSetChanged);
					UpdateServerSet();
				}
			}
		}

		public static void SuspendDownload()
		{
			downloadSuspendCount++;
		}

		/// <summary>
		/// Calls must balance SuspendDownload; when the count returns to zero, any deferred pass
		/// runs once, with success messages.
		/// </summary>
		public static void ResumeDownload()
		{
			if (downloadSuspendCount == 0)
				throw new InvalidOperationException("Cannot resume a download without first suspending it.");
			downloadSuspendCount--;
			if (downloadSuspendCount == 0 && downloadPendingOnResume)
			{
				DownloadPendingResults(true);
			}
		}

		/// <summary>
		/// Builds managers for the connected servers, skipping ones that refuse access or fail, and
		/// appends the local manager last, so the array always contains it. For example, two
		/// connected servers with one refusing access give [first server, Local].
		/// </summary>
		private static void UpdateServerSet()
		{
			ArrayList newResultsManagers = new ArrayList();
			if (serverTracker != null)
			{
				ServerConnection[] connections = serverTracker.GetConnectedServers();
				for (int i=0; i<connections.Length; i++)				
					try
					{
						newResultsManagers.Add(
							ResultsManager.GetResultsManager(connections[i].ConnectionInfo));
					} 
					catch (UnauthorizedAccessException){}
					catch (Exception x)
					{
						if (!ExceptionManager.IsCommunicationException(x))
							ExceptionManager.UnexpectedException(x, true);
					}				
			}
			newResultsManagers.Add(ResultsManager.Local);
			SetResultsManagers((ResultsManager[])newResultsManagers.ToArray(typeof(ResultsManager)));
		}


		private static void serverTracker_ServerConnectionSetChanged(object sender, EventArgs e)
		{
			UpdateServerSet();
		}

		private static void ResultsManager_PendingChanged(object sender, EventArgs e)
		{
			DownloadPendingResults(true);
		}


		/// <summary>
		/// Disposal of any other form is ignored; only the current signing form releases the queue
		/// and posts the next check.
		/// </summary>
		private static void currentSignForm_Disposed(object sender, EventArgs e)
		{
			if (sender == currentSignForm)
			{
				currentSignForm = null;
				InvokePendingSignaturesCheck();
			}
		}

	}

    /// <summary>
    /// Presents a pending ResultsInfo from a given manager as a FileWithId, so it can be shown in a
    /// results form and matched in the signature queue. It has a single stream named after the
    /// result, read directly from the manager. The extension is fixed and the id cannot be changed.
    /// </summary>
    sealed internal class ResultsInfoFile : FileWithId
    {
        private ResultsManager resManager;
        private ResultsInfo resInfo;

        public ResultsInfoFile(ResultsManager resManager, ResultsInfo resInfo)
        {
            this.resManager = resManager;
            this.resInfo = resInfo;
        }

        internal ResultsManager ResManager { get { return resManager; } }
        internal ResultsInfo ResInfo { get { return resInfo; } }

        public override string Name
        {
            get { return resInfo.Name; }
        }

        public override string NameWithoutExtension
        {
            get { return resInfo.NameWithoutExtension; }
        }

        public override string Extension
        {
            get { return ".rslt"; }
        }

        public override string FullName
        {
            get { return resInfo.Name; }
        }

        public override string MainStreamName
        {
            get { return resInfo.Name; }
        }

        public override bool HasStream(string streamName)
        {
            return streamName == resInfo.Name;
        }

        public override Guid FileId
        {
            get { return resInfo.FileId; }
        }

        public override FileWithId SetFileId(Guid fileId)
        {
            throw new InvalidOperationException("Cannot changed the file id of a ResultsInfoFile");
        }

        /// <summary>
        /// There are no revisions, so the same instance is returned for any revision id.
        /// </summary>
        public override AbstractFile SetRevisionId(Guid revisionId)
        {
            return this;
        }


        /// <summary>
        /// Turns a null stream from the manager into IOException, so callers get either a stream or
        /// an exception.
        /// </summary>
        public override Stream OpenInputStream()
        {
            Stream res = resManager.GetInputStream(resInfo.FileId);
            if (res == null)
                throw new IOException("Failed to open input stream.");
            return res;
        }



        public override Stream OpenInputStream(string streamName)
        {
            if (HasStream(streamName))
                return resManager.GetInputStream(resInfo.FileId);
            else
                throw new FileNotFoundException("No stream with the specified name exists");
        }



        /// <summary>
        /// Equal only for the same manager instance and file id; the same id listed by another
        /// server is a different file. GetHashCode uses the id alone, which stays consistent with
        /// this.
        /// </summary>
        public override bool Equals(AbstractFile other)
        {
            ResultsInfoFile rif = other as ResultsInfoFile;
            return rif != null && resManager == rif.resManager && resInfo.FileId == rif.resInfo.FileId;
        }

        public override int GetHashCode()
        {
            return FileId.GetHashCode();
        }
    }
}
