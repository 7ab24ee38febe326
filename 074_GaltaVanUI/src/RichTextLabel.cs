using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Drawing;
using GaltaVan.UI.RichTexts;
using GaltaVan.UI.Layouts;

namespace GaltaVan.UI
{
	/// <summary>
	/// A label that shows rich text, given as RTF (a document or a fragment such as
	/// "A{\sub 1}"), in its Font and ForeColor where the RTF sets none; it wraps the text to its
	/// width when WordWrap is set, and with AutoTrim it sizes itself to the text.
	/// </summary>
	public partial class RichTextLabel : ScrollableControl, ITrimmableControl
	{
		private string rtf = "";
		private bool wordWrap = true;
		private bool autoTrim;
		private RichTextCore core;

		public RichTextLabel()
		{
			SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
				| ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
			SetStyle(ControlStyles.Selectable, false);
		}

		[DefaultValue("")]
		public string RTF
		{
			get { return rtf; }
			set
			{
				rtf = value ?? "";
				TextChangedLayout();
			}
		}

		/// <summary>Plain text: setting it shows that text (its RTF is made from it), as forms set titles that change.</summary>
		public override string Text
		{
			get { return base.Text; }
			set
			{
				base.Text = value;
				RTF = RichText.convertPlainTextToRTF(value ?? "");
			}
		}

		[DefaultValue(true)]
		public bool WordWrap
		{
			get { return wordWrap; }
			set
			{
				wordWrap = value;
				TextChangedLayout();
			}
		}

		[DefaultValue(false)]
		public bool AutoTrim
		{
			get { return autoTrim; }
			set
			{
				autoTrim = value;
				TextChangedLayout();
			}
		}

		private void TextChangedLayout()
		{
			core = null;
			if (autoTrim)
				trim();
			UpdateScrolling();
			Invalidate();
			// A new text changes the size the label trims to, so its container lays it out again.
			if (Parent != null)
				Parent.PerformLayout(this, "RTF");
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			TextChangedLayout();
		}

		private RichTextArea CreateArea(Graphics g, float widthInPixels, bool wrap)
		{
			if (core == null)
				core = new RichTextCore(RichText.Parse(rtf, Font));
			RichTextArea area = new RichTextArea(core);
			area.LayoutRectangle = new RectangleF(0, 0, wrap ? widthInPixels : float.PositiveInfinity, float.PositiveInfinity);
			area.DefaultTextColor = ForeColor;
			return area;
		}

		private Size MeasureText(Graphics g, int widthInPixels, bool wrap)
		{
			g.PageUnit = GraphicsUnit.Pixel;
			SizeF size = CreateArea(g, widthInPixels, wrap).CalculateSize(new HybridGraphics(g, GraphicsType.Screen), true);
			float k = g.DpiX / 72f;
			return new Size((int) Math.Ceiling(size.Width * k) + Padding.Horizontal, (int) Math.Ceiling(size.Height * k) + Padding.Vertical);
		}

		/// <summary>The size the text takes, padding included, wrapped to the present width when WordWrap is set.</summary>
		public Size CalculateTextSize()
		{
			using (Graphics g = CreateGraphics())
				return MeasureText(g, ClientSize.Width - 2 * BorderWidth - Padding.Horizontal, wordWrap);
		}

		/// <summary>Sizes the label to its text in the AutoTrimDirection.</summary>
		public void trim()
		{
			Trim(autoTrimDirection);
		}

		/// <summary>A layout that trims its children sizes the label to its text, as ControlTrimmer does.</summary>
		void ITrimmableControl.trim()
		{
			Trim(TrimDirection.Both);
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			if (autoTrim && wordWrap && (autoTrimDirection & TrimDirection.Vertical) != 0)
			{
				int height = CalculateTextSize().Height + Height - ClientSize.Height + 2 * BorderWidth;
				if (height != Height)
					Height = height;
			}
			UpdateScrolling();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			g.PageUnit = GraphicsUnit.Pixel;
			int border = BorderWidth;
			Rectangle rect = new Rectangle(border + Padding.Left + AutoScrollPosition.X, border + Padding.Top + AutoScrollPosition.Y,
				ClientSize.Width - 2 * border - Padding.Horizontal, ClientSize.Height - 2 * border - Padding.Vertical);
			CreateArea(g, rect.Width, wordWrap).DrawAt(new HybridGraphics(g, GraphicsType.Screen), rect.Location);
			PaintBorder(g);
		}
	}
}
