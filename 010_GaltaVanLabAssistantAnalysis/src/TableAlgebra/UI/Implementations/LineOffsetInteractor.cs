/*
 * Lets the user drag the preview line on a plot to change its offset and slope, writing each new
 * pair back to the properties control. A press that hits the preview line starts a drag, provided
 * offset, slope and origin are all known. Starting a drag captures the mouse and records the axis
 * position under the pointer, the axis change per screen pixel and the starting parameters. Each
 * move and the final release recompute offset and slope from the pointer's screen distance to the
 * press point. A non-left press during a drag stops it. The cursor is an open hand over the line
 * and a closed hand while dragging.
 */
using GaltaVan.Drawing;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.UI.Plots;

using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations
{
    internal class LineOffsetInteractor : PlotInteractorAdapter {

        // Private members
        //

        // Accessor callback
        private readonly LineOffsetPropertiesControl m_lineOffsetPropertiesControl;
        
        // Services
        private readonly TablePlotter m_tablePlotter;
        private readonly TablePlotter.PlotEntry m_entryPreview;
        private readonly IPlotContainer m_plotContainer;
       
        // Interactor state
        private bool m_isDragging = false;
        private ScalarAxis m_xAxis;                     // In effect if dragging
        private ScalarAxis m_yAxis;                     // In effect if dragging
        /// <summary>
        /// Axis units per one-pixel step at the press point, in x and y, used to turn screen deltas
        /// into axis deltas.
        /// </summary>
        private PointD m_dAxisdScreen;                  // In effect if dragging
        /// <summary>
        /// Axis coordinates of the press point.
        /// </summary>
        private PointD m_axisOrigin;                    // In effect if dragging
        private double m_initialOffset;                 // In effect if dragging
        private double m_initialSlope;                  // In effect if dragging
        private double m_initialOrigin;                 // In effect if dragging

        protected static readonly Cursor HandCursor = new Cursor(typeof(EventMover), "hand_horiz.cur");
        protected static readonly Cursor ClosedHandCursor = new Cursor(typeof(EventMover), "closedhand_horiz.cur");
        
        // Constructor
        //
        internal LineOffsetInteractor(
            LineOffsetPropertiesControl lineOffsetPropertiesControl,
            TablePlotter tablePlotter,
            TablePlotter.PlotEntry entryPreview)
        {
            m_lineOffsetPropertiesControl = lineOffsetPropertiesControl;
            m_tablePlotter = tablePlotter;
            m_entryPreview = entryPreview;
            m_plotContainer = tablePlotter.getPlotControl().getPlotContainer();
        }

        /// <summary>
        /// Horizontal drag distance, in pixels, at which offset and slope changes are weighted
        /// equally.
        /// </summary>
        private int SlopePixelThreshold { get { return 100; } }

        /// <summary>
        /// A point hits when its distance from the preview's plot part is within the plot's maximum
        /// hit distance.
        /// </summary>
        private bool DoesHit(Point pt) {
            Plot plot = m_plotContainer.getPlot();
            PlotPart plotPart = m_tablePlotter.getPlotPart(m_entryPreview);
            float distance = plotPart.distanceFromPoint(pt);
            return distance <= plot.MaxHitDistance;
        }
        
	    // Find the axis of the specified type
        private ScalarAxis FindAxis(AxisType axisType) {
		    // Returns the first scalar axis of the requested type; otherwise it falls back to the
		    // default X axis for X and the default Y axis for any other type.
		    PlotControl plotControl = m_tablePlotter.getPlotControl();
	    	IPlotContainer plotContainer = plotControl.getPlotContainer();
            
            foreach(Axis aAxis in plotControl.getAxes()) {
                ScalarAxis scAxis = aAxis as ScalarAxis;
                if (scAxis != null && scAxis.AxisType == axisType)
                     return scAxis;
            }
            
            if (axisType == AxisType.X)
                return plotControl.getDefaultXAxis();
            
            return plotControl.getDefaultYAxis();
        }
        
        private void UpdateParameters(Point pt) {
            // Screen distance of the pointer from the press point.
            double dxs = pt.X - m_xAxis.AxisToScreenDouble(m_axisOrigin.X);
            double dys = pt.Y - m_yAxis.AxisToScreenDouble(m_axisOrigin.Y);

            double absDxs = Math.Abs(dxs);
            double pixelThreshold = SlopePixelThreshold;
            double velocityPreference;
            // velocityPreference weights slope change against offset change. With Alt held it is a
            // hard switch: 1 at 100 or more horizontal pixels, else 0. Otherwise it rises smoothly
            // as dxs²/(100²+dxs²): 0 at dxs 0, 0.5 at 100 and 0.9 at 300.
            if ((Control.ModifierKeys & Keys.Alt) != 0) {
                bool haveManySlopeUnits = absDxs >= pixelThreshold;
                velocityPreference = haveManySlopeUnits ? 1.0 : 0;
            } else {
                double den = pixelThreshold*pixelThreshold + dxs*dxs;
                double num = dxs*dxs;
                velocityPreference = num/den;
            }
            double originPreference = 1 - velocityPreference;
            double dys1 = dys*m_dAxisdScreen.Y;
            double dxs1 = dxs*m_dAxisdScreen.X;
            double dys2 = dys1;
            double dys3 = 0;
            double dydx = 0;
            double dAxd = 0;
            // The slope is computed only after at least one pixel of horizontal travel, which
            // keeps a near-zero x delta out of the division.
            if (absDxs >= 1.0) {
                dydx = dys1/dxs1;
                // Offset change implied by the new slope at the press point's x distance from the
                // effective origin.
                dAxd = -(m_axisOrigin.X - m_initialOrigin)*dydx;
            }
            
            // Example: a purely vertical drag has dxs 0, so velocityPreference and dydx are 0; the
            // slope stays unchanged and the offset moves by minus the vertical axis delta. dys3 is
            // always 0, so the origin weight never changes the slope.
            double p = m_initialOffset - originPreference*dys2 - velocityPreference*dAxd;
            double q = m_initialSlope - originPreference*dys3 - velocityPreference*dydx;
            
            m_lineOffsetPropertiesControl.SetOffsetAndSlope(p, q);
        }

        /// <summary>
        /// Ends the drag and releases capture; offset and slope already sent by earlier moves are
        /// left as they are.
        /// </summary>
        private void Cancel() {
            m_isDragging = false;
            m_plotContainer.setCapture(false);
        }
        //
        // Public members
        //
        public override void Paint(GaltaVan.Drawing.HybridGraphics g, RectangleF paintRect) {}
        
        public override bool mouseMove(MouseEventArgs e, Keys modifierKeys, bool handled) {
            if (!m_isDragging)
                return false;

            Point pt = new Point(e.X, e.Y);
            UpdateParameters(pt);
            return true;
        }
         
        public override bool mouseUp(MouseEventArgs e, Keys modifierKeys, bool handled) {
            // The release point gets one last update before the drag ends.
            if (m_isDragging) {
                Point pt = new Point(e.X, e.Y);
                UpdateParameters(pt);
                
                m_isDragging = false;
                m_plotContainer.setCapture(false);
                return true;
            }
            return false;
        }
         
        public override bool mouseDown(MouseEventArgs e, Keys modifierKeys, bool handled) {
            // Pressing any non-left button during a drag ends it.
            if (m_isDragging && e.Button != MouseButtons.Left) {
                Cancel();
                return true;
            }
            
            Point pt = new Point(e.X, e.Y);
            if (!DoesHit(pt))
                return false;

            double? offset = m_lineOffsetPropertiesControl.CurrentOffset;
            double? slope = m_lineOffsetPropertiesControl.CurrentSlope;
            double? origin = m_lineOffsetPropertiesControl.CurrentEffectiveOrigin;
            // Without all three current values there is nothing to start from, so the press is
            // declined.
            if (offset == null || slope == null || origin == null)
                return false;
            m_isDragging = true;

            // Calculate initial state and all that
            Plot plot = m_plotContainer.getPlot();
            // Capture taken here is released by mouseUp or Cancel.
            m_plotContainer.setCapture(true);
            
            m_xAxis = FindAxis(AxisType.X);
            m_yAxis = FindAxis(AxisType.Y);
            
            m_axisOrigin = new PointD(
                m_xAxis.ScreenToAxis(pt.X),
                m_yAxis.ScreenToAxis(pt.Y));
            
            double dxa;
            double dya;
            // Converts the pixel one step right and down to measure axis units per pixel at this
            // spot.
            dxa = m_xAxis.ScreenToAxis(pt.X + 1) - m_axisOrigin.X;
            dya = m_yAxis.ScreenToAxis(pt.Y + 1) - m_axisOrigin.Y;
            m_dAxisdScreen = new PointD(dxa, dya);
            m_initialOffset = offset.Value;
            m_initialSlope = slope.Value;
            m_initialOrigin = origin.Value;

            return true;
        }
         
        public override Cursor getCursor(int cursorPosX, int cursorPosY) {
            if (m_isDragging)
                return ClosedHandCursor;

            // The hand appears only where a drag could actually start, using the same checks as
            // mouseDown.
            double? offset = m_lineOffsetPropertiesControl.CurrentOffset;
            double? slope = m_lineOffsetPropertiesControl.CurrentSlope;
            double? origin = m_lineOffsetPropertiesControl.CurrentEffectiveOrigin;
            if (offset == null || slope == null || origin == null)
                return null;
            
            Point pt = new Point(cursorPosX, cursorPosY);
            if (DoesHit(pt))
                return HandCursor;
            
            return null;
        }
    }
    
}
