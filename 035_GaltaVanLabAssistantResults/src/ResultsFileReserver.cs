using System;
using System.Collections;
using System.IO;
using GaltaVan.Documents;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Keeps the set of reserved files in memory and mirrors it to a file under the local
	/// application data folder, so that reservations survive a restart. All access to the list goes
	/// through syncRoot.
	/// </summary>
	public sealed class ResultsFileReserver
	{
		private ResultsFileReserver() { }

		private static ArrayList allReservedFiles = new ArrayList();
		/// <summary>
		/// Two minutes, in milliseconds. Weak reservations restored at load are dropped this long
		/// after LoadAllReservedFiles runs, unless a later ReserveFile has turned them strong.
		/// </summary>
		private const int ReleaseWeakReservesDueTime = 2 * 60 * 1000;

		private static object syncRoot = new object();

		private static TimerEx releaseWeakReservesTimer;
		private static bool reservedFilesLoaded;

		const string ReservedFilesFileHeader = "ReservedResultsFiles";
		const string ReservedFilesFileName = "ReservedResultsFiles";
		const string ReservedFilesExtension = ".lads";

		/// <summary>
		/// Called with syncRoot held by every caller that changes the list. A write failure is
		/// reported but does not undo the change in memory.
		/// </summary>
		private static void SaveAllReservedFiles()
		{
			lock(syncRoot)
			{
				VectorValue reservedFilesVec = new VectorValue();
				foreach (ReservedFile reservedFile in allReservedFiles)
				{
					DataSet reservedFileData = new DataSet();

					// Each entry stores the file description and the owner as a string. The open
					// stream is not saved, so a restored disk reservation holds no lock on the
					// file.
					reservedFileData.addValue(AbstractFileConverter.CreateDataSet(reservedFile.file), "file");
					reservedFileData.setString("owner", reservedFile.owner.ToString());
					reservedFilesVec.Add(reservedFileData);
				}

				DataSet resultData = new DataSet();
				resultData.addValue(reservedFilesVec, "reservedFiles");

				FileUtilities.ValidateFolderPath(LabAssistantSettings.LocalApplicationDataFolder, true, true);

				string path = Path.Combine(LabAssistantSettings.LocalApplicationDataFolder, ReservedFilesFileName);
				// We write a temporary file first, since the old could be
				// corrupted if the program is closed down abruptly while we are writing the file.

				try
				{
					HeadedValue.writeHeadedValue(path + ".tmp", new HeadedValue(resultData), ReservedFilesFileHeader, false);
					// Only the .tmp file is written directly. The real file is replaced by a copy
					// of a finished write, and the .tmp stays behind if the copy fails, so loading
					// can fall back to it.
					File.Copy(path + ".tmp", path + ReservedFilesExtension, true);
					File.Delete(path + ".tmp");
				}
				catch (Exception ex)
				{
					Unexpected.exception(ex);
				}
			}
		}

		public static void LoadAllReservedFiles()
		{
			lock(syncRoot)
			{
				// Loading a second time would add every saved entry again and start a second
				// timer.
				if (reservedFilesLoaded)
					throw new InvalidOperationException("Cannot load reserved files twice");

				// Set before any reading, so a failed or empty load still counts as the one
				// allowed load.
				reservedFilesLoaded = true;

				if (!Directory.Exists(LabAssistantSettings.LocalApplicationDataFolder))
					return;

				VectorValue reservedFilesVec = null;
				string fileName = Path.Combine(LabAssistantSettings.LocalApplicationDataFolder, ReservedFilesFileName);
				try
				{
					HeadedValue.ReadHeadedValue headedValue = HeadedValue.readHeadedValue(fileName + ReservedFilesExtension,
						ReservedFilesFileHeader);

					HeadedValue v = headedValue.HeadedValue;
					reservedFilesVec = (v.Value.getValueWeak("reservedFiles") as VectorValue);
				}
				catch (Exception)
				{
				}

				// Falls back to the temporary file when the main file is missing, unreadable, or
				// lacks the "reservedFiles" vector.
				if (reservedFilesVec == null)
				{
					try
					{
						HeadedValue.ReadHeadedValue headedValue = HeadedValue.readHeadedValue(fileName + ".tmp",
							ReservedFilesFileHeader);

						HeadedValue v = headedValue.HeadedValue;
						reservedFilesVec = (v.Value.getValueWeak("reservedFiles") as VectorValue);
					}
					catch (Exception)
					{
					}
				}

				if (reservedFilesVec != null)
				{
					try
					{
						for (int i = 0; i < reservedFilesVec.Count; i++)
						{
							DataSet reservedFileData = (DataSet)reservedFilesVec[i];
							if (reservedFileData.exists("file"))
							{
								AbstractFile file = AbstractFileConverter.CreateFile(reservedFileData.getValue("file"));
								UserId owner = new UserId(reservedFileData.getString("owner"));
								// Every restored entry comes back weak with its saved owner.
								// ReserveFile in turn rewrites the saved file each time it adds
								// one.
								ReserveFile(file, true, false, owner);
							}
						}
					}
					catch (DataSetException ex)
					{
						Unexpected.exception(ex);
					}
				}

				// Fires once only. Infinite period means weak reservations are swept a single time
				// after loading.
				releaseWeakReservesTimer = new TimerEx(new System.Threading.TimerCallback(ReleaseWeakReservesCallback),
					null,
					ReleaseWeakReservesDueTime,
					System.Threading.Timeout.Infinite);
			}
		}

		private static void ReleaseWeakReservesCallback(object state)
		{
			lock(syncRoot)
			{
				int i = allReservedFiles.Count;
				// Walks backwards because ReleaseReservedFile removes entries from the list being
				// walked.
				while (--i >= 0)
				{
					ReservedFile reservedFile = (ReservedFile)allReservedFiles[i];
					if(reservedFile.isWeak)
						ReleaseReservedFile(reservedFile.file, false);
				}
			}
		}

		private class ReservedFile
		{
			internal AbstractFile file;
			internal FileStream fileStream;
			internal UserId owner;
			internal bool isWeak;
	
			internal ReservedFile(AbstractFile file, FileStream fileStream, UserId owner, bool isWeak)
			{
				this.file = file;
				this.fileStream = fileStream;
				this.owner = owner;
				this.isWeak = isWeak;
			}
		}
		
		private static ReservedFile GetReservedFile(AbstractFile file)
		{
			foreach(ReservedFile reservedFile in allReservedFiles)
				if (reservedFile.file.Equals(file))
					return reservedFile;

			return null;
		}

		/// <summary>
		/// An empty owner is replaced by the current session's user, if one is signed in. This
		/// lookup runs outside the lock.
		/// </summary>
		private static bool ReserveFile(AbstractFile file, bool weakReserve, bool allowOverwrite, UserId owner)
		{
			if(owner == UserId.Empty)
			{
				AccessToken currentAccessToken = UserManagerProxy.Current.GetAccessToken(SessionTracker.CurrentSession);
				if (currentAccessToken != null)
					owner = currentAccessToken.UserId;
			}

			lock(syncRoot)
			{
				// If the file is already weakly reserved, we take over the
				// reservation with the requested strength and return success.

				ReservedFile reservedFile = GetReservedFile(file);
				// A strong reservation that already exists is not taken over. The call then tries
				// to reserve the file again, which for a disk file fails against the open stream.
				if(reservedFile != null && reservedFile.isWeak)
				{
					reservedFile.isWeak = weakReserve;
					return true;
				}

				// Proceed with trying to reserve it.
				// The result is saved in a ReservedFile object.
				reservedFile = null;

				if(file is DiskFile)
				{
					// For disk files, we declare success if
					//
					// - the file disappeared, and we are allowed to overwrite
					//   (or the size is 0).
					// - it is possible to create the file.

					DiskFile diskFile = (DiskFile)file;
					string filePath = diskFile.FilePath;

					bool reserved = !File.Exists(filePath);

					// An existing file is only taken over by a weak request, and only if
					// overwriting is allowed or the file is empty. A strong request never claims
					// an existing file.
					if(!reserved && weakReserve)
					{
						if(allowOverwrite)
						{
							reserved = true;
						}
						else
						{
							FileInfo fi = new FileInfo(filePath);
							if(fi.Length == 0)
								reserved = true;
						}
					}

					if(reserved)
					{
						// Try to create the file.

						try
						{
							// FileShare.None keeps the file locked for as long as the stream stays
							// open, and SetLength(0) truncates any existing content.
							FileStream reserveStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
							reserveStream.SetLength(0);

							reservedFile = new ReservedFile(file, reserveStream, owner, weakReserve);
						}
						catch(Exception)
						{
							// The file still exists and is reserved by someone else.
							// We do nothing, and return false since the reservation failed.
						}
					}
				}
				else if(file is DbFile)
				{
					// For DB files, we declare success if
					//
					// - it is possible to set the status in the file to reserved.

					if(ResultsDbProvider.HasResultsDb)
					{
						DbFile dbFile = (DbFile)file;

						// An empty Guid is treated as belonging to whichever results database is
						// current.
						if(dbFile.ResultsDbGuid == Guid.Empty || dbFile.ResultsDbGuid == ResultsDbProvider.ResultsDbGuid)
						{
							IResultsDatabase resultsDb = ResultsDbProvider.ResultsDb;
							resultsDb.ReserveFile(dbFile.Project, dbFile.Name);

							// Database reservations have no stream. The database call marks the
							// file reserved, and any exception it throws passes out of this
							// method.
							reservedFile = new ReservedFile(file, null, owner, weakReserve);
						}
					}
				}

				if(reservedFile != null)
				{
					// The file is reserved. Save the object and return success.

					allReservedFiles.Add(reservedFile);
					SaveAllReservedFiles();

					return true;
				}

				// The reservation failed for some reason. Return false.
				return false;
			}
		}
		
		/// <summary>
		/// Reserve a file, either weakly or strongly. A weakly reserved file can be
		/// taken over by a later reservation, and is released automatically some
		/// time after the reserved files have been loaded.
		/// 
		/// Use ReleaseReservedFile to release it again after use.
		/// </summary>
		public static bool ReserveFile(AbstractFile file, bool weakReserve, bool allowOverwrite)
		{
				return ReserveFile(file, weakReserve, allowOverwrite, UserId.Empty);
		}

		public static bool ReserveFile(AbstractFile file)
		{
				return ReserveFile(file, false, false, UserId.Empty);
		}


		/// <summary>
		/// Release a reserved file. If wantOutputStream is true, a stream to the file
		/// is returned. The file is now locked exclusively for the caller (this function
		/// isn't really thread safe, so make sure only one object has a reference). It 
		/// is the resposibility of the caller to close the stream.
		/// 
		/// Note that this function does not return a stream to DB files, since this is
		/// intended for results data files.
		/// </summary>
		public static Stream ReleaseReservedFile(AbstractFile file, bool wantOutputStream)
		{
			lock(syncRoot)
			{
				ReservedFile reservedFile = GetReservedFile(file);
				if(reservedFile == null)
					return null;

				Stream resultStream = null;
				
				if(wantOutputStream)
				{
					// Ownership of the stream passes to the caller. For a DB file or a restored
					// entry this is null.
					resultStream = reservedFile.fileStream;
				}
				else if (reservedFile.fileStream != null)
				{
					reservedFile.fileStream.Close();
				}

				reservedFile.fileStream = null;

				if(reservedFile.file != null)
				{
					try
					{
						if(reservedFile.file is DbFile)
						{
							if(ResultsDbProvider.HasResultsDb)
							{
								DbFile dbFile = (DbFile)file;

								if(dbFile.ResultsDbGuid == Guid.Empty || dbFile.ResultsDbGuid == ResultsDbProvider.ResultsDbGuid)
								{
									IResultsDatabase resultsDb = ResultsDbProvider.ResultsDb;
									resultsDb.ReleaseReservedFile(dbFile.Project, dbFile.Name);
								}
							}
						}
						else if(reservedFile.file is DiskFile)
						{
							DiskFile diskFile = (DiskFile)reservedFile.file;

							// Remove empty files

							FileInfo fi = new FileInfo(diskFile.FilePath);

							// The file is deleted only if it is empty and no stream is being
							// handed out, so a reservation that was never written to leaves no
							// file behind.
							if(resultStream == null && fi.Length == 0)
								fi.Delete();
						}
					}
					catch(Exception ex)
					{
						ExceptionManager.UnexpectedException(ex, true);
					}

					allReservedFiles.Remove(reservedFile);
					SaveAllReservedFiles();

					// Clearing the file reference means a later call on the same object skips
					// release and removal.
					reservedFile.file = null;
				}

				return resultStream;
			}
		}
		
		public static void ReleaseReservedFile(AbstractFile file)
		{
			ReleaseReservedFile(file, false);
		}

	}
}
