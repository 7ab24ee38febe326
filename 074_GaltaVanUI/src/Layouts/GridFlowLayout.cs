using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI.Layouts
{
	/// <summary>
	/// Places the visible children of its target control in a grid, in child order: along the rows
	/// (Horizontal flow, at most MaxColumns a row) or down the columns (Vertical flow, at most MaxRows
	/// a column). Each column is as wide as its widest child and each row as high as its highest,
	/// with the gaps between them and the margins around; rows and columns may share out the room
	/// left over, the last child of a filled row stretches to the right margin, and the target may
	/// be resized to the grid. It lays out again whenever the target does.
	/// </summary>
	public class GridFlowLayout : Layout
	{
		private GridRow[] rows = new GridRow[0];
		private GridColumn[] columns = new GridColumn[0];
		private FlowDirection flowDirection = FlowDirection.Horizontal;
		private VerticalAlignment verticalAlignment = VerticalAlignment.Top;
		private HorizontalAlignment horizontalAlignment = HorizontalAlignment.Left;
		private AutoResize autoResizeTarget = AutoResize.None;
		private int minColumns = 1, maxColumns, minRows = 1, maxRows;
		private int horizontalGap = 4, verticalGap = 4, horizontalMargin = 4, topMargin = 4, bottomMargin = 4;
		private bool fillRows, fillColumns, fixedWidth, fixedHeight, trimChildren;

		public GridFlowLayout()
		{
		}

		public GridFlowLayout(IContainer container)
		{
			container.Add(this);
		}

		public GridRow[] Rows
		{
			get { return rows; }
			set { rows = value ?? new GridRow[0]; relayout(); }
		}

		public GridColumn[] Columns
		{
			get { return columns; }
			set { columns = value ?? new GridColumn[0]; relayout(); }
		}

		/// <summary>Appends a row definition.</summary>
		public void addRow(GridRow row)
		{
			GridRow[] newRows = new GridRow[rows.Length + 1];
			rows.CopyTo(newRows, 0);
			newRows[rows.Length] = row;
			Rows = newRows;
		}

		/// <summary>Number of row definitions.</summary>
		public int getRowCount()
		{
			return rows.Length;
		}

		public FlowDirection FlowDirection { get { return flowDirection; } set { flowDirection = value; relayout(); } }
		/// <summary>Alignment of the children within rows that have no row definition.</summary>
		public VerticalAlignment VerticalAlignment { get { return verticalAlignment; } set { verticalAlignment = value; relayout(); } }
		/// <summary>Alignment of the children within columns that have no column definition.</summary>
		public HorizontalAlignment HorizontalAlignment { get { return horizontalAlignment; } set { horizontalAlignment = value; relayout(); } }
		public AutoResize AutoResizeTarget { get { return autoResizeTarget; } set { autoResizeTarget = value; relayout(); } }
		public int MinColumns { get { return minColumns; } set { minColumns = value; relayout(); } }
		/// <summary>Columns of a horizontal flow; 0 for as many as there are children.</summary>
		public int MaxColumns { get { return maxColumns; } set { maxColumns = value; relayout(); } }
		public int MinRows { get { return minRows; } set { minRows = value; relayout(); } }
		/// <summary>Rows of a vertical flow; 0 for as many as there are children.</summary>
		public int MaxRows { get { return maxRows; } set { maxRows = value; relayout(); } }
		public int HorizontalGap { get { return horizontalGap; } set { horizontalGap = value; relayout(); } }
		public int VerticalGap { get { return verticalGap; } set { verticalGap = value; relayout(); } }
		/// <summary>Margin at the left and at the right.</summary>
		public int HorizontalMargin { get { return horizontalMargin; } set { horizontalMargin = value; relayout(); } }
		public int TopMargin { get { return topMargin; } set { topMargin = value; relayout(); } }
		public int BottomMargin { get { return bottomMargin; } set { bottomMargin = value; relayout(); } }
		/// <summary>Rows share out the height left over.</summary>
		public bool FillRows { get { return fillRows; } set { fillRows = value; relayout(); } }
		/// <summary>Columns (those defined as filling, or all where none is) share out the width left over.</summary>
		public bool FillColumns { get { return fillColumns; } set { fillColumns = value; relayout(); } }
		/// <summary>All columns as wide as the widest.</summary>
		public bool FixedWidth { get { return fixedWidth; } set { fixedWidth = value; relayout(); } }
		/// <summary>All rows as high as the highest.</summary>
		public bool FixedHeight { get { return fixedHeight; } set { fixedHeight = value; relayout(); } }
		/// <summary>Children that can trim themselves to their contents do so before they are placed.</summary>
		public bool TrimChildren { get { return trimChildren; } set { trimChildren = value; relayout(); } }

		protected override void doLayout(Control target)
		{
			int n = 0;
			foreach (Control c in target.Controls)
				if (c.Visible || !target.Created)
					n++;
			Control[] children = new Control[n];
			n = 0;
			foreach (Control c in target.Controls)
				if (c.Visible || !target.Created)
					children[n++] = c;

			int colCount, rowCount;
			if (flowDirection == FlowDirection.Vertical)
			{
				rowCount = Math.Max(1, maxRows > 0 ? maxRows : Math.Max(minRows, n));
				colCount = Math.Max(Math.Max(1, minColumns), (n + rowCount - 1) / rowCount);
			}
			else
			{
				colCount = Math.Max(1, maxColumns > 0 ? maxColumns : Math.Max(minColumns, n));
				rowCount = Math.Max(Math.Max(1, minRows), (n + colCount - 1) / colCount);
			}
			if (rowCount < rows.Length)
				rowCount = rows.Length;

			int[] width = new int[colCount];
			int[] height = new int[rowCount];
			int[] colOf = new int[n], rowOf = new int[n];
			for (int i = 0; i < n; i++)
			{
				colOf[i] = flowDirection == FlowDirection.Vertical ? i / rowCount : i % colCount;
				rowOf[i] = flowDirection == FlowDirection.Vertical ? i % rowCount : i / colCount;
				if (trimChildren && children[i] is ITrimmableControl)
					((ITrimmableControl)children[i]).trim();
				width[colOf[i]] = Math.Max(width[colOf[i]], children[i].Width);
				height[rowOf[i]] = Math.Max(height[rowOf[i]], children[i].Height);
			}
			if (fixedWidth)
				fillAll(width, max(width));
			if (fixedHeight)
				fillAll(height, max(height));

			Rectangle area = target.DisplayRectangle;
			int innerLeft = area.Left + horizontalMargin;
			int innerRight = area.Right - horizontalMargin;
			int neededWidth = sum(width) + horizontalGap * (colCount - 1);
			int neededHeight = sum(height) + verticalGap * (rowCount - 1);

			if ((autoResizeTarget & AutoResize.Width) != 0)
			{
				target.Width += neededWidth + 2 * horizontalMargin - area.Width;
				area = target.DisplayRectangle;
				innerRight = area.Right - horizontalMargin;
			}
			if ((autoResizeTarget & AutoResize.Height) != 0)
			{
				target.Height += neededHeight + topMargin + bottomMargin - area.Height;
				area = target.DisplayRectangle;
			}
			if (fillColumns)
				share(width, innerRight - innerLeft - neededWidth, fillingColumns(colCount));
			if (fillRows)
				share(height, area.Height - topMargin - bottomMargin - neededHeight, null);

			int[] x = new int[colCount];
			int[] y = new int[rowCount];
			for (int c = 0, pos = innerLeft; c < colCount; pos += width[c] + horizontalGap, c++)
				x[c] = pos;
			for (int r = 0, pos = area.Top + topMargin; r < rowCount; pos += height[r] + verticalGap, r++)
				y[r] = pos;

			for (int i = 0; i < n; i++)
			{
				Control child = children[i];
				int c = colOf[i], r = rowOf[i];
				GridRow rowDef = r < rows.Length ? rows[r] : null;
				GridColumn colDef = c < columns.Length ? columns[c] : null;
				HorizontalAlignment hAlign = colDef != null ? colDef.Alignment : horizontalAlignment;
				VerticalAlignment vAlign = rowDef != null ? rowDef.Alignment : verticalAlignment;
				int w = child.Width, h = child.Height;
				int cx = x[c];
				if (hAlign == HorizontalAlignment.Center)
					cx += (width[c] - w) / 2;
				else if (hAlign == HorizontalAlignment.Right)
					cx += width[c] - w;
				bool lastInRow = i == n - 1 || rowOf[i + 1] != r || flowDirection == FlowDirection.Vertical && c == colCount - 1;
				if (rowDef != null && rowDef.Fill && lastInRow)
				{
					cx = x[c];
					w = Math.Max(0, innerRight - cx);
				}
				int cy = y[r];
				if (vAlign == VerticalAlignment.Center)
					cy += (height[r] - h) / 2;
				else if (vAlign == VerticalAlignment.Bottom)
					cy += height[r] - h;
				child.SetBounds(cx, cy, w, h);
			}
		}

		private bool[] fillingColumns(int colCount)
		{
			bool[] filling = new bool[colCount];
			bool any = false;
			for (int c = 0; c < colCount && c < columns.Length; c++)
				any |= filling[c] = columns[c] != null && columns[c].Fill;
			return any ? filling : null;
		}

		/// <summary>Shares extra out evenly among the chosen entries (all where none is chosen).</summary>
		private static void share(int[] sizes, int extra, bool[] chosen)
		{
			if (extra <= 0 || sizes.Length == 0)
				return;
			int count = 0;
			for (int i = 0; i < sizes.Length; i++)
				if (chosen == null || chosen[i])
					count++;
			for (int i = 0, k = 0; i < sizes.Length; i++)
			{
				if (chosen != null && !chosen[i])
					continue;
				int part = extra / count + (k < extra % count ? 1 : 0);
				sizes[i] += part;
				k++;
			}
		}

		private static int sum(int[] values)
		{
			int s = 0;
			foreach (int v in values)
				s += v;
			return s;
		}

		private static int max(int[] values)
		{
			int m = 0;
			foreach (int v in values)
				m = Math.Max(m, v);
			return m;
		}

		private static void fillAll(int[] values, int value)
		{
			for (int i = 0; i < values.Length; i++)
				values[i] = value;
		}
	}
}
