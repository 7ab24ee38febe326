/*
 * Builds a vertical ruler that paints its own background, since the base control is opaque. It
 * paints grey outside the paper and a 14-pixel central strip that is dark grey between the paper
 * edges and margins and white between the margins, then draws ticks and markers over it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.Documents;
using GaltaVan.Windows;
using GaltaVan.WinInterop;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Report
{
	#region TEST
	internal class VerticalRuler : Ruler
	{
		internal VerticalRuler(ReportEditor editor) : base(editor, false) {
		}

		public int getDefaultWidth() {
			return 24;
		}

		/// <summary>
		/// delta is ignored; the ruler is invalidated and repainted at once.
		/// </summary>
		public void scroll(int delta) {
			Invalidate();
			Update();
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			// base.OnPaint must run first so the cached client rectangle and offsets used by
			// transformLog are current.
			base.OnPaint(e);
			Graphics g = e.Graphics;
			Rectangle paintRect = e.ClipRectangle;
			Rectangle clientRect = getCachedPaintClientRect();
			
			int l = clientRect.Left;
			int r = clientRect.Right;
			int c = (l + r) / 2;
			int stripLeft = c - 7;
			int stripRight = stripLeft + 14;
			
			int pt = (int) Math.Round(transformLog(getCoordPaperTopEdge()));
			int pb = (int) Math.Round(transformLog(getCoordPaperBottomEdge()));
			int mt = (int) Math.Round(transformLog(getCoordTopMargin()));
			int mb = (int) Math.Round(transformLog(getCoordBottomMargin()));
			
			fillAbsRect(g, l, clientRect.Top, r, pt, greyBrush);
			fillAbsRect(g, l, pb, r, clientRect.Bottom, greyBrush);
			fillAbsRect(g, l, pt, stripLeft, pb, greyBrush);
			fillAbsRect(g, stripRight, pt, r, pb, greyBrush);
			fillAbsRect(g, stripLeft, mt, stripRight, mb, whiteBrush);
			fillAbsRect(g, stripLeft, pt, stripRight, mt, darkGreyBrush);
			fillAbsRect(g, stripLeft, mb, stripRight, pb, darkGreyBrush);
			drawCoordsAndTicks(g, paintRect);
			drawMarkers(axisData.markers, g, paintRect);
		}
		
	}
	#endregion
}
