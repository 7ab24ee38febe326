using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.Drawing
{
	/// <summary>The Windows Forms control drawing (ControlPaint) on a GdiGraphics.</summary>
	public static class GdiControlPaint
	{
		public static void DrawBorder3D(GdiGraphics graphics, Rectangle rectangle, Border3DStyle style)
		{
			ControlPaint.DrawBorder3D(graphics.Graphics, rectangle, style);
		}
	}
}
