/*
 * Exposes one open data block of a SectoredFileSystem as a file that can be both read and written.
 * Binary input and output wrappers are created on first request and then cached; they share the
 * block's monitor with SyncRoot. The optional manager is told when the object is created, and told
 * once more when it is disposed, either explicitly or through the finalizer.
 */
using System;
using System.IO;
using GaltaVan.LabAssistant.Util.HugeHistory;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
    public class SectoredFileReaderWriter : VirtualFileWriter {
        private static readonly bool False = false;

        SectoredFileSystem fileSystem;
        SectoredFileSystem.ActiveDataBlock file;
        ISingleSectoredFileSystemManager manager;
        string filename;
        ActiveBlockBinaryOutput binaryOutput;
        ActiveBlockBinaryInput binaryInput;
        bool isDisposed = false;

        internal SectoredFileReaderWriter(SectoredFileSystem fileSystem, SectoredFileSystem.ActiveDataBlock file, ISingleSectoredFileSystemManager manager) {
            this.fileSystem = fileSystem;
            this.file = file;
            this.manager = manager;
            if (manager != null) {
                manager.AddFileOperator(this);
            }
            // False is a static field initialized to false and never changed here, so this block
            // does not run. It only refers to the two events, which nothing else in this class
            // raises.
            if (False) {
                AppendCountChanged(null, EventArgs.Empty);
                ChangeCountChanged(null, EventArgs.Empty);
            }
        }

        ~SectoredFileReaderWriter() {
            Dispose();
        }

        internal void SetFilename(string filename) {
            this.filename = filename;
        }

        internal string Filename {
            get {
                return filename;
            }
        }

        #region VirtualFileWriter Members

        public GaltaVan.LabAssistant.Util.TrackedMonitor SyncRoot {
            get { return file.SyncRootObject; }
        }

        public ITransactionInterface TransactionInferface {
            get { return fileSystem.TransactionInterface; }
        }

        /// <summary>
        /// Commits the whole file system, including changes made through other files and folders,
        /// not just this block.
        /// </summary>
        public void Commit() {
            fileSystem.Commit();
        }

        public void Dispose() {
            if(isDisposed) {
                return;
            }
            // The flag makes repeated calls harmless and makes the BinaryInput and BinaryOutput
            // getters throw afterwards. SuppressFinalize stops the finalizer from running Dispose
            // again.
            isDisposed = true;
            if (manager != null) {
                manager.RemoveFileOperator(this);
            }
            GC.SuppressFinalize(this);
        }

        public BinaryOutput BinaryOutput {
            get {
                if (isDisposed) {
                    throw new IOException("FileWriter has been disposed");
                }
                if (binaryOutput == null) {
                    binaryOutput = new ActiveBlockBinaryOutput(file);
                }
                return binaryOutput;
            }
        }

        /// <summary>
        /// Both counts are fixed at 1 and never change.
        /// </summary>
        public int AppendCount {
            get { return 1; }
        }

        public int ChangeCount {
            get { return 1; }
        }

        public BinaryInput BinaryInput {
            get {
                if (isDisposed) {
                    throw new IOException("FileWriter has been disposed");
                }
                if (binaryInput == null) {
                    binaryInput = new ActiveBlockBinaryInput(file);
                }
                return binaryInput;
            }
        }

        public event EventHandler AppendCountChanged;

        public event EventHandler ChangeCountChanged;
        #endregion
    }
}
