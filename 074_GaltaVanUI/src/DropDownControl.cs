using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Combo-like control: closed, it draws its selection (drawSelected) beside a drop-down button,
	/// or holds the edit control that a subclass gives; a click on the button opens the control that
	/// getDropDownControl gives under it, until a choice is done or the focus goes elsewhere (a
	/// dropped-down control that is an IFocusedDropDown reports where the focus went).
	/// </summary>
	public abstract class DropDownControl : BorderedControl, IFocusTracker
	{
		private ToolStripDropDown dropDown;
		private Control dropDownContents;
		private int enforcedHeight = -1;
		private Control editControl;

		protected DropDownControl()
		{
			BorderStyle = ControlBorderStyle.Sunken;
			BackColor = SystemColors.Window;
			SetStyle(ControlStyles.Selectable, true);
		}

		/// <summary>
		/// The size a new control gets (given here, not set in the constructor, so that a subclass's
		/// resize handling does not run before the subclass's constructor).
		/// </summary>
		protected override Size DefaultSize
		{
			get { return new Size(121, 21); }
		}

		/// <summary>The control shown while dropped down.</summary>
		protected abstract Control getDropDownControl();

		/// <summary>Draws the selection into the closed control's text area.</summary>
		protected abstract void drawSelected(Graphics g, Rectangle rect, Color textColor, Color backColor, bool drawFocused, bool drawDisabled);

		/// <summary>Whether the text area holds an edit control (getEditControl) instead of the drawn selection.</summary>
		protected virtual bool hasEditControl()
		{
			return false;
		}

		/// <summary>The edit control, placed within the given bounds of the text area.</summary>
		protected virtual Control getEditControl(Rectangle bounds)
		{
			return null;
		}

		/// <summary>Keeps the control at this height whatever its size is set to.</summary>
		protected void setEnforcedHeight(int height)
		{
			enforcedHeight = height;
			Height = height;
		}

		protected override void SetBoundsCore(int x, int y, int width, int height, BoundsSpecified specified)
		{
			if (enforcedHeight >= 0)
				height = enforcedHeight;
			base.SetBoundsCore(x, y, width, height, specified);
		}

		/// <summary>Closes the drop-down once the choice in it is made.</summary>
		protected void dropDownDone()
		{
			DroppedDown = false;
		}

		/// <summary>Closes the drop-down when the focus went to a window that is neither this control nor part of the drop-down.</summary>
		public void NewFocusWindow(IntPtr hwnd)
		{
			Control target = Control.FromChildHandle(hwnd);
			for (Control c = target; c != null; c = c.Parent)
				if (c == this || c == dropDownContents)
					return;
			dropDownDone();
		}

		protected Rectangle TextRectangle
		{
			get
			{
				Rectangle text = DisplayRectangle;
				text.Width -= ButtonRectangle.Width;
				return text;
			}
		}

		protected override void OnLayout(LayoutEventArgs e)
		{
			base.OnLayout(e);
			// The edit control is placed once the control's window is made: a subclass makes its
			// edit control in its own constructor, after this one lays the control out.
			if (!hasEditControl() || !IsHandleCreated)
				return;
			Control edit = getEditControl(TextRectangle);
			if (edit != editControl)
			{
				if (editControl != null)
					Controls.Remove(editControl);
				editControl = edit;
				if (edit != null)
					Controls.Add(edit);
			}
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			PerformLayout();
		}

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
			dropDownContents = contents;
			setFocusTracker(contents);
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

		private void setFocusTracker(Control control)
		{
			IFocusedDropDown focused = control as IFocusedDropDown;
			if (focused != null)
				focused.SetFocusTracker(this);
			foreach (Control child in control.Controls)
				setFocusTracker(child);
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			if (e.Button != MouseButtons.Left || !Enabled)
				return;
			if (hasEditControl() && !ButtonRectangle.Contains(e.Location))
			{
				if (editControl != null)
					editControl.Focus();
				return;
			}
			Focus();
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
			bool focused = Focused && !DroppedDown;
			if (!hasEditControl())
				drawSelected(e.Graphics, TextRectangle, focused ? SystemColors.HighlightText : ForeColor, focused ? SystemColors.Highlight : BackColor, focused, !Enabled);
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
