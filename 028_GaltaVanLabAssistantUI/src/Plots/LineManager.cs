/*
 * Draws one temporary line over a plot with an XOR raster operation, so drawing the same line a
 * second time erases it without repainting the plot. LineManagerBase holds the plot container,
 * both axis scalers and the colour. InteractiveLineManager keeps isDrawn so that each draw is
 * paired with an erasing draw, and it hides the old line before moving its end points or changing
 * pen.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.Plots
{
    public abstract class LineManagerBase
    {
        private IPlotContainer plotContainer;
        private ScalarAxisScaler xAxisScaler;
        private ScalarAxisScaler yAxisScaler;

        // Current color of the line
        private Color color;

        public LineManagerBase(IPlotContainer plotContainer, ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler)
        {
            this.plotContainer = plotContainer;
            this.xAxisScaler = xAxisScaler;
            this.yAxisScaler = yAxisScaler;

            Color = Color.Black;

        }

        protected IPlotContainer PlotContainer
        {
            get { return plotContainer; }
        }

        protected ScalarAxisScaler XAxisScaler
        {
            get { return xAxisScaler; }
        }

        protected ScalarAxisScaler YAxisScaler
        {
            get { return yAxisScaler; }
        }

        public virtual Color Color
        {
            get
            {
                return color;
            }

            set
            {
                color = value;
            }
        }

        public abstract void SetLine(PointD start, PointD end);

        public abstract void Remove();
    }

    public class InteractiveLineManager : LineManagerBase
    {
        private GdiPen pen = new GdiPen(Color.Black, 0);

        private Point pt1, pt2;

        private bool isDrawn = false;

        public InteractiveLineManager(IPlotContainer plotContainer, ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler)
                : base(plotContainer, xAxisScaler, yAxisScaler)
        {
            UpdatePen();
        }

        private Color BackColor
        {
            get
            {
                Plot plot = PlotContainer.getPlot();
                return plot.getPlotPartBkColor();
            }
        }

        private void UpdatePen()
        {
            // This also runs from the base constructor through the Color override. C# runs field
            // initializers before that, so a pen already exists to dispose.
            pen.Dispose();

            Color backcolor = BackColor;

            // The pen holds background XOR wanted colour, so XOR-drawing it over background pixels
            // yields the wanted colour. For example, a white 0xFFFFFF background and black
            // 0x000000 give pen 0xFFFFFF, and white XOR that is black. XOR of two opaque ARGB
            // values zeroes alpha, hence the OR with 0xff000000.
            int premask = backcolor.ToArgb() ^ Color.ToArgb();
            Color c = Color.FromArgb(premask | unchecked((int)0xff000000));

            pen = new GdiPen(c, 0);

        }

        private void DoDraw(HybridGraphics g)
        {
            GdiGraphics gdiG = g.GdiGraphics;
            gdiG.DrawLine(pen, pt1, pt2, RasterOp.TargetXorPen);
        }

        public void Paint(HybridGraphics g)
        {
            if (isDrawn)
                DoDraw(g);
        }


        private void XORPaint()
        {
            if (isDrawn)
                using (HybridGraphics g = PlotContainer.CreateGraphics())
                    DoDraw(g);
        }

        public override Color Color
        {
            get
            {
                return base.Color;
            }

            set
            {
                // The line is erased with the old pen before the pen changes; otherwise the second
                // XOR would not cancel the first, and the old line would stay on screen.
                XORPaint();
                base.Color = value;
                UpdatePen();
                XORPaint();
            }
        }

        public override void SetLine(PointD from, PointD to)
        {
			Hide();
            // Plot coordinates are converted to screen pixels through the axis scalers.
            pt1 = new Point(XAxisScaler.PlotToScreen(from.X), YAxisScaler.PlotToScreen(from.Y));
            pt2 = new Point(XAxisScaler.PlotToScreen(to.X), YAxisScaler.PlotToScreen(to.Y));

            using(HybridGraphics g = PlotContainer.CreateGraphics())
			{
				DoDraw(g);
				isDrawn = true;
			}
        }

        public void Hide()
        {
            if (isDrawn)
            {
                XORPaint();
                isDrawn = false;
            }

        }

        public override void Remove()
        {
            Hide();
        }

    }
}
