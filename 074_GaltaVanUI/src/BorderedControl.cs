/*
 * Paints one of four border styles around the client area in OnPaint, and shrinks DisplayRectangle
 * by the matching width on every side, so layout and painting agree. The static helpers let other
 * controls draw the same borders.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Control that draws its own border (flat, single, sunken or raised) inside its bounds; its
	/// DisplayRectangle leaves the border out, so docked children stay inside it.
	/// </summary>
	public class BorderedControl : UserControl
	{
		private ControlBorderStyle borderStyle = ControlBorderStyle.None;

		public BorderedControl()
		{
			// ResizeRedraw repaints the whole control on every resize, so the border is drawn
			// again at the new edge.
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		[DefaultValue(ControlBorderStyle.None)]
		public new ControlBorderStyle BorderStyle
		{
			get { return borderStyle; }
			set
			{
				borderStyle = value;
				// Layout runs first because the new width changes DisplayRectangle, and with it
				// where docked children go.
				PerformLayout();
				Invalidate();
			}
		}

		/// <summary>Width of the border on each side.</summary>
		public int BorderWidth
		{
			get { return BorderWidthOf(borderStyle); }
		}

		public static int BorderWidthOf(ControlBorderStyle style)
		{
			switch (style)
			{
				case ControlBorderStyle.None: return 0;
				case ControlBorderStyle.FixedSingle:
				case ControlBorderStyle.Flat: return 1;
				// Sunken, Raised and any other style take two pixels.
				default: return 2;
			}
		}

		public override Rectangle DisplayRectangle
		{
			get
			{
				Rectangle r = base.DisplayRectangle;
				// A client area of 100 by 50 with FixedSingle gives a display rectangle at (1, 1)
				// that is 98 by 48.
				r.Inflate(-BorderWidth, -BorderWidth);
				return r;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			DrawBorder(e.Graphics, ClientRectangle, borderStyle);
		}

		public static void DrawBorder(Graphics g, Rectangle bounds, ControlBorderStyle style)
		{
			switch (style)
			{
				case ControlBorderStyle.FixedSingle:
					ControlPaint.DrawBorder(g, bounds, SystemColors.WindowFrame, ButtonBorderStyle.Solid);
					break;
				case ControlBorderStyle.Flat:
					ControlPaint.DrawBorder(g, bounds, SystemColors.ControlDark, ButtonBorderStyle.Solid);
					break;
				case ControlBorderStyle.Sunken:
					ControlPaint.DrawBorder3D(g, bounds, Border3DStyle.Sunken);
					break;
				case ControlBorderStyle.Raised:
					ControlPaint.DrawBorder3D(g, bounds, Border3DStyle.Raised);
					break;
			}
		}
	}
}
