using System;
using GaltaVan.Documents;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Report
{
	public class LabAssistantReportFileWriter: IDocumentWriter
	{
        /// <summary>
        /// Writes the specified document to disk, if possible, to support GlobalConfig, if
        /// no exception is thrown this means that the document was written to disk.
        /// </summary>
        public SourceFileInterface WriteDocument(IDocument document)
        {
            // Only report documents backed by a disk file can be written; everything else throws
            // NotSupportedException.
            if (document is ReportDocument && document.File is DiskFile)
            {
                string filePath = ((DiskFile)document.File).FilePath;
                ReportDocument report = (ReportDocument)document;
                // The header tag written here must match the one the reader expects. The data is
                // rebuilt from the layout first, so a report saved under a new name has its content.
                HeadedValue.writeHeadedValue(filePath,
                    report.getCommitData(), "Lab Assistant Report", report.getIsExternallyModified());
                return new DiskSourceFileInterface((DiskFile)document.File, Extension, FilesDescription);
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        #region IDocumentWriter Members

        public string FilesDescription
        {
            get { return "Lab Assistant Report Files"; }
        }

        public string Extension
        {
            get { return "larpt"; }
        }

        public bool CanSaveDocument(IDocument document)
        {
            // Exact type match, so subclasses of ReportDocument are rejected here even though
            // WriteDocument accepts them.
            return document.GetType() == typeof(ReportDocument);
        }

        public bool CanExportDocument(IDocument document)
        {
            return false;
        }

        #endregion
    }

	public class LabAssistantReportFileReader: IDocumentReader
	{
        private string[] extensions = new string[] { "larpt" };
        private string[] descriptions = new string[] { "Lab Assistant Report Files" };
        private bool unheaded;

        public LabAssistantReportFileReader()
            : this(false)
        { }

        public LabAssistantReportFileReader(bool unheaded)
		{
			this.unheaded = unheaded;
		}

        /// <summary>
        /// Reads the specified document from disk, if possible, to support GlobalConfig, if
        /// no exception is thrown this means that the document was read from disk.
        /// </summary>
		public IDocument ReadDocument(AbstractFile file)
		{
			if (file is DiskFile)
			{
                string filePath = ((DiskFile)file).FilePath;
                
                // Unheaded mode reads a plain data set file and wraps it in a header, skipping the
                // header-tag check.
                if(unheaded)
                {
                    DataSet dataSet = DataSetFile.readDataSetFile(filePath);
                    HeadedValue headedValue = new HeadedValue(dataSet);
                    return new ReportDocument(file, headedValue, null, false);
                }

                // Headed files are read with the same tag string the writer uses.
                HeadedValue.ReadHeadedValue readReport = HeadedValue.readHeadedValue(filePath, "Lab Assistant Report");
                return new ReportDocument(file, readReport.HeadedValue, null, false);
			}
			else
			{
				throw new NotSupportedException();
			}
		}

        #region IDocumentReader Members

        public Type DocumentType
        {
            get { return typeof(ReportDocument); }
        }

        public string[] DocumentExtensions
        {
            get { return extensions; }
        }

        public string[] DocumentDescriptions
        {
            get { return descriptions; }
        }

        #endregion
    }
}
