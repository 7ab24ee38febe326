/*
 * Draws a tool bar button that either hosts a live control in a panel above its caption or, when
 * minimized, shows a 16-pixel image and the caption on one line. Every property that changes its
 * shape calls layoutButton, which sizes the control and shows or hides the panel. OnPaint then
 * draws the highlight, caption and overlay images around the panel. Clicks on the panel or on any
 * control placed in it are forwarded to OnClick, which reports an enabled button to its parent
 * ControlToolBar.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Button of a ControlToolBar: a control (a miniature view) above its text, or, minimized, a
	/// small image beside its text. Overlay images are drawn over the contents' top left corner;
	/// a pushed button shows as selected.
	/// </summary>
	public class ControlToolBarButton : Control
	{
		/// <summary>
		/// The margin in pixels around the contents and between the minimized image and the text.
		/// </summary>
		private const int Spacing = 3;
		/// <summary>Panel that holds the contents control.</summary>
		public readonly Panel contents = new Panel();
		/// <summary>
		/// With this default size and a font height of 13, TextHeight is 15, so the expanded button
		/// is 72 + 15 + 6 = 93 pixels high and at least 102 wide.
		/// </summary>
		private Size buttonContentsSize = new Size(96, 72);
		private bool minimized;
		private bool pushed;
		private Image minimizedImage;
		private Image smallOverlayImage;
		private Image largeOverlayImage;
		private object data;

		public ControlToolBarButton()
		{
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
			contents.Click += delegate(object sender, EventArgs e) { OnClick(e); };
			// Click handlers are added to each direct child as it joins the panel and removed as
			// it leaves, so clicking the hosted view counts as clicking the button.
			contents.ControlAdded += delegate(object sender, ControlEventArgs e) { e.Control.Click += contents_Click; };
			contents.ControlRemoved += delegate(object sender, ControlEventArgs e) { e.Control.Click -= contents_Click; };
			Controls.Add(contents);
			layoutButton();
		}

		private void contents_Click(object sender, EventArgs e)
		{
			OnClick(e);
		}

		/// <summary>The control shown in the button; setting one shows the button expanded.</summary>
		public Control ContentsControl
		{
			// Only the first child of the panel counts as the contents.
			get { return contents.Controls.Count > 0 ? contents.Controls[0] : null; }
			set
			{
				// Clearing removes the previous control from the panel without disposing it.
				contents.Controls.Clear();
				if (value != null)
				{
					// A miniature view may be a form: it is shown inside the button, without its frame.
					Form form = value as Form;
					if (form != null)
					{
						// A form must stop being top-level before it can be added as a child
						// control.
						form.TopLevel = false;
						form.FormBorderStyle = FormBorderStyle.None;
						form.Visible = true;
					}
					value.Dock = DockStyle.Fill;
					contents.Controls.Add(value);
				}
				// Setting a control always expands the button and setting null always minimizes
				// it, overriding any earlier Minimized value.
				Minimized = value == null;
			}
		}

		public Size ButtonContentsSize
		{
			get { return buttonContentsSize; }
			set { buttonContentsSize = value; layoutButton(); }
		}

		public bool Minimized
		{
			get { return minimized; }
			set { minimized = value; layoutButton(); }
		}

		public bool Pushed
		{
			get { return pushed; }
			set { pushed = value; Invalidate(); }
		}

		public void setMinimizedImage(Image image) { minimizedImage = image; Invalidate(); }
		public void setSmallOverlayImage(Image image) { smallOverlayImage = image; Invalidate(); }
		public void setLargeOverlayImage(Image image) { largeOverlayImage = image; Invalidate(); }
		public void setData(object data) { this.data = data; }
		public object getData() { return data; }

		protected int TextHeight
		{
			// Two extra pixels are added for the caption line.
			get { return Font.Height + 2; }
		}

		/// <summary>Sizes the button to its contents (or to one line when minimized).</summary>
		private void layoutButton()
		{
			contents.Visible = !minimized;
			if (minimized)
			{
				// The height is at least 16 so the image fits. With a font height of 13, this is
				// max(16, 15) + 6 = 22.
				Height = Math.Max(16, TextHeight) + 2 * Spacing;
			}
			else
			{
				contents.Bounds = new Rectangle(Spacing, Spacing, buttonContentsSize.Width, buttonContentsSize.Height);
				Height = buttonContentsSize.Height + TextHeight + 2 * Spacing;
			}
			// The width only grows. It is never less than the contents width plus both margins,
			// but a wider width set earlier is kept.
			Width = Math.Max(Width, buttonContentsSize.Width + 2 * Spacing);
			Invalidate();
		}

		protected override void OnTextChanged(EventArgs e)
		{
			base.OnTextChanged(e);
			Invalidate();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			// A pushed button fills its whole client area with the highlight colour, and its
			// caption is drawn in the highlight text colour.
			if (pushed)
				g.FillRectangle(SystemBrushes.Highlight, ClientRectangle);
			Color textColor = !Enabled ? SystemColors.GrayText : pushed ? SystemColors.HighlightText : ForeColor;
			Rectangle textRect;
			if (minimized)
			{
				int x = Spacing;
				if (minimizedImage != null)
				{
					g.DrawImage(minimizedImage, x, (Height - 16) / 2, 16, 16);
					x += 16 + Spacing;
				}
				if (smallOverlayImage != null)
					g.DrawImage(smallOverlayImage, Spacing, (Height - 16) / 2, 16, 16);
				textRect = new Rectangle(x, 0, Width - x - Spacing, Height);
				TextRenderer.DrawText(g, Text, Font, textRect, textColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
			}
			else
			{
				// The caption takes the whole area below the panel.
				textRect = new Rectangle(0, contents.Bottom, Width, Height - contents.Bottom);
				TextRenderer.DrawText(g, Text, Font, textRect, textColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
				// The large overlay is drawn at its own size at the panel's corner. The 16-pixel
				// small overlay is used only when there is no large one.
				if (largeOverlayImage != null)
					g.DrawImage(largeOverlayImage, contents.Left, contents.Top);
				else if (smallOverlayImage != null)
					g.DrawImage(smallOverlayImage, contents.Left, contents.Top, 16, 16);
			}
			if (Focused)
				ControlPaint.DrawFocusRectangle(g, ClientRectangle);
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			// Only an enabled button inside a ControlToolBar reports its click to the bar, but the
			// Click event is raised by the base call either way.
			ControlToolBar bar = Parent as ControlToolBar;
			if (bar != null && Enabled)
				bar.buttonClicked(this);
		}
	}
}
