using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>The border, scroll bars and trim directions of a RichTextLabel.</summary>
	public partial class RichTextLabel
	{
		private ControlBorderStyle borderStyle = ControlBorderStyle.None;
		private ScrollBarVisible horizontalVisible = ScrollBarVisible.Never;
		private ScrollBarVisible verticalVisible = ScrollBarVisible.Never;
		private TrimDirection autoTrimDirection = TrimDirection.Vertical;

		[DefaultValue(ControlBorderStyle.None)]
		public ControlBorderStyle BorderStyle
		{
			get { return borderStyle; }
			set
			{
				borderStyle = value;
				Invalidate();
			}
		}

		/// <summary>Whether a horizontal scroll bar shows when the text is wider than the label.</summary>
		[DefaultValue(ScrollBarVisible.Never)]
		public ScrollBarVisible HorizontalVisible
		{
			get { return horizontalVisible; }
			set
			{
				horizontalVisible = value;
				UpdateScrolling();
			}
		}

		/// <summary>Whether a vertical scroll bar shows when the text is higher than the label.</summary>
		[DefaultValue(ScrollBarVisible.Never)]
		public ScrollBarVisible VerticalVisible
		{
			get { return verticalVisible; }
			set
			{
				verticalVisible = value;
				UpdateScrolling();
			}
		}

		/// <summary>The directions in which AutoTrim sizes the label.</summary>
		[DefaultValue(TrimDirection.Vertical)]
		public TrimDirection AutoTrimDirection
		{
			get { return autoTrimDirection; }
			set
			{
				autoTrimDirection = value;
				TextChangedLayout();
			}
		}

		/// <summary>The width of the border on each side.</summary>
		private int BorderWidth
		{
			get
			{
				switch (borderStyle)
				{
					case ControlBorderStyle.None: return 0;
					case ControlBorderStyle.Sunken:
					case ControlBorderStyle.Raised: return 2;
					default: return 1;
				}
			}
		}

		/// <summary>
		/// Sizes the label to its text in the given directions: horizontally to the width of the
		/// unwrapped text, vertically to the height of the text wrapped to the (new) width.
		/// </summary>
		public void Trim(TrimDirection direction)
		{
			Size outside = Size - ClientSize + new Size(2 * BorderWidth, 2 * BorderWidth);
			using (Graphics g = CreateGraphics())
			{
				if ((direction & TrimDirection.Horizontal) != 0)
					Width = MeasureText(g, 0, false).Width + outside.Width;
				if ((direction & TrimDirection.Vertical) != 0)
					Height = MeasureText(g, ClientSize.Width - 2 * BorderWidth - Padding.Horizontal, wordWrap).Height + outside.Height;
			}
		}

		private void UpdateScrolling()
		{
			bool horizontal = horizontalVisible == ScrollBarVisible.Automatic || horizontalVisible == ScrollBarVisible.Always;
			bool vertical = verticalVisible == ScrollBarVisible.Automatic || verticalVisible == ScrollBarVisible.Always;
			AutoScroll = horizontal || vertical;
			if (!AutoScroll)
				return;
			Size size = CalculateTextSize();
			AutoScrollMinSize = new Size(horizontal ? size.Width : 0, vertical ? size.Height : 0);
		}

		private void PaintBorder(Graphics g)
		{
			Rectangle bounds = new Rectangle(Point.Empty, ClientSize);
			switch (borderStyle)
			{
				case ControlBorderStyle.None: break;
				case ControlBorderStyle.Sunken: ControlPaint.DrawBorder3D(g, bounds, Border3DStyle.Sunken); break;
				case ControlBorderStyle.Raised: ControlPaint.DrawBorder3D(g, bounds, Border3DStyle.Raised); break;
				case ControlBorderStyle.Flat: ControlPaint.DrawBorder(g, bounds, SystemColors.ControlDark, ButtonBorderStyle.Solid); break;
				default: ControlPaint.DrawBorder(g, bounds, Color.Black, ButtonBorderStyle.Solid); break;
			}
		}
	}
}
