namespace GaltaVan.UI.Layouts
{
	/// <summary>
	/// How a GridFlowLayout places the children of one row: their vertical alignment within the row,
	/// and whether the row's last child stretches to the right margin.
	/// </summary>
	public class GridRow
	{
		private readonly VerticalAlignment alignment;
		private readonly bool fill;

		public GridRow(VerticalAlignment alignment, bool fill)
		{
			this.alignment = alignment;
			this.fill = fill;
		}

		public VerticalAlignment Alignment { get { return alignment; } }
		public bool Fill { get { return fill; } }
	}
}
