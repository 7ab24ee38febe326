/*
 * Wraps a named report source so a caller can paste its layout into the report and then get a
 * table handle for it. The layout graph is fetched from the generator once, at construction. print
 * pastes that graph and then asks the generator for a TableInterface bound to the same source
 * name.
 */
using GaltaVan.Core;
using GaltaVan.DataSets;
using GaltaVan.DataSetTypes;
using GaltaVan.Util;

using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.Report.Generator
{
	public class ElementSourceInterface
	{
		internal ReportGenerator generator;
		internal string sourceName;
		internal LayoutObject[] graph;

		internal ElementSourceInterface(ReportGenerator generator, string sourceName)
		{
			this.generator = generator;
			this.sourceName = sourceName;
			// Resolved once here, so later pastes reuse this array rather than asking the
			// generator again.
			this.graph = generator.getDisjointGraph(sourceName);
		}

		internal void pasteLayoutObject()
		{
			generator.pasteGraph(graph);
		}
	}

	public class TableSourceInterface : ElementSourceInterface
	{
		internal TableSourceInterface(ReportGenerator generator, string sourceName)
			: base(generator, sourceName)
		{
		}

		public TableInterface print()
		{
			// The graph cached at construction is pasted, not a freshly fetched one.
			pasteLayoutObject();

			TableInterface tableInterface = generator.getTableInterface(sourceName);
			return tableInterface;
		}
	}

	public class TableInterface : ElementInterface
	{
		private const int SCALE = 15;

		internal TableInterface(ReportGenerator generator, string sourceName,
			LayoutObject layoutObject, DataObject dataObject)
			: base(generator, sourceName, layoutObject, dataObject)
		{
		}
	}
}
