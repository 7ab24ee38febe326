/*
 * Describes the rslt results-file format to the document framework, offering save for Experiment
 * documents only and export for none.
 */
using GaltaVan.Documents;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Installation;

namespace GaltaVan.LabAssistant.Experiments
{
	public class ExperimentFileWriter : IDocumentWriter
	{
		public GaltaVan.Documents.SourceFileInterface WriteDocument(IDocument document)
		{
			return null;
		}

		public string FilesDescription
		{
			get{return "Lab Assistant Results Files";}
		}
		
		public string Extension
		{
			get{return "rslt";}
		}
		
		public bool CanSaveDocument(GaltaVan.Documents.IDocument document)
		{
			// Exact type comparison, so subclasses of Experiment are refused.
			return document.GetType() == typeof(Experiment);
		}

		public bool CanExportDocument(GaltaVan.Documents.IDocument document)
		{
			return false;
		}
	}
}
