/*
 * Hands out unique temporary file names in one folder, and deletes matching files when it is
 * built. Names are built from the prototype and a counter. A name handed back through
 * TemporaryFileName.Dispose or its finalizer has its file deleted, and that name is reused before
 * any new one is made. The manager has an unlimited remoting lease, and a deserialized
 * TemporaryFileName sponsors it.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Remoting.Lifetime;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util {
	public class TemporaryFileNameManager : MarshalByRefObject {
		private string folderPath;
		private string filenamePrototype;
		private string extension ;
		private int fileCounter = 0;
		private ArrayList returnedFilenames = new ArrayList();

		public TemporaryFileNameManager(string folderPath, string filenamePrototype, string extension) {
			this.folderPath = folderPath;
			this.filenamePrototype = filenamePrototype;
			this.extension = extension;
			FileUtilities.ValidateFolderPath(folderPath, true);
			CleanFolder();
		}

		private void CleanFolder() {
			// Deletes every file matching prototype*.extension, whatever created it.
			string[] filenames = Directory.GetFiles(folderPath, filenamePrototype + "*." + extension);
			foreach(string filename in filenames) {
				File.Delete(filename);
			}
		}

		public TemporaryFileName AcquireTemporaryFileName() {
			lock(this) {
				string filename;
				// The most recently returned name is reused first; otherwise prototype "tmp",
				// extension "dat" and counter 0 give folderPath\tmp0.dat.
				if(returnedFilenames.Count > 0) {
					filename = (string) returnedFilenames[returnedFilenames.Count-1];
					returnedFilenames.RemoveAt(returnedFilenames.Count-1);
					return new TemporaryFileName(this, filename);
				}

				filename = folderPath + @"\" + filenamePrototype + fileCounter++ + "." + extension;
				return new TemporaryFileName(this, filename);
			}
		}
		
		internal void ReturnFilename(string filename) {
			lock(this) {
				try {
					File.Delete(filename);
				} catch(Exception e) {
					Unexpected.exception(e);
					throw e;
				}
				returnedFilenames.Add(filename);
			}
		}


		public override Object InitializeLifetimeService() {
			return null;
		}
	}
	
	[Serializable]
		public class TemporaryFileName : IHandledFileName, IDisposable,
		ISerializable {
		private TemporaryFileNameManager owner;
		private string filename;
		private bool hasBeenDisposed = false;
		private ClientSponsor clientSponsor = null;

		internal TemporaryFileName(TemporaryFileNameManager owner, string filename) {
			this.filename = filename;
			this.owner = owner;
		}

		protected TemporaryFileName(SerializationInfo info, StreamingContext context) {
			owner  = (TemporaryFileNameManager)info.GetValue("owner", typeof(TemporaryFileNameManager));
			filename = info.GetString("filename");
			// A deserialized copy sponsors the remote manager, so the manager's lease stays alive
			// while the copy exists.
			clientSponsor = new ClientSponsor();
			clientSponsor.Register(owner);
		}

		~TemporaryFileName() {
			try {
				if(clientSponsor != null)
					clientSponsor.Unregister(owner);
				owner.ReturnFilename(filename);
			} catch(Exception) {
				// Exceptions must not escape the finalizer thread.
			}
		}

		public void GetObjectData(SerializationInfo info,StreamingContext context) {
			info.AddValue("owner",owner);
			info.AddValue("filename", filename);
			// Serializing hands ownership to the deserialized copy, so this instance no longer
			// returns the name and its Filename throws.
			hasBeenDisposed = true;
			System.GC.SuppressFinalize(this);
		}
		
		public string Filename {
			get {
				if(hasBeenDisposed)
					throw new System.ObjectDisposedException("TemporaryFileName");
				return filename;
			}
		}

		public void Dispose() {
			if(hasBeenDisposed)
				return;
			hasBeenDisposed = true;
			System.GC.SuppressFinalize(this);
			owner.ReturnFilename(filename);
			if(clientSponsor != null)
				clientSponsor.Unregister(owner);
		}
	}
}
