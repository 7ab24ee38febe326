/*
 * Contracts for a small virtual file system with separate read and write views. File readers
 * expose a sync monitor, binary input, and append and change counters, and raise events when those
 * counters change. Folder readers list, test and open files and subfolders by name. Writer
 * interfaces extend the readers, open or allocate files and subfolders as writers, expose
 * transaction control through the member spelled TransactionInferface, and offer Commit. Folder
 * writers also expose an OnCommit handler collection.
 */
using System;
using GaltaVan.Util;
using GaltaVan.Com;
using LysisClient.HugeHistory;
using LysisClient;

namespace GaltaVan.LabAssistant.Util.HugeHistory {
    public interface VirtualFileReader : IDisposable {
		TrackedMonitor SyncRoot { get; }
		int AppendCount { get; }
		int ChangeCount { get; }
		BinaryInput BinaryInput { get; }

		event EventHandler AppendCountChanged;
		event EventHandler ChangeCountChanged;
	}

	public interface VirtualFileWriter : VirtualFileReader, IDisposable {
		ITransactionInterface TransactionInferface { get; }
		void Commit();
		BinaryOutput BinaryOutput { get; }
	}

	public interface ITransactionInterface {
		void BeginTransaction();
		void EndTransaction();
		Transaction CreateTransaction();
	}

	/// <summary>
	/// Interface to a very simple file system.
	/// </summary>
	public interface VirtualFolderReader : IDisposable {
		TrackedMonitor SyncRoot { get; }

		string[] EnumerateFiles();
		string[] EnumerateSubFolders();

		bool SubFolderExists(string name);
		VirtualFolderReader OpenSubFolder(string name);
		bool FileExists(string name);
		VirtualFileReader OpenFile(string name);

		int ChangeCount { get; }
	}

	public interface VirtualFolderWriter : VirtualFolderReader, IDisposable {
		ITransactionInterface TransactionInferface { get; }
		/// <summary>
		/// These redeclare OpenSubFolder and OpenFile with writer return types, which hides the
		/// reader versions inherited from VirtualFolderReader.
		/// </summary>
		VirtualFolderWriter OpenSubFolder(string name);
		VirtualFolderWriter AllocateSubFolder(string name);
		VirtualFileWriter OpenFile(string name);
		VirtualFileWriter AllocateFile(string name);

		void Commit();
		EventHandlerCollection OnCommit { get; }
	}
}
