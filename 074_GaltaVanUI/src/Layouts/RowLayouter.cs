using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI.Layouts
{
	/// <summary>
	/// Places rows of cells in the columns of its targets, one row under the other. A column is as
	/// wide as the widest control (with its margins) of the cells that lie in it alone; cells that
	/// span columns take those columns' widths and the gaps between; the width left over goes to
	/// the columns by their stretch. A row is as high as its highest control; controls sit at the
	/// top of their cell and take the part of the spare cell width that their cell's stretch asks.
	/// </summary>
	public class RowLayouter
	{
		private readonly Dictionary<Control, List<LayoutRow>> targets = new Dictionary<Control, List<LayoutRow>>();
		private LayoutColumn[] columns = new LayoutColumn[0];
		private int horizontalGap = 4;
		private int verticalGap = 4;
		private int horizontalMargin = 4;
		private int verticalMargin = 4;
		private bool trimChildren;
		private bool layingOut;

		public int HorizontalGap { get { return horizontalGap; } set { horizontalGap = value; } }
		public int VerticalGap { get { return verticalGap; } set { verticalGap = value; } }
		public int HorizontalMargin { get { return horizontalMargin; } set { horizontalMargin = value; } }
		public int VerticalMargin { get { return verticalMargin; } set { verticalMargin = value; } }
		/// <summary>Controls that can trim themselves to their contents do so before they are placed.</summary>
		public bool TrimChildren { get { return trimChildren; } set { trimChildren = value; } }

		public void SetColumns(params LayoutColumn[] columns)
		{
			this.columns = columns ?? new LayoutColumn[0];
		}

		/// <summary>Lays out the target's rows each time the target lays out.</summary>
		public void AddTarget(Control target)
		{
			if (targets.ContainsKey(target))
				return;
			targets.Add(target, new List<LayoutRow>());
			target.Layout += new LayoutEventHandler(target_Layout);
		}

		/// <summary>Forgets the target and its rows.</summary>
		public void RemoveTarget(Control target)
		{
			List<LayoutRow> rows;
			if (!targets.TryGetValue(target, out rows))
				return;
			// Its rows' controls leave it too; the rows added again bring theirs back.
			foreach (LayoutRow row in rows)
				foreach (LayoutCell cell in row.GetCells())
					if (cell.Control != null && cell.Control.Parent == target)
						target.Controls.Remove(cell.Control);
			targets.Remove(target);
			target.Layout -= new LayoutEventHandler(target_Layout);
		}

		public void AddRow(Control target, LayoutRow row)
		{
			AddTarget(target);
			targets[target].Add(row);
			// The row's controls are the target's children (the rows' owners make them and give
			// them no parent) while the row is one of the target's.
			foreach (LayoutCell cell in row.GetCells())
				if (cell.Control != null && cell.Control.Parent == null)
					target.Controls.Add(cell.Control);
			target.PerformLayout();
		}

		private void target_Layout(object sender, LayoutEventArgs e)
		{
			layout((Control)sender);
		}

		/// <summary>Places the target's rows now.</summary>
		public void layout(Control target)
		{
			List<LayoutRow> rows;
			if (layingOut || !targets.TryGetValue(target, out rows))
				return;
			layingOut = true;
			try
			{
				doLayout(target, rows);
			}
			finally
			{
				layingOut = false;
			}
		}

		private int cellWidth(LayoutCell cell)
		{
			return cell.Control == null ? 0 : cell.Control.Width + cell.Margins.left + cell.Margins.right;
		}

		private void doLayout(Control target, List<LayoutRow> rows)
		{
			int count = columns.Length;
			foreach (LayoutRow row in rows)
			{
				int n = 0;
				foreach (LayoutCell cell in row.GetCells())
				{
					if (trimChildren && cell.Control is ITrimmableControl)
						((ITrimmableControl)cell.Control).trim();
					n += cell.Span;
				}
				count = Math.Max(count, n);
			}
			int[] widths = new int[count];
			foreach (LayoutRow row in rows)
			{
				int col = 0;
				foreach (LayoutCell cell in row.GetCells())
				{
					if (cell.Span == 1)
						widths[col] = Math.Max(widths[col], cellWidth(cell));
					col += cell.Span;
				}
			}
			Rectangle area = target.DisplayRectangle;
			int needed = horizontalGap * Math.Max(0, count - 1);
			foreach (int w in widths)
				needed += w;
			int extra = area.Width - 2 * horizontalMargin - needed;
			float total = 0;
			for (int c = 0; c < count && c < columns.Length; c++)
				total += columns[c].Stretch;
			if (extra > 0 && total > 0)
			{
				int given = 0, last = -1;
				for (int c = 0; c < count && c < columns.Length; c++)
				{
					if (columns[c].Stretch <= 0)
						continue;
					int part = (int)(extra * columns[c].Stretch / total);
					widths[c] += part;
					given += part;
					last = c;
				}
				widths[last] += extra - given;
			}
			int[] x = new int[count + 1];
			x[0] = area.Left + horizontalMargin;
			for (int c = 0; c < count; c++)
				x[c + 1] = x[c] + widths[c] + horizontalGap;

			int y = area.Top + verticalMargin;
			foreach (LayoutRow row in rows)
			{
				int height = 0;
				int col = 0;
				foreach (LayoutCell cell in row.GetCells())
				{
					Control control = cell.Control;
					int end = Math.Min(count, col + cell.Span);
					if (control != null)
					{
						Margins m = cell.Margins;
						int available = x[end] - horizontalGap - x[col] - m.left - m.right;
						int width = control.Width + (int)Math.Max(0, (available - control.Width) * cell.Stretch);
						control.SetBounds(x[col] + m.left, y + m.top, width, control.Height);
						height = Math.Max(height, control.Height + m.top + m.bottom);
					}
					col = end;
				}
				y += height + verticalGap;
			}
		}
	}
}
