/*
 * Keeps one shared open instance of each sectored container file, keyed by its file name, so every
 * caller of that name works on the same file handle and file-system object. A RawSectorInterface
 * owns the real FileStream. PublicSectorInterface and StreamWrapper objects share it through its
 * lock, and the file is reopened read-write only while at least one public interface asks to
 * write. FileSystemWithChildren ties the raw interface to its SectoredFileSystem and counts its
 * folder, file and sector-interface users. A low-priority cleaner thread, started by the static
 * constructor, closes containers with no users that have been idle for UseTimeout. Locks are taken
 * in one order: the global syncRootObject first, then a container's SyncRoot.
 */
using System;
using System.IO;
using System.Collections;
using GaltaVan.Util;
using System.Threading;
using GaltaVan.Diagnostics;

#region SectoredFileSystemManager

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	#region Files

	public class SectoredFileSystemManager
	{
        /// <summary>
        /// Idle time a container with no users must pass before the cleaner closes it; the cleaner
        /// itself also wakes on a 5-second period.
        /// </summary>
        static readonly TimeSpan UseTimeout = TimeSpan.FromSeconds(5.0);

		private enum FileAccessState
		{
			Read,
			ReadWrite,
			Closed
		}

		#region RawSectorInterface

		/// <summary>
		/// Serializes every seek-and-access pair on the one FileStream with lock(this), because the
		/// seek and the following read or write must not interleave across threads.
		/// </summary>
		private class RawSectorInterface : ISectorInterface
		{
			private string filename;
			private bool allowWrite;
			private FileAccessState fileAccessState = FileAccessState.Closed;

			private bool wasCreated = false;

			private FileStream stream = null;
			private bool isDisposed = false;
			/// <summary>
			/// Every PublicSectorInterface attached to this file; their EnableWrite flags decide
			/// whether the stream is open read-write.
			/// </summary>
			private ArrayList publicInterfaces = new ArrayList();

			/// <summary>
			/// One buffer per thread, reused by ReadSector; a caller must copy the bytes before
			/// that thread reads another sector.
			/// </summary>
			[ThreadStatic]
			private static byte[] tmpRetByteArray = null;

			private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(RawSectorInterface));

			/// <summary>
			/// A raw interface with allowWrite false may only open an existing file read-only; any
			/// other combination throws before the file is touched.
			/// </summary>
			internal RawSectorInterface(string filename, FileMode fileMode, FileAccess initialAccess, bool allowWrite)
			{
				this.filename = filename;
				this.allowWrite = allowWrite;

				if (allowWrite == false && initialAccess == FileAccess.ReadWrite)
					throw new ArgumentException("Illegal combination of arguments");
				if (allowWrite == false && fileMode != FileMode.Open)
					throw new ArgumentException("Illegal combination of arguments");

				// Checked before the FileStream is created, so WasCreated is true exactly when
				// this open made a new file (OpenOrCreate on a missing path).
				bool fileExistedAfterConstruction = File.Exists(filename);

				bool wantsWrite = (initialAccess == FileAccess.ReadWrite);

				FileAccess fileAccess;
				if (wantsWrite)
					fileAccess = FileAccess.ReadWrite;
				else
					fileAccess = FileAccess.Read;

				stream = new FileStream(filename, fileMode, fileAccess);
				this.fileAccessState = wantsWrite ? FileAccessState.ReadWrite : FileAccessState.Read;

				if (fileExistedAfterConstruction == false)
					wasCreated = true;
			}

			internal bool WasCreated
			{
				get
				{
					return wasCreated;
				}
			}

			internal bool AllowWrite
			{
				get
				{
					return allowWrite;
				}
			}

			internal string FileName
			{
				get
				{
					return filename;
				}
			}

			#region internal ReOpen

			/// <summary>
			/// Closes and reopens the whole stream in the new mode; Closed leaves stream null.
			/// Callers that hold a position must keep it themselves, as StreamWrapper does, because
			/// the new stream starts at zero.
			/// </summary>
			internal void ReOpen(FileAccessState fileAccessState)
			{
				lock (this)
				{
					dbgLogger.Info("SectorInterface.ReOpening( \"" + filename + "\" )");

					if (allowWrite == false && fileAccessState == FileAccessState.ReadWrite)
						throw new ArgumentException("Writing is prohibited");

					if (stream != null)
					{
						stream.Close();
						stream = null;
					}

					this.fileAccessState = fileAccessState;

					if (fileAccessState != FileAccessState.Closed)
					{
						FileAccess fileAccess = fileAccessState == FileAccessState.ReadWrite ? FileAccess.ReadWrite : FileAccess.Read;
						stream = new FileStream(filename, FileMode.Open, fileAccess);
					}

					dbgLogger.Info("SectorInterface.ReOpened( \"" + filename + "\" )");
				}
			}

			#endregion

			internal FileAccessState FileAccessState
			{
				get
				{
					return fileAccessState;
				}
			}

			internal long Length
			{
				get
				{
					return stream.Length;
				}
			}

			internal Stream InternalStream
			{
				get
				{
					return stream;
				}
			}

			#region ISectorInterface Members

			#region NumUsers

			internal int NumUsers
			{
				get
				{
					int result;
					lock (this)
					{
						result = publicInterfaces.Count;
					}
					return result;
				}
			}

			#endregion

			#region ReadSector

			/// <summary>
			/// Allocates outside the lock because the buffer is per-thread. The byte offset is
			/// computed in long so large indices don't overflow int: sector 1,000,000 of 4096 bytes
			/// is byte 4,096,000,000, past int.MaxValue.
			/// </summary>
			public byte[] ReadSector(int indexSector, int sectorSize)
			{
				byte[] result = tmpRetByteArray;
				if (result == null || result.Length != sectorSize)
				{
					result = new byte[sectorSize];
					tmpRetByteArray = result;
				}

				lock (this)
				{
					stream.Seek(indexSector* ((long)sectorSize), SeekOrigin.Begin);
					stream.Read(result, 0, sectorSize);
				}

				return result;
			}

			#endregion

			#region WriteSector

			/// <summary>
			/// Writes the whole data array starting offset bytes into the sector; sectorSize is
			/// only used to locate it. For example, sector 3 of 512 bytes with offset 16 seeks to
			/// 3*512+16 = 1552.
			/// </summary>
			public void WriteSector(int indexSector, byte[] data, int offset, int sectorSize)
			{
				lock (this)
				{
					stream.Seek(indexSector* ((long)sectorSize) + offset, SeekOrigin.Begin);
					stream.Write(data, 0, data.Length);
				}
			}

			#endregion

			#region EnableWrite

			public bool EnableWrite
			{
				get
				{
					bool result;
					lock (this)
					{
						result = fileAccessState == FileAccessState.ReadWrite;
					}
					return result;
				}
				set
				{
					lock (this)
					{
						FileAccessState fileAccessState = value ? FileAccessState.ReadWrite : FileAccessState.Read;

						// Reopens only when the mode actually changes, so repeated sets of the
						// same value cost nothing.
						if (fileAccessState != this.fileAccessState)
						{
							ReOpen(fileAccessState);	// This function also changes state variable
						}
					}
				}
			}

			/// <summary>
			/// The file is read-write if any child asks for writing, and read-only once none does.
			/// After Dispose it returns early, so a late RemoveChild cannot reopen a closed file.
			/// </summary>
			internal void UpdateWriteEnable()
			{
				lock (this)
				{
					if (isDisposed)
						return;

					bool enableWrite = false;
					for (int i = 0; i < publicInterfaces.Count; i++)
					{
						PublicSectorInterface publicSectorInterface = (PublicSectorInterface)(publicInterfaces[i]);
						if (publicSectorInterface.EnableWrite)
							enableWrite = true;
					}

					EnableWrite = enableWrite;
				}
			}

			#endregion

			#region Children management

			internal void AddChild(PublicSectorInterface publicSectorInterface)
			{
				lock (this)
				{
					publicInterfaces.Add(publicSectorInterface);
				}
			}

			internal void RemoveChild(PublicSectorInterface publicSectorInterface)
			{
				lock (this)
				{
					publicInterfaces.Remove(publicSectorInterface);
				}
				// Called after the lock is released; the removed child no longer counts, so its
				// write request is dropped here.
				UpdateWriteEnable();
			}

			#endregion

			#region Dispose

			public void Dispose()
			{
				lock (this)
				{
					// Dispose is idempotent; only the first call closes the stream.
					if (isDisposed)
						return;
					isDisposed = true;

					dbgLogger.Info("SectorInterface.Dispose( \"" + filename + "\" )");

					if (stream != null)
					{
						stream.Close();
						stream = null;
					}
				}
			}

			#endregion

			public System.IO.Stream Stream
			{
				get
				{
					throw new InternalErrorException("Who called me!? You're violating a stated principle!");
				}
			}

			#endregion
		}

		#endregion

		#region PublicSectorInterface

		/// <summary>
		/// Handle given out to callers; it derives from MarshalByRefObject so remoting passes it by
		/// reference. Disposing it detaches it from the raw interface but never closes the file.
		/// </summary>
		private class PublicSectorInterface : MarshalByRefObject, ISectorInterface
		{
			private RawSectorInterface rawSectorInterface;
			private bool allowWrite;
			private bool enableWrite;

			private static IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(PublicSectorInterface));

			internal PublicSectorInterface(RawSectorInterface rawSectorInterface, bool allowWrite)
			{
				this.rawSectorInterface = rawSectorInterface;
				this.allowWrite = allowWrite;

				if (rawSectorInterface.AllowWrite == false)
					allowWrite = false;

				rawSectorInterface.AddChild(this);
			}

			#region ISectorInterface Members

			public byte[] ReadSector(int indexSector, int sectorSize)
			{
				return rawSectorInterface.ReadSector(indexSector, sectorSize);
			}

			public void WriteSector(int indexSector, byte[] data, int offset, int sectorSize)
			{
				rawSectorInterface.WriteSector(indexSector, data, offset, sectorSize);
			}

			public bool EnableWrite
			{
				get
				{
					return enableWrite;
				}
				set
				{
					// Asking for write without permission throws. Otherwise the flag is stored and
					// the raw interface recomputes its open mode from all children.
					if (value == true && allowWrite == false)
						throw new System.IO.IOException("Write permission denied");

					enableWrite = value;
					rawSectorInterface.UpdateWriteEnable();
				}
			}

			public void Dispose()
			{
				dbgLogger.Info("PublicSectorInterface.Dispose( \"" + rawSectorInterface.FileName + "\" )");

				rawSectorInterface.RemoveChild(this);
			}

			#endregion

			/// <summary>
			/// Each call yields a new StreamWrapper with its own position over the shared file.
			/// </summary>
			public Stream Stream
			{
				get
				{
					return new StreamWrapper(rawSectorInterface, true);
				}
			}
		}

		#endregion

		#region FileSystemWithChildren

		/// <summary>
		/// One open container: the raw file, its SectoredFileSystem and a private root folder. It
		/// also counts who is still using them so the manager knows when closing is allowed.
		/// </summary>
		private class FileSystemWithChildren : ISingleSectoredFileSystemManager
		{
			private RawSectorInterface rawSectorInterface;
			private SectoredFileSystem fileSystem;
			private VirtualFolderWriter rootFolder;

			private DateTime timeLastUse;

			/// <summary>
			/// Weak references to live file and folder operators; their count is part of NumUsers
			/// and IsUsed.
			/// </summary>
			private ArrayList fileOperators = new ArrayList();
			private ArrayList folderOperators = new ArrayList();

			internal FileSystemWithChildren(RawSectorInterface rawSectorInterface, SectoredFileSystem fileSystem)
			{
				this.rawSectorInterface = rawSectorInterface;
				this.fileSystem = fileSystem;

				using (TrackedMonitorLock l = fileSystem.SyncRoot.Lock())
				{
					rootFolder = new SectoredFolderReaderWriter(fileSystem, this);
					// Cleared after the private root is built, so nothing registered during that
					// construction counts as a user. RemoveFolderOperator skips the root for the
					// same reason.
					folderOperators.Clear();
					TrigUse();
				}
			}

			#region internal properties

			internal ISectorInterface CreatePublicSectorInterface()
			{
				return new PublicSectorInterface(rawSectorInterface, false);
			}

			internal TrackedMonitor SyncRoot
			{
				get
				{
					return fileSystem.SyncRoot;
				}
			}

			internal VirtualFolderWriter PrivateRootFolder
			{
				get
				{
					return rootFolder;
				}
			}

			#endregion

			internal VirtualFolderWriter CreateRootReaderWriter()
			{
				return new SectoredFolderReaderWriter(fileSystem, this);
			}

			internal void Commit()
			{
				fileSystem.Commit();
			}

			internal void ReleaseWriteRight()
			{
				fileSystem.ReleaseWriteRight();
			}

			/// <summary>
			/// Order matters: the root folder is disposed, then changes are committed and the file
			/// system disposed, and only then is the underlying file closed.
			/// </summary>
			internal void Close()
			{
				using (TrackedMonitorLock l = fileSystem.SyncRoot.Lock())
				{
					rootFolder.Dispose();
					rootFolder = null;
					fileSystem.Commit();
					fileSystem.Dispose();
					fileSystem = null;
					rawSectorInterface.Dispose();
				}
			}

			internal int NumUsers
			{
				get
				{
					int numUsers;

					using (TrackedMonitorLock l = fileSystem.SyncRoot.Lock())
					{
						int numLocalUsers = fileOperators.Count + folderOperators.Count;
						// For example, the manager's own interface plus two caller handles gives
						// NumUsers 3, so remote users = 2.
						int numRemoteUsers = rawSectorInterface.NumUsers - 1;	// Because we have a PublicInterface within...
						numUsers = numLocalUsers + numRemoteUsers;
					}

					return numUsers;
				}
			}

			/// <summary>
			/// True while any file or folder operator entry is listed, or any sector interface
			/// besides the manager's own exists. Entries stay listed until removed, whether or not
			/// their target has been collected.
			/// </summary>
			internal bool IsUsed
			{
				get
				{
					bool isUsed;

					using (TrackedMonitorLock l = fileSystem.SyncRoot.Lock())
					{
						if (fileOperators.Count > 0)
						{
							isUsed = true;
						}
						else if (folderOperators.Count > 0)
						{
							isUsed = true;
						}
						else if (rawSectorInterface.NumUsers > 1)
						{
							isUsed = true;
						}
						else
						{
							isUsed = false;
						}
					}

					return isUsed;
				}
			}

			/// <summary>
			/// Unused containers stay open for UseTimeout after their last use. For example, if the
			/// last operator was removed 3 s ago, 3 &lt; 5 keeps it open; at 6 s the cleaner closes
			/// it.
			/// </summary>
			internal bool IsRecentlyUsed
			{
				get
				{
					if (IsUsed)
						return true;

					DateTime now = DateTime.Now;
					TimeSpan span = now - this.timeLastUse;
					if (span < UseTimeout)
						return true;

					return false;
				}
			}

			private void TrigUse()
			{
				timeLastUse = DateTime.Now;
			}

			#region ISingleSectoredFileSystemManager

			public void AddFolderOperator(SectoredFolderReaderWriter folderOperator)
			{
				using (TrackedMonitorLock l = fileSystem.SyncRoot.Lock())
				{
					folderOperators.Add(new WeakReference(folderOperator));
				}
			}

			public void RemoveFolderOperator(SectoredFolderReaderWriter folderOperator)
			{
				// The private root is never listed, so it is not searched for.
				if (folderOperator == rootFolder)
					return;

				using (TrackedMonitorLock l = fileSystem.SyncRoot.Lock())
				{
					// Walks backwards and removes the first entry whose target matches, then
					// refreshes the last-use time so the idle countdown starts now.
					for (int i = folderOperators.Count; --i >= 0; )
					{
						WeakReference weakReference = (WeakReference)(folderOperators[i]);
						SectoredFolderReaderWriter fsFolderOperator = (SectoredFolderReaderWriter)(weakReference.Target);
						if (fsFolderOperator == folderOperator)
						{ // Does remove folder operator if it no longer exists
							folderOperators.RemoveAt(i);
							break;
						}
					}

					TrigUse();
				}
			}

			public void AddFileOperator(SectoredFileReaderWriter fileOperator)
			{
				using (TrackedMonitorLock l = fileSystem.SyncRoot.Lock())
				{
					fileOperators.Add(new WeakReference(fileOperator));
				}
			}

			public void RemoveFileOperator(SectoredFileReaderWriter fileOperator)
			{
				using (TrackedMonitorLock l = fileSystem.SyncRoot.Lock())
				{
					for (int i = fileOperators.Count; --i >= 0; )
					{
						WeakReference weakReference = (WeakReference)(fileOperators[i]);
						SectoredFileReaderWriter fsFileOperator = (SectoredFileReaderWriter)(weakReference.Target);
						if (fsFileOperator == fileOperator)
						{ // Does remove file operator if it no longer exists
							fileOperators.RemoveAt(i);
							break;
						}
					}

					TrigUse();
				}
			}

			#endregion
		}

		#endregion

		#region StreamWrapper

		/// <summary>
		/// Gives each caller an independent position over the shared FileStream. Every operation
		/// seeks to ourPosition under the raw interface's lock first, so wrappers and sector reads
		/// don't disturb each other, and positions survive a ReOpen.
		/// </summary>
		[Serializable]
		private class StreamWrapper : Stream
		{
			private RawSectorInterface sectorInterface;
			private bool allowWrite;
			private long ourPosition;

			internal StreamWrapper(RawSectorInterface sectorInterface, bool allowWrite)
			{
				this.sectorInterface = sectorInterface;
				this.allowWrite = allowWrite;

				lock (sectorInterface)
				{
					Stream stream = sectorInterface.InternalStream;
					ourPosition = stream.Position;
				}
			}

			public override int Read(byte[] buffer, int offset, int dest)
			{
				lock (sectorInterface)
				{
					Stream stream = sectorInterface.InternalStream;
					stream.Seek(ourPosition, SeekOrigin.Begin);
					int numRead = stream.Read(buffer, offset, dest);
					ourPosition += numRead;
					return numRead;
				}
			}

			/// <summary>
			/// The shared stream is first moved to this wrapper's position, so SeekOrigin.Current
			/// is relative to this wrapper and not to whoever used the stream last.
			/// </summary>
			public override long Seek(long offset, SeekOrigin origin)
			{
				lock (sectorInterface)
				{
					Stream stream = sectorInterface.InternalStream;
					stream.Seek(ourPosition, SeekOrigin.Begin);
					ourPosition = stream.Seek(offset, origin);
					return ourPosition;
				}
			}

			public override long Length
			{
				get
				{
					lock (sectorInterface)
					{
						Stream stream = sectorInterface.InternalStream;
						return stream.Length;
					}
				}
			}

			public override void SetLength(long value)
			{
				throw new NotSupportedException();
			}

			/// <summary>
			/// Intentionally does nothing, so disposing a wrapper leaves the shared file open.
			/// </summary>
			public override void Close()
			{
			}

			public override void Write(byte[] buffer, int offset, int count)
			{
				if (allowWrite == false)
					throw new IOException("Writing not allowed");

				lock (sectorInterface)
				{
					Stream stream = sectorInterface.InternalStream;
					// Writing needs both this wrapper's permission and the file being currently
					// open read-write, which requires some public interface to have EnableWrite
					// set.
					if (sectorInterface.EnableWrite == false)
						throw new IOException("Writing not allowed");

					stream.Seek(ourPosition, SeekOrigin.Begin);
					stream.Write(buffer, offset, count);
					ourPosition += count;
				}
			}

			public override bool CanRead
			{
				get
				{
					return true;
				}
			}

			public override bool CanWrite
			{
				get
				{
					if (allowWrite == false)
						return false;

					lock (sectorInterface)
					{
						return sectorInterface.EnableWrite;
					}
				}
			}

			public override bool CanSeek
			{
				get
				{
					return true;
				}
			}

			public override void Flush()
			{
				lock (sectorInterface)
				{
					Stream stream = sectorInterface.InternalStream;
					if (stream is FileStream)
						FileUtilities.FlushFileStream((FileStream)stream);
					else
						stream.Flush();
				}
			}

			public override long Position
			{
				get
				{
					return ourPosition;
				}
				// The position is applied to the shared stream and read back, so ourPosition holds
				// what the stream accepted.
				set
				{
					lock (sectorInterface)
					{
						Stream stream = sectorInterface.InternalStream;
						stream.Position = value;
						ourPosition = stream.Position;
					}
				}
			}
		}

		#endregion

		/// <summary>
		/// Global lock guarding the fileSystems table; always taken before any container's own
		/// SyncRoot.
		/// </summary>
		private static TrackedMonitor syncRootObject = new TrackedMonitor();

		/// <summary>
		/// Maps container file name to its open FileSystemWithChildren.
		/// </summary>
		private static readonly Hashtable fileSystems = new Hashtable();

		private static bool shouldTerminate;
		private static object terminateObject = new object();
		private static EventSemaphore eventCleanerHasExited = new EventSemaphore();

		/// <summary>
		/// The cleaner thread starts the first time this class is used and runs until Shutdown.
		/// </summary>
		static SectoredFileSystemManager()
		{
			ThreadEx cleanerThread = new ThreadEx(new ThreadStart(CleanerRun));
			cleanerThread.Name = "SectoredFileSystem Cleaner";
			cleanerThread.Priority = ThreadPriority.Lowest;
			cleanerThread.Start();
		}

		/// <summary>
		/// Sets the flag and pulses under the lock so a waiting cleaner wakes at once, then blocks
		/// until the cleaner has finished its last pass.
		/// </summary>
		public static void Shutdown()
		{
			lock (terminateObject)
			{
				shouldTerminate = true;
				Monitor.PulseAll(terminateObject);
			}

			eventCleanerHasExited.await();
		}

		/// <exception cref="System.IO.IOException">Occurs if the file still is in use.</exception>
		public static void DeleteFileSystem(string sectoredFilename)
		{
			// Throws IOException if the open container has any user. An unopened file is simply
			// deleted. The global lock stops another thread from reopening the container between
			// the close and the delete.
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				FileSystemWithChildren fileSystem = (FileSystemWithChildren)fileSystems[sectoredFilename];
				if (fileSystem != null)
				{
					using (TrackedMonitorLock ll = fileSystem.SyncRoot.Lock())
					{
						if (fileSystem.NumUsers != 0)
						{
							throw new IOException("FileSystem cannot be deleted - it is still in use");
						}
						fileSystem.Close();

						fileSystems.Remove(sectoredFilename);
					}
				}

				File.Delete(sectoredFilename);
			}
		}

		public static void CommitFileSystem(string sectoredFilename)
		{
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				// Only containers that are currently open can be committed; others throw
				// ArgumentException.
				FileSystemWithChildren fileSystem = (FileSystemWithChildren)fileSystems[sectoredFilename];
				if (fileSystem == null)
					throw new ArgumentException("FileSystem with the name \"" + sectoredFilename + "\" does not exist");

				using (ThreadTracker.BeginJob("CommitFileSystem( \"" + sectoredFilename + "\" )"))
					fileSystem.Commit();
			}
		}

		public static void ReleaseWriteRight(string sectoredFilename)
		{
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				FileSystemWithChildren fileSystem = (FileSystemWithChildren)fileSystems[sectoredFilename];
				if (fileSystem == null)
					throw new ArgumentException("FileSystem with the name \"" + sectoredFilename + "\" does not exist");

				fileSystem.ReleaseWriteRight();
			}
		}

		/// <summary>
		/// Closes at once when no user remains, without waiting for the idle timeout that the
		/// cleaner applies.
		/// </summary>
		public static void CloseIfUnused(string sectoredFilename)
		{
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				FileSystemWithChildren fileSystem = (FileSystemWithChildren)fileSystems[sectoredFilename];
				if (fileSystem == null)
					return;

				if (fileSystem.IsUsed == false)
				{
					fileSystem.Close();
					fileSystems.Remove(sectoredFilename);
				}
			}
		}

		public static string[] EnumerateFiles(string sectoredFilename, string path)
		{
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				FileSystemWithChildren fileSystem = GetFileSystem(sectoredFilename, false);

				if (fileSystem == null)
					throw new IOException("File does not exist");

				VirtualFolderReader folder = fileSystem.PrivateRootFolder;
				string[] files = folder.EnumerateFiles();

				return files;
			}
		}

		public static string[] EnumerateSubFolders(string sectoredFilename, string path)
		{
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				FileSystemWithChildren fileSystem = GetFileSystem(sectoredFilename, false);

				if (fileSystem == null)
					throw new IOException("File does not exist");

				VirtualFolderReader folder = fileSystem.PrivateRootFolder;
				string[] subFolders = folder.EnumerateSubFolders();

				return subFolders;
			}
		}

		/// <summary>
		/// Returns the cached container or opens it. A new one starts read-only with write allowed;
		/// it is switched to read-write later when a public interface enables writing. Without
		/// createIfNecessary, FileMode.Open throws if the file is missing.
		/// </summary>
		private static FileSystemWithChildren GetFileSystem(string sectoredFilename, bool createIfNecessary)
		{
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				FileSystemWithChildren existingResult = (FileSystemWithChildren)fileSystems[sectoredFilename];

				if (existingResult == null)
				{
					FileMode fileMode = createIfNecessary ? FileMode.OpenOrCreate : FileMode.Open;

					RawSectorInterface rawSectorInterface = new RawSectorInterface(sectoredFilename, fileMode, FileAccess.Read, true);

					bool forceCreate = rawSectorInterface.WasCreated;

					// A file that exists but is empty is treated like a new one, so forceCreate is
					// true for it too.
					if (forceCreate == false && rawSectorInterface.Length == 0)
						forceCreate = true;

					// This is the manager's own public interface, the one subtracted in NumUsers
					// and excluded by the "> 1" test in IsUsed.
					PublicSectorInterface publicSectorInterface = new PublicSectorInterface(rawSectorInterface, true);

					SectoredFileSystem sectoredFileSystem = new SectoredFileSystem(publicSectorInterface, forceCreate, true);

					existingResult = new FileSystemWithChildren(rawSectorInterface, sectoredFileSystem);

					fileSystems.Add(sectoredFilename, existingResult);
				}

				return existingResult;
			}
		}

		/// <summary>
		/// Each call returns a new root reader-writer that the caller must dispose; while it lives
		/// it is meant to keep the container counted as used.
		/// </summary>
		public static VirtualFolderWriter GetRoot(string sectoredFilename, bool createIfNecessary)
		{
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				FileSystemWithChildren fileSystem = GetFileSystem(sectoredFilename, createIfNecessary);

				VirtualFolderWriter result = fileSystem.CreateRootReaderWriter();

				return result;
			}
		}

		/// <summary>
		/// The returned handle has write permission false, so setting EnableWrite true on it
		/// throws.
		/// </summary>
		public static ISectorInterface GetSectorInterface(string sectoredFilename, bool createIfNecessary)
		{
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				FileSystemWithChildren fileSystem = GetFileSystem(sectoredFilename, createIfNecessary);

				ISectorInterface result = fileSystem.CreatePublicSectorInterface();

				return result;
			}
		}

		/// <summary>
		/// Closes every container that is neither used nor recently used.
		/// </summary>
		private static void CloseUnusedFileSystems()
		{
			using (TrackedMonitorLock l = syncRootObject.Lock())
			{
				ArrayList toBeRemoved = null;

				// Names are collected and removed after the loop because a Hashtable cannot be
				// changed while it is being enumerated.
				foreach (string filename in fileSystems.Keys)
				{
					FileSystemWithChildren fileSystem = (FileSystemWithChildren)fileSystems[filename];
					if (fileSystem.IsRecentlyUsed == false)
					{
						fileSystem.Close();
						if (toBeRemoved == null)
							toBeRemoved = new ArrayList();
						toBeRemoved.Add(filename);
					}
				}

				if (toBeRemoved != null)
				{
					for (int i = 0; i < toBeRemoved.Count; i++)
						fileSystems.Remove(toBeRemoved[i]);
				}
			}
		}

		/// <summary>
		/// Wakes every 5 seconds, or at once when Shutdown pulses. After a pulse it still runs one
		/// more cleaning pass before the loop test sees the flag and exits.
		/// </summary>
		private static void CleanerRun()
		{
			try
			{
				while (!shouldTerminate)
				{
					lock (terminateObject)
					{
						// The flag is re-checked under the lock, so a Shutdown that arrived before
						// the wait does not cost a full 5-second sleep.
						if (!shouldTerminate)
							Monitor.Wait(terminateObject, TimeSpan.FromSeconds(5.0));
					}

					using (ThreadTracker.BeginJob("SectoredFileSystemManager Clean"))
					{
						CloseUnusedFileSystems();
					}
				}
			}
			finally
			{
				// Signalled in finally so Shutdown is released even if a cleaning pass throws.
				eventCleanerHasExited.SetLasting();
			}
		}
	}

	#endregion
}

#endregion
