/*
 * Adapts SourceFileInterface to results database files, and both overrides accept only a DbFile
 * destination, throwing NotImplementedException for any other type. CreateOutputStream opens a
 * write stream on the destination, and Create wraps the destination in a new interface that keeps
 * this one's extension and description. Delete always throws.
 */
using System;
using GaltaVan.Documents;
using System.IO;

namespace GaltaVan.LabAssistant.ResultsDb
{
	public class DbSourceFileInterface :
		SourceFileInterface {
		public DbSourceFileInterface(DbFile sourceFile, string extension, string filesDescription)
			: base(sourceFile, extension, filesDescription) { }

		protected override Stream CreateOutputStream(AbstractFile destFile, string streamName) {
			if (destFile is DbFile) {
				DbFile dbFile = (DbFile)destFile;
				DbFile sourceFile = (DbFile)this.SourceFile;
				Guid fileId = dbFile.FileId;
				// The indexer of results files, by the id that the server's DbIndexerManager knows.
				string idIndexer = "LabAssistantResultsFile";
				// The revision id comes from the source file, not the destination, and no extra
				// indexer data, signature or log details are passed.
				return dbFile.CreateOutputStream(streamName, fileId, sourceFile.RevisionId, idIndexer, null, null, null);
			} else {
				throw new NotImplementedException("Cannot create output stream for a destFile of type: " + destFile.GetType().ToString());
			}
		}

		protected override SourceFileInterface Create(AbstractFile destFile) {
			if (destFile is DbFile) {
				DbFile dbFile = (DbFile)destFile;
				return new DbSourceFileInterface(dbFile, base.Extension, base.FilesDescription);
			} else {
				throw new NotImplementedException("Cannot create output stream for a destFile of type: " + destFile.GetType().ToString());
			}
		}

		public override void Delete() {
			throw new NotImplementedException("Delete is not implemented");
		}
	}
}
