using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
	/// <summary>
	/// Check box of a plot's legend: after its text it shows a small swatch for each colour of the
	/// curves that it stands for. Its drop-down menu, where one is set, opens on a right click.
	/// </summary>
	public class LegendCheckbox : CheckBox
	{
		private const int SwatchSize = 8;
		private const int SwatchGap = 2;
		private Color[] legendColors = new Color[0];
		private Menu dropDownMenu;

		public Color[] LegendColors
		{
			get { return (Color[])legendColors.Clone(); }
			set
			{
				legendColors = value == null ? new Color[0] : (Color[])value.Clone();
				Invalidate();
			}
		}

		/// <summary>One colour for all the curves.</summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Color LegendColor
		{
			get { return legendColors.Length > 0 ? legendColors[0] : Color.Empty; }
			set { LegendColors = value.IsEmpty ? new Color[0] : new Color[] { value }; }
		}

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public Menu DropDownMenu
		{
			get { return dropDownMenu; }
			set { dropDownMenu = value; }
		}

		/// <summary>Width that the swatches take after the text.</summary>
		protected int SwatchesWidth
		{
			get { return legendColors.Length == 0 ? 0 : SwatchGap + legendColors.Length * (SwatchSize + SwatchGap); }
		}

		/// <summary>Sizes the box to its check mark, text and swatches.</summary>
		public void trim()
		{
			Size text = TextRenderer.MeasureText(Text, Font);
			Size = new Size(SystemInformation.MenuCheckSize.Width + 6 + text.Width + SwatchesWidth, Math.Max(text.Height, SwatchSize) + 4);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			int x = ClientSize.Width - SwatchesWidth + SwatchGap;
			int y = (ClientSize.Height - SwatchSize) / 2;
			foreach (Color color in legendColors)
			{
				using (Brush brush = new SolidBrush(color))
					e.Graphics.FillRectangle(brush, x, y, SwatchSize, SwatchSize);
				e.Graphics.DrawRectangle(SystemPens.ControlDark, x, y, SwatchSize, SwatchSize);
				x += SwatchSize + SwatchGap;
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			base.OnMouseUp(e);
			ContextMenu menu = dropDownMenu as ContextMenu;
			if (e.Button == MouseButtons.Right && menu != null)
				menu.Show(this, e.Location);
		}
	}
}
