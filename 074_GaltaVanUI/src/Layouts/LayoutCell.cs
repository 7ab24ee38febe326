using System.Windows.Forms;

namespace GaltaVan.UI.Layouts
{
	/// <summary>
	/// Cell of a LayoutRow: a control spanning one or more columns, with margins around it; the
	/// stretch (0 to 1) is how much of the cell's width beyond the control's own it takes.
	/// </summary>
	public class LayoutCell
	{
		private readonly Control control;
		private readonly int span;
		private readonly float stretch;
		private readonly Margins margins;

		public LayoutCell(Control control, int span, float stretch, Margins margins)
		{
			this.control = control;
			this.span = span < 1 ? 1 : span;
			this.stretch = stretch;
			this.margins = margins ?? new Margins();
		}

		public LayoutCell(Control control, int span, float stretch)
			: this(control, span, stretch, null)
		{
		}

		public LayoutCell(Control control)
			: this(control, 1, 0f, null)
		{
		}

		public Control Control { get { return control; } }
		public int Span { get { return span; } }
		public float Stretch { get { return stretch; } }
		public Margins Margins { get { return margins; } }
	}
}
