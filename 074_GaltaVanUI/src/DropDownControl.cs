using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Combo-like control: closed, it draws its selection (drawSelected) beside a drop-down button;
	/// a click opens the control that getDropDownControl gives under it, until it loses the focus.
	/// </summary>
	public abstract class DropDownControl : BorderedControl
	{
		private ToolStripDropDown dropDown;

		protected DropDownControl()
		{
			BorderStyle = ControlBorderStyle.Sunken;
			BackColor = SystemColors.Window;
			SetStyle(ControlStyles.Selectable, true);
			Size = new Size(121, 21);
		}

		/// <summary>The control shown while dropped down.</summary>
		protected abstract Control getDropDownControl();

		/// <summary>Draws the selection into the closed control's text area.</summary>
		protected abstract void drawSelected(Graphics g, Rectangle rect, Color textColor, Color backColor, bool drawFocused, bool drawDisabled);

		public bool DroppedDown
		{
			get { return dropDown != null && dropDown.Visible; }
			set
			{
				if (value)
					openDropDown();
				else if (dropDown != null)
					dropDown.Close();
			}
		}

		protected Rectangle ButtonRectangle
		{
			get
			{
				Rectangle r = DisplayRectangle;
				int w = SystemInformation.VerticalScrollBarWidth;
				return new Rectangle(r.Right - w, r.Top, w, r.Height);
			}
		}

		protected void drawBackground(Graphics g, Rectangle rect)
		{
			Color back = Enabled ? (Focused ? SystemColors.Highlight : BackColor) : SystemColors.Control;
			using (Brush brush = new SolidBrush(back))
				g.FillRectangle(brush, rect);
		}

		protected void drawFocusRect(Graphics g, Rectangle rect)
		{
			if (Focused)
				ControlPaint.DrawFocusRectangle(g, rect);
		}

		private void openDropDown()
		{
			Control contents = getDropDownControl();
			if (contents == null)
				return;
			if (dropDown == null)
				dropDown = new ToolStripDropDown();
			dropDown.Items.Clear();
			contents.Width = Math.Max(contents.Width, Width);
			ToolStripControlHost host = new ToolStripControlHost(contents);
			host.Margin = Padding.Empty;
			host.Padding = Padding.Empty;
			dropDown.Padding = Padding.Empty;
			dropDown.Items.Add(host);
			dropDown.Show(this, new Point(0, Height));
			contents.Focus();
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
			if (e.Button == MouseButtons.Left && Enabled)
				DroppedDown = !DroppedDown;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			if (e.KeyCode == Keys.F4 || (e.Alt && e.KeyCode == Keys.Down))
				DroppedDown = true;
		}

		protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
		protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Rectangle button = ButtonRectangle;
			Rectangle text = DisplayRectangle;
			text.Width -= button.Width;
			bool focused = Focused && !DroppedDown;
			drawSelected(e.Graphics, text, focused ? SystemColors.HighlightText : ForeColor, focused ? SystemColors.Highlight : BackColor, focused, !Enabled);
			ControlPaint.DrawComboButton(e.Graphics, button, Enabled ? ButtonState.Normal : ButtonState.Inactive);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && dropDown != null)
			{
				dropDown.Items.Clear();
				dropDown.Dispose();
				dropDown = null;
			}
			base.Dispose(disposing);
		}
	}
}
