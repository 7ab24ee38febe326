using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Report
{
	/// <summary>
	/// The ruler above the editor, as VerticalRuler is the one beside it: grey outside the paper, a
	/// dark grey strip inside the margins, a white strip between them, and the scale.
	/// </summary>
	internal class HorizontalRuler : Ruler
	{
		internal HorizontalRuler(ReportEditor editor) : base(editor, true) {
		}

		public int getDefaultHeight() {
			return DEFAULT_OUTER_SCALE_HEIGHT;
		}

		public void scroll(int delta) {
			Invalidate();
			Update();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			Graphics g = e.Graphics;
			Rectangle clientRect = getCachedPaintClientRect();
			int t = clientRect.Top;
			int b = clientRect.Bottom;
			int stripTop = (t + b) / 2 - INNER_SCALE_HEIGHT / 2;
			int stripBottom = stripTop + INNER_SCALE_HEIGHT;
			int pl = (int) System.Math.Round(transformLog(getCoordPaperLeftEdge()));
			int pr = (int) System.Math.Round(transformLog(getCoordPaperRightEdge()));
			int ml = (int) System.Math.Round(transformLog(getCoordLeftMargin()));
			int mr = (int) System.Math.Round(transformLog(getCoordRightMargin()));

			fillAbsRect(g, clientRect.Left, t, pl, b, greyBrush);
			fillAbsRect(g, pr, t, clientRect.Right, b, greyBrush);
			fillAbsRect(g, pl, t, pr, stripTop, greyBrush);
			fillAbsRect(g, pl, stripBottom, pr, b, greyBrush);
			fillAbsRect(g, ml, stripTop, mr, stripBottom, whiteBrush);
			fillAbsRect(g, pl, stripTop, ml, stripBottom, darkGreyBrush);
			fillAbsRect(g, mr, stripTop, pr, stripBottom, darkGreyBrush);
			drawCoordsAndTicks(g, e.ClipRectangle);
			drawMarkers(axisData.markers, g, e.ClipRectangle);
		}
	}
}
