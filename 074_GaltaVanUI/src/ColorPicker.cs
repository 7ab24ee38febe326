using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Shows a colour as a swatch; a click opens the colour dialog and a colour chosen there becomes
	/// the value and raises ColorChanged. An undefined picker shows no swatch.
	/// </summary>
	public class ColorPicker : BorderedControl
	{
		private Color color = Color.Black;
		private bool undefined;
		private bool readOnly;

		public event EventHandler ColorChanged;

		public ColorPicker()
		{
			BorderStyle = ControlBorderStyle.FixedSingle;
			Size = new Size(60, 21);
		}

		public virtual Color Color
		{
			get { return color; }
			set
			{
				bool changed = value != color || undefined;
				color = value;
				undefined = false;
				Invalidate();
				if (changed)
					OnColorChanged(EventArgs.Empty);
			}
		}

		[DefaultValue(false)]
		public virtual bool Undefined
		{
			get { return undefined; }
			set
			{
				undefined = value;
				Invalidate();
			}
		}

		/// <summary>A read-only picker opens no colour dialog.</summary>
		[DefaultValue(false)]
		public bool ReadOnly
		{
			get { return readOnly; }
			set { readOnly = value; }
		}

		/// <summary>Offers "Transparent" beside the colour dialog, in a menu that a click opens; a
		/// transparent colour shows as an empty swatch.</summary>
		[DefaultValue(false)]
		public bool EnableTransparent { get; set; }

		protected virtual void OnColorChanged(EventArgs e)
		{
			if (ColorChanged != null)
				ColorChanged(this, e);
		}

		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			if (readOnly)
				return;
			if (EnableTransparent)
			{
				ContextMenuStrip menu = new ContextMenuStrip();
				menu.Items.Add("Transparent", null, delegate { Color = Color.Transparent; });
				menu.Items.Add("Other colour...", null, delegate { ChooseColor(); });
				menu.Show(this, 0, Height);
				return;
			}
			ChooseColor();
		}

		private void ChooseColor()
		{
			using (ColorDialog dialog = new ColorDialog())
			{
				dialog.Color = color;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					Color = dialog.Color;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Rectangle r = DisplayRectangle;
			r.Inflate(-2, -2);
			if (!undefined && r.Width > 0 && r.Height > 0)
			{
				using (Brush brush = new SolidBrush(Enabled ? color : SystemColors.Control))
					e.Graphics.FillRectangle(brush, r);
			}
			base.OnPaint(e);
		}
	}
}
