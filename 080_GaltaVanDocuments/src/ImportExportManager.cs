using System;
using System.Collections;

namespace GaltaVan.Documents
{
	/// <summary>
	/// Keeps the registered document exporters and finds those that export a document.
	/// </summary>
	public static class ImportExportManager
	{
		private static readonly ArrayList exporters = new ArrayList();

		/// <summary>Registers an exporter by its type, which needs a constructor without arguments.</summary>
		public static void RegisterExporter(Type exporterType)
		{
			IDocumentExporter exporter = (IDocumentExporter) Activator.CreateInstance(exporterType);
			lock (exporters)
				exporters.Add(exporter);
		}

		public static IDocumentExporter[] GetExportersFor(IDocument document)
		{
			ArrayList result = new ArrayList();
			lock (exporters)
			{
				foreach (IDocumentExporter exporter in exporters)
				{
					if (exporter.CanExportDocument(document))
						result.Add(exporter);
				}
			}
			return (IDocumentExporter[]) result.ToArray(typeof(IDocumentExporter));
		}

		public static bool HasExporterFor(IDocument document)
		{
			return GetExportersFor(document).Length > 0;
		}
	}
}
