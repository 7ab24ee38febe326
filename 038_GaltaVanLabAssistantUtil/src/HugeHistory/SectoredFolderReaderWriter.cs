/*
 * Presents a directory of a SectoredFileSystem as a folder that can be both read and written. Each
 * instance wraps one ActiveDirectory; the public constructor starts at the root. Opening or
 * allocating a subfolder or file wraps the returned directory or data block in a new reader-writer
 * bound to the same file system and manager. Every instance forwards the file system's commit
 * event through its own dispatcher, with itself as sender, until it is disposed. It registers with
 * the manager on creation and unregisters on disposal.
 */
using System;
using GaltaVan.LabAssistant.Util.Filter;
using GaltaVan.LabAssistant.Util.HugeHistory;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
    public class SectoredFolderReaderWriter : VirtualFolderWriter {
        /// <summary>
        /// Dispatcher behind the OnCommit property. fileSystem_OnCommit invokes it each time the
        /// file system commits.
        /// </summary>
        GaltaVan.Util.EventDispatcher onCommit = new GaltaVan.Util.EventDispatcher();

        SectoredFileSystem fileSystem;
        ISingleSectoredFileSystemManager manager;
        SectoredFileSystem.ActiveDirectory directory;
        string foldername;
        bool isDisposed = false;

        public SectoredFolderReaderWriter(SectoredFileSystem fileSystem, ISingleSectoredFileSystemManager manager) {
            this.fileSystem = fileSystem;
            this.manager = manager;
            this.directory = fileSystem.RootDirectory;
            fileSystem.OnCommit += new EventHandler(fileSystem_OnCommit);
            if (manager != null) {
                manager.AddFolderOperator(this);
            }
        }
        /// <summary>
        /// Used for subfolders, so the instance wraps the given directory rather than the root.
        /// </summary>
        private SectoredFolderReaderWriter(SectoredFileSystem fileSystem, SectoredFileSystem.ActiveDirectory directory, ISingleSectoredFileSystemManager manager) {
            this.fileSystem = fileSystem;
            this.directory = directory;
            this.manager = manager;
            fileSystem.OnCommit += new EventHandler(fileSystem_OnCommit);
            if (manager != null) {
                manager.AddFolderOperator(this);
            }
        }
        ~SectoredFolderReaderWriter() {
            Dispose();
        }

        internal void SetFoldername(string foldername) {
            this.foldername = foldername;
        }

        internal string Foldername {
            get {
                return foldername;
            }
        }

        #region VirtualFolderWriter Members

        public GaltaVan.LabAssistant.Util.TrackedMonitor SyncRoot {
            get { return directory.SyncRootObject; }
        }

        public ITransactionInterface TransactionInferface {
            get { return fileSystem.TransactionInterface; }
        }

        /// <summary>
        /// Creates a new directory entry and opens it. The returned wrapper is a separate instance
        /// registered with the manager, so callers dispose it independently of this folder.
        /// </summary>
        public VirtualFolderWriter AllocateSubFolder(string name) {
            SectoredFileSystem.HEntry hEntry = directory.CreateDirectory(name);
            SectoredFileSystem.ActiveDirectory subDir = directory.OpenDirectory(hEntry);
            SectoredFolderReaderWriter vfw = new SectoredFolderReaderWriter(fileSystem, subDir, manager);
            vfw.SetFoldername(name);
            return vfw;
        }

        public VirtualFileWriter AllocateFile(string name) {
            SectoredFileSystem.HEntry hEntry = directory.CreateFile(name);
            SectoredFileSystem.ActiveDataBlock subFile = directory.OpenFile(hEntry);
            SectoredFileReaderWriter vfw = new SectoredFileReaderWriter(fileSystem, subFile, manager);
            vfw.SetFilename(name);
            return vfw;
        }

        public void Commit() {
            fileSystem.Commit();
        }

        public GaltaVan.Util.EventHandlerCollection OnCommit {
            get {
                return onCommit.Collection;
            }
        }

        /// <summary>
        /// Re-raises the event with this folder as sender, so handlers see the folder rather than
        /// the file system.
        /// </summary>
        void fileSystem_OnCommit(object sender, EventArgs e) {
            onCommit.Invoke(this, e);
        }

        /// <summary>
        /// Close only commits the file system. It does not dispose this instance or unsubscribe
        /// from the commit event.
        /// </summary>
        public void Close() {
            fileSystem.Commit();
        }

        public void Dispose() {
            if(isDisposed) {
                return;
            }
            isDisposed = true;
            // Removing with a new delegate works because delegates compare equal when their target
            // and method match.
            fileSystem.OnCommit -= new EventHandler(fileSystem_OnCommit);
            if (manager != null) {
                manager.RemoveFolderOperator(this);
            }
            GC.SuppressFinalize (this);
        }
        #endregion

        #region VirtualFolderReader Members

        /// <summary>
        /// The explicit reader implementation returns the same monitor as the public SyncRoot.
        /// </summary>
        GaltaVan.LabAssistant.Util.TrackedMonitor VirtualFolderReader.SyncRoot {
            get { return directory.SyncRootObject; }
        }

        public string[] EnumerateFiles() {
            return directory.EnumerateFiles();
        }

        public string[] EnumerateSubFolders() {
            return directory.EnumerateDirectories();
        }

        /// <summary>
        /// Uses FindDirectoryWeak and treats a null result as absent.
        /// </summary>
        public bool SubFolderExists(string name) {
            SectoredFileSystem.HEntry hEntry = directory.FindDirectoryWeak(name);
            return hEntry != null;
        }

        /// <summary>
        /// The reader and writer variants are identical. Both look the name up with FindDirectory
        /// and wrap the opened directory in a new instance.
        /// </summary>
        VirtualFolderReader VirtualFolderReader.OpenSubFolder(string name) {
            SectoredFileSystem.HEntry hEntry = directory.FindDirectory(name);
            SectoredFileSystem.ActiveDirectory subDir = directory.OpenDirectory(hEntry);
            var vfw = new SectoredFolderReaderWriter(fileSystem, subDir, manager);
            vfw.SetFoldername(name);
            return vfw;
        }

        VirtualFolderWriter VirtualFolderWriter.OpenSubFolder(string name) {
            SectoredFileSystem.HEntry hEntry = directory.FindDirectory(name);
            SectoredFileSystem.ActiveDirectory subDir = directory.OpenDirectory(hEntry);
            var vfw = new SectoredFolderReaderWriter(fileSystem, subDir, manager);
            vfw.SetFoldername(name);
            return vfw;
        }

        public bool FileExists(string name) {
            SectoredFileSystem.HEntry hEntry = directory.FindFileWeak(name);
            return hEntry != null;
        }

        VirtualFileReader VirtualFolderReader.OpenFile(string name) {
            SectoredFileSystem.HEntry hEntry = directory.FindFile(name);
            SectoredFileSystem.ActiveDataBlock subFile = directory.OpenFile(hEntry);
            var vfw = new SectoredFileReaderWriter(fileSystem, subFile, manager);
            vfw.SetFilename(name);
            return vfw;
        }

        /// <summary>
        /// Unlike the reader variant, this looks the name up with FindFileWeak, the same lookup
        /// whose null result FileExists treats as absent.
        /// </summary>
        VirtualFileWriter VirtualFolderWriter.OpenFile(string name) {
            SectoredFileSystem.HEntry hEntry = directory.FindFileWeak(name);
            SectoredFileSystem.ActiveDataBlock subFile = directory.OpenFile(hEntry);
            var vfw = new SectoredFileReaderWriter(fileSystem, subFile, manager);
            vfw.SetFilename(name);
            return vfw;
        }

        /// <summary>
        /// Constant 1; this class never changes it.
        /// </summary>
        public int ChangeCount {
            get { return 1; }
        }

        #endregion
    }

}
