/*
 * Saves and loads results documents as headed-value data, branching on the file kind. A disk file
 * is handled through its path, and a database file through a stream. The writer accepts only
 * ResultsDocument and throws NotImplementedException for other documents or file kinds. The reader
 * brackets every read with ThreadReadContext.ReadBegun and then either ReadComplete or ReadFailed.
 */
using System;
using System.IO;

using GaltaVan;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.Security;

using GaltaVan.DataSets;
using GaltaVan.Documents;

namespace GaltaVan
{
namespace LabAssistant
{
namespace Results
{
	public class LabAssistantResultsFileWriter : ISignedDocumentWriter, IDocumentWriter {
		/// <summary>
		/// For a disk file, the data is written to the path with the "Lab Assistant Results" header
		/// and the extension embedded. For a database file, an output stream keyed by the headed
		/// value's file and revision ids is opened, and the signature and log details are passed
		/// through. Either way, the returned interface reports the rslt extension and the results
		/// description.
		/// </summary>
		public SourceFileInterface WriteDocument(IDocument document, SigningInfo signature, string logDeltaDetails) {
			if(document is ResultsDocument) {
				ResultsDocument resultsDoc=(ResultsDocument)document;
				if(document.File is DiskFile) {
					string filePath=((DiskFile)document.File).FilePath;
					bool embedExtension=true;
					HeadedValue.WriteHeadedValue(filePath, resultsDoc.HeadedRoot, "Lab Assistant Results", resultsDoc.IsExternallyModified, embedExtension);
					return new DiskSourceFileInterface((DiskFile)document.File, this.Extension, this.FilesDescription);
				}
				else if(document.File is DbFile) {
					HeadedValue headedValue=resultsDoc.HeadedRoot;
					using(Stream s=((DbFile)document.File).CreateOutputStream(headedValue.FileId, headedValue.RevisionId, "LabAssistantResultsFile", null, signature, logDeltaDetails)) {
						HeadedValue.WriteHeadedValue(s, headedValue, null, "Lab Assistant Results", resultsDoc.IsExternallyModified, null, true);
					}

					return new DbSourceFileInterface((DbFile)document.File, this.Extension, this.FilesDescription);
				}
				else
					throw new NotImplementedException();
			}
			else
				throw new NotImplementedException();
		}
		
		/// <summary>
		/// Saves without a signature or log details.
		/// </summary>
		public SourceFileInterface WriteDocument(IDocument document) {
			return WriteDocument(document, null, null);
		}

		public string FilesDescription {
			get { return "Lab Assistant Results Files"; }
		}

		public string Extension {
			get { return "rslt"; }
		}

		/// <summary>
		/// Exact type equality rejects subclasses of ResultsDocument here, even though the is-check
		/// in WriteDocument would accept them.
		/// </summary>
		public bool CanSaveDocument(IDocument document) {
			return document.GetType() == typeof(ResultsDocument);
		}
		
		public bool CanExportDocument(IDocument document) {
			return false;
		}
	}
	
	public class LabAssistantResultsFileReader : IDocumentReader {
		
		private static readonly string[] extensions=new string[]{"rslt"};
		private static readonly string[] descriptions=new string[]{"Lab Assistant Results Files"};
		/// <summary>
		/// When true, a disk file is read as a plain data set and wrapped in a new HeadedValue. The
		/// flag is ignored for other file kinds.
		/// </summary>
		private bool unheaded;
		
		public LabAssistantResultsFileReader() : this(false) {
		}
		
		public LabAssistantResultsFileReader(bool unheaded) {
			this.unheaded=unheaded;
		}

		public Type DocumentType {
			get { return typeof(ResultsDocument); }
		}
		
		public string[] DocumentExtensions {
			get { return extensions; }
		}
		
		public string[] DocumentDescriptions {
			get { return descriptions; }
		}
		
		/// <summary>
		/// The unheaded branch returns a document that carries no file or source interface. Files
		/// that are neither disk nor database files are read from their input stream and get a null
		/// source interface. The stream format is detected from the data.
		/// </summary>
		public IDocument ReadDocument(AbstractFile file) {
			
			bool readSuccess=true;
			try {
				ThreadReadContext.ReadBegun();
				if(file is DiskFile) {
					string filePath=((DiskFile)file).FilePath;
					if(this.unheaded) {
						DataSet ds=DataSetFile.readDataSetFile(filePath);
						HeadedValue headedValue=new HeadedValue(ds);
						readSuccess=true;
						return new ResultsDocument(headedValue);
					}
					else {
						HeadedValue.ReadHeadedValue rhv
							=HeadedValue.readHeadedValue(filePath, "Lab Assistant Results");
						return new ResultsDocument(file, rhv.HeadedValue,
							new DiskSourceFileInterface((DiskFile)file, extensions[0], descriptions[0]), false);
					}
				}
				else if(file is DbFile) {
					DbFile dbFile=(DbFile)file;
					
					Stream strm=file.OpenInputStream();
					HeadedValue.ReadHeadedValue rhv=HeadedValue.ReadHeadedValueFromStream(strm, "Lab Assistant Results", DataSetStreamType.Detect);
					
					DbSourceFileInterface sourceFile=new DbSourceFileInterface(dbFile,
						extensions[0], descriptions[0]);

					return new ResultsDocument(file, rhv.HeadedValue, sourceFile, false);
				}
				else {
					Stream strm=file.OpenInputStream();
					HeadedValue.ReadHeadedValue rhv=HeadedValue.ReadHeadedValueFromStream(strm, "Lab Assistant Results", DataSetStreamType.Detect);

					return new ResultsDocument(file, rhv.HeadedValue, null, false);
				}
			} catch(Exception) {
				// readSuccess is cleared only here; the bare throw rethrows the original exception
				// after finally has reported the failure.
				readSuccess=false;
				throw;
			}
			finally {
				if(readSuccess)
					ThreadReadContext.ReadComplete();
				else
					ThreadReadContext.ReadFailed();
			}
		}
	}
}
}
}
