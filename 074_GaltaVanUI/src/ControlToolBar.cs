using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Vertical bar of ControlToolBarButtons, one under the other in child order, each as wide as the
	/// bar less its margins; it scrolls when they do not fit. AutoResize grows the bar to hold them.
	/// </summary>
	public class ControlToolBar : Panel
	{
		private Size buttonContentsSize = new Size(96, 72);
		private int horizontalMargin = 4;
		private int verticalGap = 4;
		private AutoResize autoResize = AutoResize.None;

		public event ControlToolBarButtonClickEventHandler ButtonClick;

		public ControlToolBar()
		{
			AutoScroll = true;
			Dock = DockStyle.Fill;
		}

		public ControlToolBarButton[] Buttons
		{
			get
			{
				ControlToolBarButton[] buttons = new ControlToolBarButton[Controls.Count];
				for (int i = 0; i < buttons.Length; i++)
					buttons[i] = (ControlToolBarButton)Controls[i];
				return buttons;
			}
			set
			{
				SuspendLayout();
				Controls.Clear();
				Controls.AddRange(value);
				ResumeLayout();
			}
		}

		/// <summary>Size of the contents area of every button.</summary>
		public Size ButtonContentsSize
		{
			get { return buttonContentsSize; }
			set
			{
				buttonContentsSize = value;
				foreach (Control c in Controls)
				{
					ControlToolBarButton button = c as ControlToolBarButton;
					if (button != null)
						button.ButtonContentsSize = value;
				}
				PerformLayout();
			}
		}

		public int HorizontalMargin
		{
			get { return horizontalMargin; }
			set { horizontalMargin = value; PerformLayout(); }
		}

		public AutoResize AutoResize
		{
			get { return autoResize; }
			set { autoResize = value; PerformLayout(); }
		}

		protected override void OnControlAdded(ControlEventArgs e)
		{
			ControlToolBarButton button = e.Control as ControlToolBarButton;
			if (button != null)
				button.ButtonContentsSize = buttonContentsSize;
			base.OnControlAdded(e);
		}

		internal void buttonClicked(ControlToolBarButton button)
		{
			OnButtonClick(new ControlToolBarButtonClickEventArgs(button));
		}

		protected virtual void OnButtonClick(ControlToolBarButtonClickEventArgs e)
		{
			if (ButtonClick != null)
				ButtonClick(this, e);
		}

		/// <summary>
		/// While the bar is hidden its buttons count as hidden and are not placed: they are placed
		/// when it shows.
		/// </summary>
		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			if (Visible)
				PerformLayout();
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			int y = verticalGap + AutoScrollPosition.Y;
			int width = Math.Max(buttonContentsSize.Width + 6, ClientSize.Width - 2 * horizontalMargin);
			foreach (Control c in Controls)
			{
				if (!c.Visible)
					continue;
				c.SetBounds(horizontalMargin, y, width, c.Height);
				y += c.Height + verticalGap;
			}
			if ((autoResize & AutoResize.Height) != 0 && Dock == DockStyle.None)
				Height = y - AutoScrollPosition.Y;
			// The scroll range follows the buttons' places, so they are placed first.
			base.OnLayout(levent);
		}
	}
}
