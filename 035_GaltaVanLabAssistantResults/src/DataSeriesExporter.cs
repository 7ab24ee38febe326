using System.IO;

using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.UI;
using System.Windows.Forms;
using Database = GaltaVan.LabAssistant.ResultsDb;

namespace GaltaVan.LabAssistant.Results
{
    /// <summary>
    /// Adapts results documents and experiment roots to the export wizard; the four formats are
    /// selected by filter index.
    /// </summary>
    public class DataSeriesExporter : IDocumentExporter
    {
        #region Constructor

        public DataSeriesExporter()
        {
        }

        #endregion

        #region Private Methods

        void ExportResultsData(IWin32Window topLevelWindow, string destFileName, DataSet resultsRootData, AbstractFile resultsFile, DataSeriesExportTypeIndex exportTypeIndex)
        {
            ResultsExportWizardForm xportForm = new ResultsExportWizardForm(destFileName, resultsRootData, resultsFile, exportTypeIndex);
            using (xportForm)
            {
                // Only an OK result exports, and only then are the chosen settings stored as
                // defaults, so a cancelled wizard leaves the previous defaults untouched.
                DialogResult result = xportForm.ShowDialog(topLevelWindow);
                if (result == DialogResult.OK)
                {
                    xportForm.Export(topLevelWindow);
                    // Settings are read back after the export runs, so the stored defaults match
                    // what was actually written.
                    ExpInfoExporter.ExportSettings expInfoSettings = xportForm.FetchExpInfoSettings();
                    ExpInfoExporter.SetDefaultExportSettings(expInfoSettings, xportForm.ExposeOptions);                    
                }
            }
        }

        #endregion

        #region IDocumentExporter Members

        /// <summary>
        /// Exports the results document.
        /// </summary>
        /// <param name="topLevelWindow">Top level window.</param>
        /// <param name="destFileName">Target file.</param>
        /// <param name="document">Document to export.</param>
        /// <param name="filterIndex">Export format.</param>
        public void ExportDocument(IWin32Window topLevelWindow, string destFileName, IDocument document, int filterIndex)
        {
            ResultsDocument resultsDoc = document as ResultsDocument;
            if (resultsDoc == null)
            {
                throw new IOException("Cannot export the supplied document, it is of the wrong type.");
            }
            DataSet resultsRootData = resultsDoc.RootData;
            // The filter index is cast without a range check, so it must line up with the position
            // in DocumentDescriptions and DocumentExtensions.
            DataSeriesExportTypeIndex target = (DataSeriesExportTypeIndex)filterIndex;
            this.ExportResultsData(topLevelWindow, destFileName, resultsRootData, document.File, target);
        }

        /// <summary>
        /// Determines whether this instance can export the specified document.
        /// </summary>
        /// <param name="document">Document to check.</param>
        /// <returns>
        /// 	<c>true</c> if this instance can export the specified document; otherwise, <c>false</c>.
        /// </returns>
        public bool CanExportDocument(IDocument document)
        {
            return document is ResultsDocument;
        }

        /// <summary>
        /// Gets the document_descriptions.
        /// </summary>
        /// <remarks>The description must conform to Windows Save Dialog file filter syntax.</remarks>
        /// <value>The document_descriptions.</value>
        public string[] DocumentDescriptions
        {
            // Positions here pair one to one with DocumentExtensions and with the export type
            // index; both CSV entries share the "csv" extension and differ only by position.
            get { return new string[] { "Comma Separated Values (CSV)", "Comma Separated Values, Compatible (CSV)", "Text File", "Excel document" }; }
        }

        /// <summary>
        /// Gets the document_extensions.
        /// </summary>
        /// <remarks>
        /// The result should be a set of file extensions, which is a subset of the Windows file wildcard '*.xxx' without the '*.'
        /// </remarks>
        /// <value>The document_extensions.</value>
        public string[] DocumentExtensions
        {
            // Same order as DocumentDescriptions; reordering either array changes which format a
            // filter index selects.
            get { return new string[] { "csv", "csv", "txt", "xls" }; }
        }

        public void ExportExperiment(IWin32Window topLevelWindow, string destFileName, DocumentRootReference rootReference, int filterIndex)
        {
            try
            {
                // An empty key fetches the root value; anything that is not a DataSet is treated
                // as having no results.
                DataSet resultsRootData = rootReference.GetValue("") as DataSet;
                if (resultsRootData == null)
                {
                    throw new DataSetException("No resultsData");
                }
                DataSeriesExportTypeIndex target = (DataSeriesExportTypeIndex)filterIndex;
                this.ExportResultsData(topLevelWindow, destFileName, resultsRootData, rootReference.File, target);
            }
            catch (DataSetException)
            {
                throw new IOException("Cannot export the supplied document, it contains no results data.");
            }
        }
        #endregion
    }
}
