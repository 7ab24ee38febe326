/*
 * Integer codes 0 through 6, one for each group of axis properties, such as scaling, axis lines,
 * labels and ticks.
 */
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.UI.Design;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class AxisSubProperties
	{
		public const int DEFAULT = 0;
		public const int SCALING = 1;
		public const int QUANTITY_AND_UNIT = 2;
		public const int AXIS_LINES = 3;
		public const int AXIS_LABEL = 4;
		public const int TICKS = 5;
		public const int TICK_LABELS = 6;
	}
}
