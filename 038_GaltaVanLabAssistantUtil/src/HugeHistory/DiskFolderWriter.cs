/*
 * Maps the virtual folder reader and writer interfaces onto a directory on disk. Names are joined
 * to the folder path with a backslash; files come back as DiskFileWriter objects and subfolders as
 * further DiskFolderWriter objects that share the creator's TrackedMonitor. Folders and files made
 * through the Allocate methods are remembered so that Commit can flush them, while ones reached
 * through the Open methods are not. Failures inside the Allocate and Open methods surface as an
 * IOException with a fixed message.
 */
using System;
using System.Collections;
using System.IO;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.HugeHistory {

public class DiskFolderWriter : VirtualFolderWriter
    {
		private DiskFolderWriter(string path, bool allowWrite, TrackedMonitor syncRoot)
		{
			this.path = path;
			this.allowWrite = allowWrite;
			this.syncRoot = syncRoot;
		}


        /// <summary>
        /// Public entry point: each root gets its own new TrackedMonitor, which every folder and
        /// file derived from it then reuses.
        /// </summary>
        public DiskFolderWriter(string path, bool allowWrite) : this(path, allowWrite, new TrackedMonitor()) {}


        public TrackedMonitor SyncRoot
		{
			get {return syncRoot;}
		}

		public ITransactionInterface TransactionInferface
		{
			get {return null;}
		}

		public VirtualFolderWriter AllocateSubFolder(string name)
		{
			try
			{
				string subPath = path + @"\" + name;
				if (!Directory.Exists(subPath))
					Directory.CreateDirectory(subPath);
				// Allocated subfolders are always writable, whatever this folder's allowWrite
				// says.
				DiskFolderWriter ret = new DiskFolderWriter(subPath, true, syncRoot);
				createdSubFolders.Add(ret);
				return ret;
			}
			catch (Exception)
			{
				throw new IOException("Could not Allocate SubFolder");
			}
		}

		public VirtualFileWriter AllocateFile(string name)
		{
			try
			{
				string subPath = path + @"\" + name;
				// An existing file is deleted first, so allocation always starts from an empty
				// file.
				if (File.Exists(subPath))
					File.Delete(subPath);
				FileStream fileStream = File.Create(subPath);
				DiskFileWriter ret = new DiskFileWriter(fileStream, true, syncRoot);
				createdFiles.Add(ret);
				return ret;
			}
			catch (Exception)
			{
				throw new IOException("Could not Allocate File");
			}
		}

		public void Commit()
		{
			// Copies of the lists are iterated; subfolders commit recursively before this folder's
			// files, and the OnCommit handlers run last.
			foreach (DiskFolderWriter folder in (DiskFolderWriter[])createdSubFolders.ToArray(typeof(DiskFolderWriter)))
				folder.Commit();
			foreach (DiskFileWriter file in (DiskFileWriter[])createdFiles.ToArray(typeof(DiskFileWriter)))
				file.Commit();

			onCommit.Invoke(this, EventArgs.Empty);
		}

		public EventHandlerCollection OnCommit
		{
			get { return onCommit.Collection; }
		}

		public void Dispose()
		{
			// Do nothing for now.
		}

		public string[] EnumerateFiles()
		{
			// Directory.GetFiles returns entries prefixed with this folder's path, not bare names.
			return Directory.GetFiles(path);
		}

		public string[] EnumerateSubFolders()
		{
			return Directory.GetDirectories(path);
		}

		public bool SubFolderExists(string name)
		{
			string subPath = path + @"\" + name;
			return Directory.Exists(subPath);
		}

		private DiskFolderWriter OpenDiskSubFolder(string name, bool write)
		{
            // This permission check sits outside the try, so its message reaches the caller
            // unchanged.
            if (write && !allowWrite) throw new IOException("Write permission denied");
            try {
				string subPath = path + @"\" + name;
				if (!Directory.Exists(subPath))
					throw new IOException("Could not Open SubFolder");
				DiskFolderWriter ret = new DiskFolderWriter(subPath, write, syncRoot);
				return ret;
			}
			catch (Exception)
			{
				throw new IOException("Could not Open SubFolder");
			}
		}

		VirtualFolderReader VirtualFolderReader.OpenSubFolder(string name)
		{
			return OpenDiskSubFolder(name, false);
		}

		VirtualFolderWriter VirtualFolderWriter.OpenSubFolder(string name)
		{
			return OpenDiskSubFolder(name, true);
		}

		public bool FileExists(string name)
		{
			string subPath = path + @"\" + name;
			return File.Exists(subPath);
		}

		private DiskFileWriter OpenDiskFile(string name, bool write)
		{
            if (write && !allowWrite) throw new IOException("Write permission denied");
            try {
				string subPath = path + @"\" + name;
				if (!File.Exists(subPath))
					throw new IOException("Could not Open File");
                // Read-only opens let other handles only read, so they fail while another handle
                // holds write access; writable opens share both read and write.
                FileStream fileStream = File.Open(subPath, FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, write ? FileShare.ReadWrite : FileShare.Read);
				DiskFileWriter ret = new DiskFileWriter(fileStream, write, syncRoot);
				return ret;
			}
			catch (Exception)
			{
				throw new IOException("Could not Open File");
			}
		}

		VirtualFileReader VirtualFolderReader.OpenFile(string name)
		{
			return OpenDiskFile(name, false);
		}

		VirtualFileWriter VirtualFolderWriter.OpenFile(string name)
		{
			return OpenDiskFile(name, true);
		}

		public int ChangeCount
		{
			get {return 1;}
		}

		TrackedMonitor syncRoot;

        bool allowWrite;
		string path;

		ArrayList createdSubFolders = new ArrayList();
		ArrayList createdFiles = new ArrayList();

        EventDispatcher onCommit = new EventDispatcher();

    }
}
