using System.Windows.Forms;

namespace GaltaVan.UI.Layouts
{
	/// <summary>
	/// How a GridFlowLayout places the children of one column: their horizontal alignment, and
	/// whether the column takes a share of the width left over when the layout fills its columns.
	/// </summary>
	public class GridColumn
	{
		private readonly HorizontalAlignment alignment;
		private readonly bool fill;

		public GridColumn(HorizontalAlignment alignment, bool fill)
		{
			this.alignment = alignment;
			this.fill = fill;
		}

		public HorizontalAlignment Alignment { get { return alignment; } }
		public bool Fill { get { return fill; } }
	}
}
