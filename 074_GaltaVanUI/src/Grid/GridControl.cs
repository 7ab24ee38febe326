/*
 * Draws and edits a scrolling grid over a matrix that it listens to. Size changes from the matrix
 * and format provider go through matrixSizeChanged, which recomputes the scroll bars, follows the
 * bottom row and repaints; header, data and format changes only repaint. The view is kept as
 * topRow and leftColumn, which setTopLeft clamps and mirrors into the scroll bars. Editing asks
 * the matrix for the cell with startEdit in beginEdit and hands the result back with endEdit in
 * finishEdit, so each startEdit is paired with one endEdit. startUpdate and endUpdate hold back
 * sizing and painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using GaltaVan.Util;

namespace GaltaVan.UI
{
	/// <summary>
	/// A grid of cells over an <see cref="IGridMatrix"/>: draws the matrix's headers and cells in
	/// the formats that its <see cref="IGridFormatProvider"/> gives (the matrix itself where it is
	/// one), follows the matrix's changes, and hands the user's edits back to it. A click selects a
	/// cell; a double click (a click with OneClickEdit), F2, Enter or typing edits it, and Enter (moving
	/// down), Tab (moving on) or leaving the cell ends the edit. A check cell toggles when clicked. The grid is the default
	/// properties provider of its formats.
	/// </summary>
	public class GridControl : BorderedControl, IDefaultGridPropertiesProvider
	{
		/// <summary>The position of a cell; not Valid where no cell is meant.</summary>
		public struct CellReference
		{
			/// <summary>
			/// Valid needs both coordinates to be non-negative, so (3, -1) is just as invalid as
			/// (-1, -1).
			/// </summary>
			public static readonly CellReference Invalid = new CellReference(-1, -1);

			private readonly int x;
			private readonly int y;

			public CellReference(int x, int y)
			{
				this.x = x;
				this.y = y;
			}

			public int X { get { return x; } }
			public int Y { get { return y; } }
			public bool Valid { get { return x >= 0 && y >= 0; } }
		}

		/// <summary>
		/// Forwards matrix and format notifications to the grid. Every range is ignored, and the
		/// whole control is repainted. There are two instances so that each can be removed from its
		/// own source.
		/// </summary>
		private sealed class Listener : IMatrixListener
		{
			private readonly GridControl owner;

			internal Listener(GridControl owner)
			{
				this.owner = owner;
			}

			public void sizeChanged() { owner.matrixSizeChanged(); }
			public void rowHeaderChanged(int startRow, int nRows) { owner.Invalidate(); }
			public void columnHeaderChanged(int startColumn, int nColumns) { owner.Invalidate(); }
			public void dataChanged(int startRow, int startColumn, int nRows, int nColumns) { owner.Invalidate(); }
		}

		/// <summary>
		/// Null when no matrix is shown; painting, trimming and most input then do nothing.
		/// </summary>
		private IGridMatrix matrix;
		private IGridFormatProvider formatProvider;
		private readonly Listener dataListener;
		private readonly Listener formatListener;
		private readonly VScrollBar vScroll = new VScrollBar();
		private readonly HScrollBar hScroll = new HScrollBar();
		private readonly TextBox textEditor = new TextBox();
		/// <summary>
		/// Per-column widths found by trim and trimColumnHeaders. They are used only where the
		/// format provider gives no positive width, and they are cleared when the matrix changes.
		/// </summary>
		private readonly Dictionary<int, int> fittedWidths = new Dictionary<int, int>();
		private ICustomCellEditor customEditor;
		private IGridCell editCell;
		/// <summary>
		/// Valid exactly while an edit is under way. beginEdit refuses to start a second edit, and
		/// endEditing returns at once when no edit is open.
		/// </summary>
		private CellReference editPos = CellReference.Invalid;
		private CellReference selected = CellReference.Invalid;
		private int topRow;
		private int leftColumn;
		/// <summary>
		/// The nesting depth of startUpdate. While it is above 0, matrixSizeChanged and paintCells
		/// return without work.
		/// </summary>
		private int updateCount;
		private int defaultColWidth = 80;
		private int defaultRowHeight = 18;
		private int rowHeaderWidth = 40;
		private int columnHeaderHeight = 18;
		private bool oneClickEdit;
		private bool followBottomRow;
		private bool useRelativeTime;
		private double? relativeTimeOrigin;
		private ScrollBarVisible horizontalVisible = ScrollBarVisible.Automatic;
		private ScrollBarVisible verticalVisible = ScrollBarVisible.Automatic;
		/// <summary>
		/// The pens and brushes below are exposed through the properties at the end, as the default
		/// properties that the format provider gets from the grid.
		/// </summary>
		private Pen defaultBrdr = SystemPens.ControlDark;
		private Pen intermediateCellBrdr = SystemPens.ControlLight;
		private Brush defaultCellPattern = SystemBrushes.Window;
		private Brush outsideCellPattern = SystemBrushes.AppWorkspace;
		private Brush intermediateCellPattern = SystemBrushes.Info;

		/// <summary>Raised when the top row or the left column shown changes.</summary>
		public event EventHandler TopLeftChanged;

		public GridControl()
		{
			dataListener = new Listener(this);
			formatListener = new Listener(this);
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
				| ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.UserPaint, true);
			BackColor = SystemColors.Window;
			vScroll.Dock = DockStyle.Right;
			hScroll.Dock = DockStyle.Bottom;
			// A scroll bar move feeds setTopLeft. setTopLeft writes a scroll bar value only when
			// it differs from the current one, so the two never call each other in a loop.
			vScroll.ValueChanged += delegate { setTopLeft(vScroll.Value, leftColumn); };
			hScroll.ValueChanged += delegate { setTopLeft(topRow, hScroll.Value); };
			textEditor.BorderStyle = System.Windows.Forms.BorderStyle.None;
			textEditor.Visible = false;
			// The text box stays hidden and disabled except during a text edit; finishEdit
			// explains why it is disabled.
			textEditor.Enabled = false;
			textEditor.KeyDown += textEditor_KeyDown;
			// Leaving the text box saves the text edit. A custom editor has its own LostFocus
			// handler instead.
			textEditor.LostFocus += delegate { if (editPos.Valid && customEditor == null) endEditing(true); };
			Controls.Add(textEditor);
			Controls.Add(vScroll);
			Controls.Add(hScroll);
		}

		// ------------------------------------------------------------------ matrix

		/// <summary>Shows the matrix (null for none); it gives the formats too where it is an IGridFormatProvider.</summary>
		public void setMatrix(IGridMatrix matrix)
		{
			// The open edit is closed unsaved before the matrix is replaced, because finishEdit
			// calls endEdit on the current matrix.
			endEditing(false);
			if (this.matrix != null)
				this.matrix.RemoveMatrixListener(dataListener);
			this.matrix = matrix;
			// A matrix that is not an IGridFormatProvider yields null here, which removes any
			// earlier format provider.
			setFormatProvider(matrix as IGridFormatProvider);
			fittedWidths.Clear();
			selected = CellReference.Invalid;
			topRow = leftColumn = 0;
			if (matrix != null)
				matrix.AddMatrixListener(dataListener);
			// Recomputes the scroll bars for the new size and repaints.
			matrixSizeChanged();
		}

		public IGridMatrix getMatrix()
		{
			return matrix;
		}

		public void setFormatProvider(IGridFormatProvider provider)
		{
			if (formatProvider != null)
				formatProvider.RemoveFormatListener(formatListener);
			formatProvider = provider;
			if (provider != null)
			{
				// The grid becomes the default properties provider before it starts listening for
				// format changes.
				provider.setDefaultFormatProvider(this);
				provider.AddFormatListener(formatListener);
			}
			Invalidate();
		}

		/// <summary>Holds back drawing until the matching endUpdate.</summary>
		public void startUpdate()
		{
			updateCount++;
		}

		public void endUpdate()
		{
			// An endUpdate without a matching startUpdate is ignored. Only the outermost endUpdate
			// refreshes: after two startUpdate calls, the second endUpdate brings the count to 0
			// and calls matrixSizeChanged.
			if (updateCount > 0 && --updateCount == 0)
				matrixSizeChanged();
		}

		private SizeI matrixSize()
		{
			if (matrix == null)
				return new SizeI(0, 0);
			// The matrix is locked only around getSize, and the finally block unlocks it even when
			// getSize throws.
			matrix.Lock();
			try
			{
				return matrix.getSize();
			}
			finally
			{
				matrix.Unlock();
			}
		}

		/// <summary>Rows shown: the matrix's, and an empty one to type in where it expands vertically.</summary>
		private int rowCount
		{
			// For example, a 10-row matrix that expands vertically shows 11 rows; paintCells gives
			// the extra row the header "*" and no cell.
			get { return matrixSize().Height + (matrix != null && matrix.getExpandVertically() ? 1 : 0); }
		}

		private int columnCount
		{
			get { return matrixSize().Width + (matrix != null && matrix.getExpandHorizontally() ? 1 : 0); }
		}

		private void matrixSizeChanged()
		{
			if (updateCount > 0)
				return;
			updateScrollBars();
			if (followBottomRow)
				setTopLeft(Math.Max(0, rowCount - visibleRows()), leftColumn);
			Invalidate();
		}

		// ------------------------------------------------------------------ sizes

		public int DefaultColWidth
		{
			get { return defaultColWidth; }
			set { defaultColWidth = value; matrixSizeChanged(); }
		}

		public int DefaultRowHeight
		{
			get { return defaultRowHeight; }
			// The column header is kept at least as tall as a row.
			set { defaultRowHeight = value; columnHeaderHeight = Math.Max(columnHeaderHeight, value); matrixSizeChanged(); }
		}

		public int RowHeaderWidth
		{
			get { return rowHeaderWidth; }
			set { rowHeaderWidth = value; Invalidate(); }
		}

		public bool OneClickEdit
		{
			get { return oneClickEdit; }
			set { oneClickEdit = value; }
		}

		/// <summary>Keeps the last row in view as rows are added.</summary>
		public bool FollowBottomRow
		{
			get { return followBottomRow; }
			set { followBottomRow = value; matrixSizeChanged(); }
		}

		public ScrollBarVisible HorizontalVisible
		{
			get { return horizontalVisible; }
			set { horizontalVisible = value; updateScrollBars(); }
		}

		public ScrollBarVisible VerticalVisible
		{
			get { return verticalVisible; }
			set { verticalVisible = value; updateScrollBars(); }
		}

		/// <summary>Whether time columns show their times from RelativeTimeOrigin (while it is set).</summary>
		public bool UseRelativeTime
		{
			get { return useRelativeTime; }
			set { useRelativeTime = value; Invalidate(); }
		}

		/// <summary>The absolute time (seconds) that relative times are counted from; null for none.</summary>
		public double? RelativeTimeOrigin
		{
			get { return relativeTimeOrigin; }
			set { relativeTimeOrigin = value; Invalidate(); }
		}

		public bool UsingRelativeTime
		{
			get { return useRelativeTime && relativeTimeOrigin.HasValue; }
		}

		public int TopRow
		{
			get { return topRow; }
			set { setTopLeft(value, leftColumn); }
		}

		public int LeftColumn
		{
			get { return leftColumn; }
			set { setTopLeft(topRow, value); }
		}

		private void setTopLeft(int top, int left)
		{
			// Clamps the view to the index range 0 to count - 1. With 11 rows, a top of 100
			// becomes 10 and -5 becomes 0, and with no rows the top stays 0.
			top = Math.Max(0, Math.Min(top, Math.Max(0, rowCount - 1)));
			left = Math.Max(0, Math.Min(left, Math.Max(0, columnCount - 1)));
			if (top == topRow && left == leftColumn)
				return;
			// The open edit is saved first, because its editor sits at the cell's old place on
			// screen.
			endEditing(true);
			topRow = top;
			leftColumn = left;
			// A scroll bar is written only when the value is within its Maximum, which avoids an
			// out-of-range error, and only when the value differs, which avoids re-entering
			// through ValueChanged.
			if (vScroll.Maximum >= top && vScroll.Value != top)
				vScroll.Value = top;
			if (hScroll.Maximum >= left && hScroll.Value != left)
				hScroll.Value = left;
			Invalidate();
			// The handler is copied to a local so the null check and the call see the same
			// delegate.
			EventHandler handler = TopLeftChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		public int columnWidth(int x)
		{
			// The provider's width is used only for matrix columns; the extra expansion column and
			// non-positive widths fall back to the fitted width, then to the default. A provider
			// width of 80.2 gives 81.
			float width = formatProvider != null && x < matrixSize().Width ? formatProvider.columnWidthAt(x) : -1;
			if (width > 0)
				return (int)Math.Ceiling(width);
			int fitted;
			return fittedWidths.TryGetValue(x, out fitted) ? fitted : defaultColWidth;
		}

		public int rowHeight(int y)
		{
			// Unlike columns, rows have no fitted heights; any height that is not positive gives
			// defaultRowHeight.
			float height = formatProvider != null && y < matrixSize().Height ? formatProvider.rowHeightAt(y) : -1;
			return height > 0 ? (int)Math.Ceiling(height) : defaultRowHeight;
		}

		private Rectangle cellArea
		{
			get
			{
				// The cell area is what remains right of the row headers and below the column
				// headers once visible scroll bars are taken off. It is clamped to a zero size
				// when the control is smaller.
				Rectangle inner = DisplayRectangle;
				int width = inner.Width - (vScroll.Visible ? vScroll.Width : 0);
				int height = inner.Height - (hScroll.Visible ? hScroll.Height : 0);
				return new Rectangle(inner.Left + rowHeaderWidth, inner.Top + columnHeaderHeight,
					Math.Max(0, width - rowHeaderWidth), Math.Max(0, height - columnHeaderHeight));
			}
		}

		private int visibleRows()
		{
			int n = 0;
			// Counts rows from topRow while their top edge still lies inside the area, so a partly
			// shown last row counts too. With a height of 50 and rows of 18, the tops fall at 0,
			// 18 and 36, giving 3 rows. The result is never below 1.
			for (int y = topRow, h = 0; y < rowCount && h < cellArea.Height; y++, n++)
				h += rowHeight(y);
			return Math.Max(1, n);
		}

		private void updateScrollBars()
		{
			int rows = rowCount, columns = columnCount;
			// The vertical range runs over row indices, and one page is the rows currently in
			// view.
			vScroll.Maximum = Math.Max(0, rows - 1);
			vScroll.LargeChange = Math.Max(1, visibleRows());
			hScroll.Maximum = Math.Max(0, columns - 1);
			// Automatic shows a bar only when the whole content, headers included, is larger than
			// the display rectangle.
			vScroll.Visible = verticalVisible == ScrollBarVisible.Always
				|| (verticalVisible == ScrollBarVisible.Automatic && contentHeight() > DisplayRectangle.Height);
			hScroll.Visible = horizontalVisible == ScrollBarVisible.Always
				|| (horizontalVisible == ScrollBarVisible.Automatic && contentWidth() > DisplayRectangle.Width);
		}

		private int contentWidth()
		{
			// The width covers the row header and every column, including the expansion column.
			int width = rowHeaderWidth;
			for (int x = 0; x < columnCount; x++)
				width += columnWidth(x);
			return width;
		}

		private int contentHeight()
		{
			int height = columnHeaderHeight;
			for (int y = 0; y < rowCount; y++)
				height += rowHeight(y);
			return height;
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			updateScrollBars();
		}

		// ------------------------------------------------------------------ trimming

		/// <summary>Makes the header row tall, and each column wide, enough for the column headers.</summary>
		public void trimColumnHeaders()
		{
			if (matrix == null)
				return;
			using (Graphics g = CreateGraphics())
			{
				// The header height is never below defaultRowHeight. Each header text gets 4
				// pixels of height and 6 of width as padding.
				int height = defaultRowHeight;
				for (int x = 0; x < matrixSize().Width; x++)
				{
					Size size = Size.Ceiling(g.MeasureString(headerText(matrix.ColHeaderAt(x)), Font));
					height = Math.Max(height, size.Height + 4);
					fitWidth(x, size.Width + 6);
				}
				// The tallest header text sets the height of the header row.
				columnHeaderHeight = height;
			}
			matrixSizeChanged();
		}

		/// <summary>Makes each column wide enough for its cells.</summary>
		public void trim()
		{
			if (matrix == null)
				return;
			using (Graphics g = CreateGraphics())
			{
				SizeI size = matrixSize();
				for (int x = 0; x < size.Width; x++)
					for (int y = 0; y < size.Height; y++)
						fitWidth(x, (int)Math.Ceiling(g.MeasureString(cellText(x, y, matrix.elementAt(x, y)), cellFont(x, y)).Width) + 6);
			}
			matrixSizeChanged();
		}

		private void fitWidth(int x, int width)
		{
			// A width only ever grows: it takes the larger of the measured width and the current
			// one. With the default of 80 and a measured width of 60, 80 is stored.
			fittedWidths[x] = Math.Max(width, columnWidth(x));
		}

		/// <summary>Sizes the control to its content in the directions given.</summary>
		public void Trim(TrimDirection direction)
		{
			if ((direction & TrimDirection.Horizontal) != 0)
				Width = contentWidth() + Width - DisplayRectangle.Width + (vScroll.Visible ? vScroll.Width : 0);
			if ((direction & TrimDirection.Vertical) != 0)
				Height = contentHeight() + Height - DisplayRectangle.Height + (hScroll.Visible ? hScroll.Height : 0);
		}

		// ------------------------------------------------------------------ drawing

		private static string headerText(RichString text)
		{
			// A null header shows as an empty string.
			return text == null ? "" : text.PlainText;
		}

		private ICellFormat cellFormat(int x, int y, bool editing)
		{
			if (formatProvider == null)
				return null;
			// An edit uses the provider's edit format, which can differ from the display format,
			// for example in font or parse prefix.
			return editing ? formatProvider.cellEditFormatAt(x, y) : formatProvider.cellFormatAt(x, y);
		}

		private Font cellFont(int x, int y)
		{
			ICellFormat format = cellFormat(x, y, false);
			return format != null && format.getFont() != null ? format.getFont() : Font;
		}

		/// <summary>The text of a cell as the grid shows it, in the format of its cell format.</summary>
		public string cellText(int x, int y, IGridCell cell)
		{
			// Null cells and null data show as empty text, and so do check cells, since drawCell
			// draws those as boxes.
			if (cell == null || cell.getData() == null)
				return "";
			object data = cell.getData();
			ICellFormat format = cellFormat(x, y, false);
			string formatStr = format != null ? format.getFormatStr() : null;
			switch (cell.getType())
			{
				case CellType.DOUBLE:
					return NumberConvert.DoubleToString(toDouble(data), formatStr);
				case CellType.TIME:
					{
						double t = toDouble(data);
						if (double.IsNaN(t))
							return "";
						// A relative time is the offset from the origin, printed with "0.###"
						// unless a format string is given. A time of 100.5 with origin 100 shows
						// "0.5".
						if (UsingRelativeTime)
							return NumberConvert.DoubleToString(t - relativeTimeOrigin.Value, string.IsNullOrEmpty(formatStr) ? "0.###" : formatStr);
						TimeFormat timeFormat = format != null ? format.getTimeFormat() : null;
						// Without a time format, the raw data is printed in the current culture.
						return timeFormat != null ? TimeConvert.DoubleAbsTimeToString(t, timeFormat)
							: Convert.ToString(data, CultureInfo.CurrentCulture);
					}
				case CellType.BOOLEAN:
					return "";
				default:
					// A CDouble in a cell of any other type is still printed as a number with the
					// format string.
					return data is CDouble ? NumberConvert.DoubleToString(toDouble(data), formatStr) : Convert.ToString(data, CultureInfo.CurrentCulture);
			}
		}

		private static double toDouble(object data)
		{
			CDouble cd = data as CDouble;
			if (cd != null)
				return cd.doubleValue();
			// Data that is neither a CDouble nor IConvertible gives NaN.
			return data is IConvertible ? Convert.ToDouble(data, CultureInfo.InvariantCulture) : double.NaN;
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			paintCells(e.Graphics);
			// The cells are painted before base.OnPaint, so Paint event handlers draw over them.
			base.OnPaint(e);
		}

		private void paintCells(Graphics g)
		{
			if (updateCount > 0)
				return;
			Rectangle area = cellArea;
			// The whole cell area is filled with the outside pattern first, so it shows wherever
			// the columns or rows stop short of the edge.
			g.FillRectangle(outsideCellPattern, area);
			if (matrix == null)
				return;
			// rowCount and columnCount take the lock themselves through matrixSize, so they are
			// read before the lock is taken.
			int rows = rowCount, columns = columnCount;
			matrix.Lock();
			try
			{
				SizeI size = matrix.getSize();
				// Columns are drawn while their left edge is still inside the area, so the last
				// one may be clipped.
				for (int x = leftColumn, left = area.Left; x < columns && left < area.Right; left += columnWidth(x), x++)
				{
					Rectangle header = new Rectangle(left, area.Top - columnHeaderHeight, columnWidth(x), columnHeaderHeight);
					// The expansion column gets an empty header.
					drawHeader(g, header, x < size.Width ? headerText(matrix.ColHeaderAt(x)) : "");
				}
				for (int y = topRow, top = area.Top; y < rows && top < area.Bottom; top += rowHeight(y), y++)
				{
					drawHeader(g, new Rectangle(area.Left - rowHeaderWidth, top, rowHeaderWidth, rowHeight(y)),
						y < size.Height ? headerText(matrix.RowHeaderAt(y)) : "*");
					for (int x = leftColumn, left = area.Left; x < columns && left < area.Right; left += columnWidth(x), x++)
					{
						Rectangle rect = new Rectangle(left, top, columnWidth(x), rowHeight(y));
						// Cells of the expansion row or column are drawn as null cells, which
						// gives the pattern, borders and empty text.
						IGridCell cell = x < size.Width && y < size.Height ? matrix.elementAt(x, y) : null;
						drawCell(g, rect, x, y, cell);
					}
				}
			}
			finally
			{
				matrix.Unlock();
			}
		}

		private void drawHeader(Graphics g, Rectangle rect, string text)
		{
			g.FillRectangle(SystemBrushes.Control, rect);
			// One pixel is taken off each side because DrawRectangle covers width + 1 pixels.
			g.DrawRectangle(SystemPens.ControlDark, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
			using (StringFormat sf = new StringFormat())
			{
				sf.Alignment = StringAlignment.Center;
				sf.LineAlignment = StringAlignment.Center;
				g.DrawString(text, Font, SystemBrushes.ControlText, rect, sf);
			}
		}

		private void drawCell(Graphics g, Rectangle rect, int x, int y, IGridCell cell)
		{
			ICellFormat format = cellFormat(x, y, false);
			Brush pattern = format != null && format.getPattern() != null ? format.getPattern() : defaultCellPattern;
			g.FillRectangle(pattern, rect);
			// A custom cell is painted by the matrix only if the matrix is an
			// ICustomGridCellProvider; otherwise it falls through to the text branch.
			if (cell != null && cell.getType() == CellType.Custom && matrix is ICustomGridCellProvider)
				((ICustomGridCellProvider)matrix).Paint(g, cell, rect);
			else if (cell != null && cell.getType() == CellType.BOOLEAN)
			{
				CBoolean value = cell.getData() as CBoolean;
				// The box is a centred 13-by-13 square. Data that is not a CBoolean gives an
				// inactive box.
				Rectangle box = new Rectangle(rect.X + (rect.Width - 13) / 2, rect.Y + (rect.Height - 13) / 2, 13, 13);
				ControlPaint.DrawCheckBox(g, box, value == null ? ButtonState.Inactive
					: value.booleanValue() ? ButtonState.Checked : ButtonState.Normal);
			}
			else
			{
				// Transparent stands for no colour, so the control's ForeColor is used then.
				Color color = format != null && format.getTextColor() != Color.Transparent ? format.getTextColor() : ForeColor;
				using (Brush brush = new SolidBrush(color))
				using (StringFormat sf = format != null && format.StringDrawFormat != null
					? (StringFormat)format.StringDrawFormat.Clone() : new StringFormat())
				{
					// Numbers and times are right-aligned unless the format brings its own
					// StringFormat.
					if (cell != null && (cell.getType() == CellType.DOUBLE || cell.getType() == CellType.TIME)
						&& (format == null || format.StringDrawFormat == null))
						sf.Alignment = StringAlignment.Far;
					sf.LineAlignment = StringAlignment.Center;
					sf.FormatFlags |= StringFormatFlags.NoWrap;
					g.DrawString(cellText(x, y, cell), cellFont(x, y), brush, rect, sf);
				}
			}
			Pen right = format != null ? format.getBorder(BorderSide.RIGHT) : null;
			Pen bottom = format != null ? format.getBorder(BorderSide.DOWN) : null;
			// Each cell draws only its right and bottom borders; its left and top come from the
			// neighbouring cells or the headers.
			g.DrawLine(right ?? defaultBrdr, rect.Right - 1, rect.Top, rect.Right - 1, rect.Bottom - 1);
			g.DrawLine(bottom ?? defaultBrdr, rect.Left, rect.Bottom - 1, rect.Right - 1, rect.Bottom - 1);
			// Marks the selected cell with an outline inside its bounds.
			if (selected.X == x && selected.Y == y)
				g.DrawRectangle(SystemPens.Highlight, rect.X, rect.Y, rect.Width - 2, rect.Height - 2);
		}

		// ------------------------------------------------------------------ selection and editing

		/// <summary>The cell at a point of the control; Invalid outside the cells.</summary>
		public CellReference cellAt(Point p)
		{
			Rectangle area = cellArea;
			if (!area.Contains(p))
				return CellReference.Invalid;
			int cx = -1, cy = -1;
			// Scans the columns and rows in view until the point is passed. A point right of the
			// last column or below the last row leaves cx or cy at -1 and gives Invalid.
			for (int x = leftColumn, left = area.Left; x < columnCount && left <= p.X; left += columnWidth(x), x++)
				if (p.X < left + columnWidth(x))
					cx = x;
			for (int y = topRow, top = area.Top; y < rowCount && top <= p.Y; top += rowHeight(y), y++)
				if (p.Y < top + rowHeight(y))
					cy = y;
			return cx >= 0 && cy >= 0 ? new CellReference(cx, cy) : CellReference.Invalid;
		}

		/// <summary>The bounds of a cell in the control; empty where it is not in view.</summary>
		public Rectangle cellBounds(int cx, int cy)
		{
			Rectangle area = cellArea;
			// Only cells left of or above the view give Empty. For a cell past the right or
			// bottom, the rectangle lies beyond the cell area.
			if (cx < leftColumn || cy < topRow)
				return Rectangle.Empty;
			int left = area.Left, top = area.Top;
			for (int x = leftColumn; x < cx; x++)
				left += columnWidth(x);
			for (int y = topRow; y < cy; y++)
				top += rowHeight(y);
			return new Rectangle(left, top, columnWidth(cx), rowHeight(cy));
		}

		public CellReference getSelectedCellPosition()
		{
			return selected;
		}

		public void setSelectedCellPosition(int x, int y)
		{
			// Any open edit is saved before the selection moves.
			endEditing(true);
			selected = new CellReference(x, y);
			Invalidate();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// The grid takes focus so that the keys which follow reach it.
			Focus();
			CellReference cell = cellAt(e.Location);
			if (!cell.Valid)
				return;
			// A second click on the cell already selected begins an edit, just as OneClickEdit
			// does on the first click.
			bool again = cell.X == selected.X && cell.Y == selected.Y;
			setSelectedCellPosition(cell.X, cell.Y);
			// Check cells start an edit on every left click, and beginEdit toggles them at once.
			if (e.Button == MouseButtons.Left && (oneClickEdit || again || isBoolean(cell)))
				beginEdit(null);
		}

		protected override void OnMouseDoubleClick(MouseEventArgs e)
		{
			base.OnMouseDoubleClick(e);
			// Check cells are left out because each mouse down already toggles them. An edit the
			// second click started is not begun twice.
			if (selected.Valid && !editPos.Valid && !isBoolean(selected))
				beginEdit(null);
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			base.OnMouseWheel(e);
			// Each wheel event scrolls three rows, whatever its delta size; a positive delta
			// scrolls up.
			TopRow = topRow - Math.Sign(e.Delta) * 3;
		}

		protected override bool IsInputKey(Keys keyData)
		{
			// The arrow keys count as input keys so they reach OnKeyDown instead of moving focus
			// to another control.
			switch (keyData & Keys.KeyCode)
			{
				case Keys.Up:
				case Keys.Down:
				case Keys.Left:
				case Keys.Right:
					return true;
			}
			return base.IsInputKey(keyData);
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (!selected.Valid)
				return;
			int x = selected.X, y = selected.Y;
			// An arrow moves the selection one cell. F2 and Enter start an edit. Other keys are
			// left alone, and typed characters are handled in OnKeyPress.
			switch (e.KeyCode)
			{
				case Keys.Up: y--; break;
				case Keys.Down: y++; break;
				case Keys.Left: x--; break;
				case Keys.Right: x++; break;
				case Keys.F2:
				case Keys.Enter:
					beginEdit(null);
					e.Handled = true;
					return;
				default:
					return;
			}
			e.Handled = true;
			moveTo(x, y);
		}

		/// <summary>Selects the cell nearest to x, y and scrolls it into view.</summary>
		private void moveTo(int x, int y)
		{
			// Clamps to the grid. From the last row, Down stays on that row, and from column 0,
			// Left stays at 0.
			x = Math.Max(0, Math.Min(x, columnCount - 1));
			y = Math.Max(0, Math.Min(y, rowCount - 1));
			setSelectedCellPosition(x, y);
			// Scrolls the least needed: up so the row is at the top, or down so it is the last row
			// in view.
			if (y < topRow)
				TopRow = y;
			else if (y >= topRow + visibleRows())
				TopRow = y - visibleRows() + 1;
		}

		protected override void OnKeyPress(KeyPressEventArgs e)
		{
			base.OnKeyPress(e);
			// A printable character starts an edit whose text is that character, replacing the
			// cell's text. Check cells do not take typing.
			if (selected.Valid && !editPos.Valid && !char.IsControl(e.KeyChar) && !isBoolean(selected))
			{
				beginEdit(e.KeyChar.ToString());
				e.Handled = true;
			}
		}

		private bool isBoolean(CellReference pos)
		{
			if (matrix == null)
				return false;
			SizeI size = matrixSize();
			// Cells of the expansion row or column are never check cells.
			if (pos.X >= size.Width || pos.Y >= size.Height)
				return false;
			IGridCell cell = matrix.elementAt(pos.X, pos.Y);
			return cell != null && cell.getType() == CellType.BOOLEAN;
		}

		/// <summary>
		/// Edits the selected cell: a check cell is toggled at once; a custom cell gets the matrix's
		/// editor; any other a text box, starting with the text given (the cell's own when null).
		/// </summary>
		public bool beginEdit(string text)
		{
			// Does nothing without a matrix, without a selected cell, or while an edit is already
			// open.
			if (matrix == null || !selected.Valid || editPos.Valid)
				return false;
			// The matrix may refuse the edit by returning null. Otherwise this startEdit is closed
			// by exactly one endEdit, through finishEdit.
			IGridCell cell = matrix.startEdit(selected.X, selected.Y);
			if (cell == null)
				return false;
			editPos = selected;
			editCell = cell;
			if (cell.getType() == CellType.BOOLEAN)
			{
				CBoolean value = cell.getData() as CBoolean;
				bool on = value != null && value.booleanValue();
				// The check cell is flipped and finished at once, with no editor shown. A missing
				// value counts as off, so it becomes TRUE.
				finishEdit(new SimpleGridCell(CellType.BOOLEAN, on ? CBoolean.FALSE : CBoolean.TRUE));
				return true;
			}
			Rectangle bounds = cellBounds(editPos.X, editPos.Y);
			if (cell.getType() == CellType.Custom && matrix is ICustomGridCellProvider)
			{
				// When the matrix gives no editor, the cell is edited in the text box instead.
				customEditor = ((ICustomGridCellProvider)matrix).GetCellEditor(cell);
				if (customEditor != null)
				{
					customEditor.Parent = this;
					customEditor.Bounds = bounds;
					customEditor.Visible = true;
					// These handlers end the edit when the editor loses focus or gets Enter or
					// Escape; finishEdit removes them.
					customEditor.LostFocus += customEditor_LostFocus;
					customEditor.KeyPress += customEditor_KeyPress;
					customEditor.Focus();
					// The key that began the edit goes to the editor's text, as it does to the text box.
					Control typedInto = text != null ? focusedIn(this) : null;
					if (typedInto is TextBox)
					{
						typedInto.Text = text;
						((TextBox)typedInto).SelectionStart = text.Length;
					}
					else if (typedInto is ComboBox)
					{
						((ComboBox)typedInto).SelectedIndex = -1;
						typedInto.Text = text;
						((ComboBox)typedInto).SelectionStart = text.Length;
					}
					return true;
				}
			}
			ICellFormat format = cellFormat(editPos.X, editPos.Y, true);
			textEditor.Font = format != null && format.getFont() != null ? format.getFont() : Font;
			// The editor is inset one pixel on each side so the cell borders stay visible. Its
			// width and height are never below 1.
			textEditor.Bounds = new Rectangle(bounds.X + 1, bounds.Y + 1, Math.Max(1, bounds.Width - 2), Math.Max(1, bounds.Height - 2));
			// Without starting text, the box shows the cell's text as the grid displays it.
			textEditor.Text = text ?? cellText(editPos.X, editPos.Y, cell);
			textEditor.Enabled = true;
			textEditor.Visible = true;
			textEditor.Focus();
			// The caret goes to the end so further typing appends.
			textEditor.SelectionStart = textEditor.Text.Length;
			return true;
		}

		private static Control focusedIn(Control parent)
		{
			foreach (Control child in parent.Controls)
			{
				// Searches depth-first and returns the first focused control found, or null when
				// nothing inside has focus.
				Control focused = child.Focused ? child : focusedIn(child);
				if (focused != null)
					return focused;
			}
			return null;
		}

		private void textEditor_KeyDown(object sender, KeyEventArgs e)
		{
			// Enter saves and Escape discards. SuppressKeyPress keeps the key out of the box's
			// text, and Focus returns the keys to the grid.
			if (e.KeyCode == Keys.Enter)
			{
				endEditing(true);
				e.Handled = e.SuppressKeyPress = true;
				Focus();
			}
			else if (e.KeyCode == Keys.Escape)
			{
				endEditing(false);
				e.Handled = e.SuppressKeyPress = true;
				Focus();
			}
		}

		/// <summary>Escape cancels an edit under way before the form's cancel button sees it (it closed the form, the edit still open).
		/// Tab and Return are the grid's editing keys, before the form's focus order and accept button: Tab (Shift+Tab) ends the
		/// edit and moves to the next (previous) cell, on along the rows; Return ends it and moves down, or begins one.</summary>
		protected override bool ProcessDialogKey(Keys keyData)
		{
			// Only text box edits are cancelled here; a custom editor handles Escape through its
			// own KeyPress.
			if (editPos.Valid && customEditor == null && keyData == Keys.Escape)
			{
				endEditing(false);
				Focus();
				return true;
			}
			// True for Tab with or without Shift.
			bool tab = (keyData & ~Keys.Shift) == Keys.Tab;
			if (selected.Valid && customEditor == null && (tab || keyData == Keys.Enter))
			{
				// Records whether an edit was open before endEditing closes it.
				bool editing = editPos.Valid;
				endEditing(true);
				Focus();
				if (!tab)
				{
					// Enter during an edit saves it and moves down one row; Enter with no edit
					// open begins one.
					if (editing)
						moveTo(selected.X, selected.Y + 1);
					else
						beginEdit(null);
					return true;
				}
				// Shift+Tab is Tab | Shift, not Tab, so it steps -1. Moving past a row's end
				// wraps: with 5 columns, Tab at column 4 goes to column 0 of the next row, and
				// Shift+Tab at column 0 goes to column 4 of the row above.
				int step = keyData == Keys.Tab ? 1 : -1, x = selected.X + step, y = selected.Y;
				if (x < 0 || x >= columnCount)
				{
					x = x < 0 ? columnCount - 1 : 0;
					y += step;
				}
				// Past the first or last row, the key goes on to the form, so focus can leave the
				// grid.
				if (y < 0 || y >= rowCount)
					return base.ProcessDialogKey(keyData);
				moveTo(x, y);
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}

		private void customEditor_LostFocus(object sender, EventArgs e)
		{
			endEditing(true);
		}

		private void customEditor_KeyPress(object sender, KeyPressEventArgs e)
		{
			// '\r' is Enter and 27 is Escape.
			if (e.KeyChar == '\r')
				endEditing(true);
			else if (e.KeyChar == (char)27)
				endEditing(false);
		}

		/// <summary>Ends the edit under way: with save, the edited cell goes back to the matrix; else the cell as it was.</summary>
		public void endEditing(bool save)
		{
			// Returns at once when no edit is open, so repeated calls are harmless.
			if (!editPos.Valid)
				return;
			IGridCell result = editCell;
			if (customEditor != null)
			{
				// An unmodified custom editor hands back the original cell even when saving.
				if (save && customEditor.Modified)
					result = customEditor.CellData;
			}
			else if (save)
				result = parseCell(editCell.getType(), textEditor.Text, cellFormat(editPos.X, editPos.Y, true));
			finishEdit(result);
		}

		private void finishEdit(IGridCell result)
		{
			// The edit state is cleared before the editor is hidden and disposed. A LostFocus
			// raised meanwhile then calls endEditing, which finds no edit and returns.
			ICustomCellEditor editor = customEditor;
			customEditor = null;
			editPos = CellReference.Invalid;
			editCell = null;
			if (editor != null)
			{
				editor.LostFocus -= customEditor_LostFocus;
				editor.KeyPress -= customEditor_KeyPress;
				editor.Visible = false;
				// Taken out of the grid, as the text box is disabled: else Mono hands the grid's focus on to it.
				editor.Parent = null;
				editor.Dispose();
			}
			// Disabled while hidden: else Mono hands the grid's focus on to the hidden editor, which
			// took the keys typed into the grid (a cell clicked after an edit took none).
			textEditor.Enabled = false;
			textEditor.Visible = false;
			// On cancel, the matrix gets back the cell that startEdit gave.
			matrix.endEdit(result);
			// The edit may change the size, for example when a value typed into the expansion row
			// adds a row.
			matrixSizeChanged();
		}

		/// <summary>A cell of the type from typed text; an empty or unreadable text gives an empty cell.</summary>
		public IGridCell parseCell(CellType type, string text)
		{
			return parseCell(type, text, null);
		}

		/// <summary>As parseCell; a number is taken in the prefix letter typed after it, else in the edit format's default prefix.</summary>
		public IGridCell parseCell(CellType type, string text, ICellFormat format)
		{
			// Null text is treated as empty text.
			text = (text ?? "").Trim();
			// The default prefix applies only to DOUBLE cells; times are never scaled by one.
			Prefix prefix = format != null && type == CellType.DOUBLE ? format.getDefaultPrefix() : Prefix.NONE;
			// A trailing non-digit that is a valid prefix letter replaces the default. At least
			// one character must come before it, so a lone letter is never taken as a prefix.
			if (type == CellType.DOUBLE && text.Length > 1 && !char.IsDigit(text[text.Length - 1]) && Prefix.FromChar(text[text.Length - 1]).Valid)
			{
				prefix = Prefix.FromChar(text[text.Length - 1]);
				text = text.Substring(0, text.Length - 1).TrimEnd();
			}
			switch (type)
			{
				case CellType.DOUBLE:
				case CellType.TIME:
					{
						// The number is divided by the prefix's Multiplier: with a Multiplier of
						// 4, the text "2" gives 0.5. Unreadable text gives NaN.
						double value = parseDouble(text) / prefix.Multiplier;
						// A relative time is typed as an offset, so the origin is added back to
						// store the absolute time.
						if (type == CellType.TIME && UsingRelativeTime && !double.IsNaN(value))
							value += relativeTimeOrigin.Value;
						// NaN becomes null data, which is an empty cell.
						return new SimpleGridCell(type, double.IsNaN(value) ? null : new CDouble(value));
					}
				case CellType.STRING:
					// A STRING cell keeps empty text, while other types turn empty text into null
					// data.
					return new SimpleGridCell(type, text);
				default:
					return new SimpleGridCell(type, text.Length == 0 ? null : text);
			}
		}

		private static double parseDouble(string text)
		{
			double value;
			// The current culture is tried first, then the invariant one. Float does not allow
			// group separators, so in a culture with a decimal comma "1,5" reads 1.5 and "1.5"
			// also reads 1.5, through the invariant culture.
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
				|| double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				return value;
			return double.NaN;
		}

		// ------------------------------------------------------------------ writing columns

		/// <summary>Writes the values down a column from a row, each as an edit of its cell.</summary>
		public void setColumnData(int column, int startRow, CellType type, object[] data)
		{
			// Any open edit is saved before the column is written.
			endEditing(true);
			// endUpdate is called only when startUpdate returned true.
			bool batch = matrix.startUpdate();
			try
			{
				for (int i = 0; i < data.Length; i++)
					if (matrix.startEdit(column, startRow + i) != null)
						matrix.endEdit(new SimpleGridCell(type, data[i]));
			}
			finally
			{
				if (batch)
					matrix.endUpdate();
			}
			matrixSizeChanged();
		}

		/// <summary>Empties every cell of a column.</summary>
		public void clearColumn(int column)
		{
			endEditing(true);
			// The height is taken once, so only the matrix's rows are cleared and the expansion
			// row is not.
			int height = matrixSize().Height;
			bool batch = matrix.startUpdate();
			try
			{
				for (int y = 0; y < height; y++)
				{
					IGridCell cell = matrix.startEdit(column, y);
					if (cell != null)
						matrix.endEdit(new SimpleGridCell(cell.getType(), null));
				}
			}
			finally
			{
				if (batch)
					matrix.endUpdate();
			}
			matrixSizeChanged();
		}

		// ------------------------------------------------------------------ default properties

		public Pen IntermediateCellBrdr { get { return intermediateCellBrdr; } }
		/// <summary>
		/// These are the pens and brushes that the format provider uses when a format gives none of
		/// its own.
		/// </summary>
		public Pen DefaultBrdr { get { return defaultBrdr; } }
		public Brush DefaultCellPattern { get { return defaultCellPattern; } }
		public Brush OutsideCellPattern { get { return outsideCellPattern; } }
		public Brush IntermediateCellPattern { get { return intermediateCellPattern; } }

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The listeners are detached so that neither source calls back into a disposed
				// grid.
				if (matrix != null)
					matrix.RemoveMatrixListener(dataListener);
				if (formatProvider != null)
					formatProvider.RemoveFormatListener(formatListener);
				matrix = null;
				formatProvider = null;
			}
			base.Dispose(disposing);
		}
	}
}
