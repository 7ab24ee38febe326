using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI.Layouts;

namespace GaltaVan.UI
{
	/// <summary>
	/// Sizes a control to its contents: a label's text is wrapped at the label's current width
	/// (so a label widened first and then trimmed takes the lines it needs, no wider than the text),
	/// other controls take their preferred size; a trimmable control trims itself.
	/// </summary>
	public static class ControlTrimmer
	{
		public static void trim(Control control)
		{
			Trim(control, TrimDirection.Both);
		}

		public static void Trim(Control control, TrimDirection direction)
		{
			if (control is ITrimmableControl)
			{
				((ITrimmableControl)control).trim();
				return;
			}
			Size size = contentSize(control);
			if ((direction & TrimDirection.Horizontal) != 0)
				control.Width = size.Width;
			if ((direction & TrimDirection.Vertical) != 0)
				control.Height = size.Height;
		}

		private static Size contentSize(Control control)
		{
			if (control is Label)
			{
				Label label = (Label)control;
				int extraWidth = label.Padding.Horizontal + (label.Width - label.ClientSize.Width);
				int extraHeight = label.Padding.Vertical + (label.Height - label.ClientSize.Height);
				int width = Math.Max(1, label.Width - extraWidth);
				Size text = TextRenderer.MeasureText(label.Text.Length > 0 ? label.Text : " ", label.Font,
					new Size(width, int.MaxValue), TextFormatFlags.WordBreak);
				return new Size(Math.Min(text.Width, width) + extraWidth, text.Height + extraHeight);
			}
			return control.GetPreferredSize(Size.Empty);
		}
	}
}
