/*
 * Shows a filled area between a positive and a negative boundary over a horizontal range, drawing
 * straight onto graphics from the plot container. Two AreaFiller instances take turns: SetArea
 * builds the new shape in the spare filler, draws it against the one now on screen, then swaps the
 * two. Hide removes the area by painting the current filler a second time, so draws and erasures
 * must stay paired. isDrawn records whether the current filler is on screen.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

using GaltaVan;
using GaltaVan.Drawing;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.Util.StdMath.Function;


namespace GaltaVan.LabAssistant.UI.Plots {
	public class InteractiveAreaManager : AreaManagerBase {
		public InteractiveAreaManager(IPlotContainer plotContainer,ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler) : base(plotContainer,xAxisScaler,yAxisScaler) {
			currentFiller = new AreaFiller();
			otherFiller = new AreaFiller();
		}

		private System.Drawing.Color BackColor {
			get {
				Plot plot = PlotContainer.getPlot();
				return plot.getPlotPartBkColor();
			}
		}
		/// <summary>
		/// Redraws the current area for an outside repaint, but only while one is shown.
		/// </summary>
		public void Paint(HybridGraphics g) {
			if(isDrawn) {
				currentFiller.Draw(g,positiveBrush,negativeBrush,BackColor,true);
			}
		}
		private void XORPaint() {
			if(isDrawn) {
				using(HybridGraphics g = PlotContainer.CreateGraphics()) {
					Paint(g);
				}
			}
		}
		/// <summary>
		/// Erases with the old brush, replaces the brush, then draws again with the new one.
		/// Changing the brush before erasing would leave the old fill wrong on screen.
		/// </summary>
		public override System.Drawing.Color PositiveColor {
			get {
				return base.PositiveColor;
			}
			set {
				XORPaint();
				base.PositiveColor = value;
				positiveBrush.Dispose();
				positiveBrush = new HybridSolidBrush(PositiveColor);
				XORPaint();
			}
		}
		public override System.Drawing.Color NegativeColor {
			get {
				return base.NegativeColor;
			}
			set {
				XORPaint();
				base.NegativeColor = value;
				negativeBrush.Dispose();
				negativeBrush = new HybridSolidBrush(NegativeColor);
				XORPaint();
			}
		}
		/// <summary>
		/// A function or data boundary is handed to the filler as it is. A line is cut into a
		/// segment across the range: offset (0,0) with slope 2 over [1,3] becomes addLine(1,2,3,6).
		/// Any other boundary type adds nothing.
		/// </summary>
		private void InternalPaintCurve(IAreaBoundary areaBoundary, Range horzRange, CurveType curveType, AreaFiller destFiller) {
			if (areaBoundary is FunctionAreaBoundary) {
				destFiller.addCurve(((FunctionAreaBoundary)areaBoundary).SimpleFunction,curveType);
			} else if (areaBoundary is PlotDataAreaBoundary) {
				destFiller.addCurve(((PlotDataAreaBoundary)areaBoundary).PlotDataArray,curveType);
			} else if (areaBoundary is LineAreaBoundary) {
				double x1 = horzRange.Min;
				double y1 = ((LineAreaBoundary)areaBoundary).Evaluate(x1);
				double x2 = horzRange.Max;
				double y2 = ((LineAreaBoundary)areaBoundary).Evaluate(x2);
				destFiller.addLine(x1,y1,x2,y2,curveType);
			}
		}
		public void SetArea(Range horzRange,
			IAreaBoundary positiveBoundary, IAreaBoundary negativeBoundary) 
		{
			// Resets the spare filler for the new range before both boundaries are added to it.
			otherFiller.init(XAxisScaler,YAxisScaler,horzRange.Min,horzRange.Max);
			InternalPaintCurve(positiveBoundary,horzRange,CurveType.TwoComponentPositive,otherFiller);
			InternalPaintCurve(negativeBoundary,horzRange,CurveType.TwoComponentNegative,otherFiller);
			using(HybridGraphics g = PlotContainer.CreateGraphics()) {
				if(isDrawn) {
					// Draws only the difference against the area already on screen, so the display
					// moves straight to the new shape.
					otherFiller.DrawDiff(g,currentFiller,positiveBrush,negativeBrush,BackColor,true);
				} else {
					otherFiller.Draw(g,positiveBrush,negativeBrush,BackColor,true);
				}
				// The old current filler becomes the spare that the next SetArea reuses.
				AreaFiller tempFiller = currentFiller;
				currentFiller = otherFiller;
				otherFiller = tempFiller;
				isDrawn = true;
			}
		}
		/// <summary>
		/// Calls after the area is hidden do nothing, which keeps the paint pairing intact.
		/// </summary>
		public void Hide() {
			if(isDrawn) {
				XORPaint();
				isDrawn = false;
			}
		}

		private AreaFiller currentFiller, otherFiller;
		private bool isDrawn;

		private HybridSolidBrush positiveBrush = new HybridSolidBrush(Color.Black);
		private HybridSolidBrush negativeBrush = new HybridSolidBrush(Color.Black);
	}
}
