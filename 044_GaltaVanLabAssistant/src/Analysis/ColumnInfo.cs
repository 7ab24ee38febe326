/*
 * Holds a fixed pair of a text and an integer width, both set once by the constructor and
 * read-only afterwards.
 */
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Reports;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Analysis
{
	public class ColumnInfo
	{
		public readonly string Text;
		public readonly int Width;

		public ColumnInfo(string text, int width)
		{
			this.Text = text;
			this.Width = width;
		}
	}
}
