/*
 * Draws one vertical line across the plot area with an XOR raster operation, so drawing the same
 * line a second time erases it and restores the plot underneath. The line is placed either at a
 * fixed screen x or at a plot x that Paint converts back to a screen position on each repaint.
 * isDrawn records whether the line is on screen, and erasing and recoloring rely on it to keep the
 * XOR draws paired.
 */
using System;
using GaltaVan.UI.Plots;
using GaltaVan.Drawing;
using System.Drawing;

namespace GaltaVan.LabAssistant.UI.Plots
{
	public class InteractiveVLineManager
	{
		#region Fields

		private IPlotContainer plotContainer;
		private ScalarAxisScaler xAxisScaler;
		private ScalarAxisScaler yAxisScaler;
		private System.Drawing.Color color;
		private GdiPen pen = new GdiPen( Color.Black, 0.0f );
		private float drawnXCoord;
		bool isDrawn;
		private double? m_setPlotCoord;

		#endregion

		#region Constructors

		public InteractiveVLineManager( IPlotContainer plotContainer, ScalarAxisScaler xAxisScaler, ScalarAxisScaler yAxisScaler )
		{
			this.plotContainer = plotContainer;
			this.xAxisScaler = xAxisScaler;
			this.yAxisScaler = yAxisScaler;
			// Runs UpdatePen, which asks the container for its plot, so the container must already
			// supply a plot at construction.
			this.Color = Color.LightYellow;
		}

		#endregion

		#region Private properties

		private IPlotContainer PlotContainer
		{
			get { return plotContainer; }
		}

		private Color BackColor
		{
			get
			{
				Plot plot = PlotContainer.getPlot();
				return plot.getPlotPartBkColor();
			}
		}

		#endregion

		#region Private instance methods

		private void DoDraw( HybridGraphics g )
		{
			GdiGraphics gr = g.GdiGraphics;

			Plot plot = PlotContainer.getPlot();
			RectangleF plotRect = plot.PlotPartArea;

			gr.DrawLine( pen, drawnXCoord, plotRect.Top, drawnXCoord, plotRect.Bottom, RasterOp.TargetXorPen );
		}

		#endregion

		#region Public instance methods

		public void Paint( HybridGraphics g )
		{
			if( isDrawn )
			{
				// Set only by SetLinePlot, so the line follows the axis scaling; null keeps the
				// last pixel position.
				if( m_setPlotCoord.HasValue )
				{
					int xScreen = xAxisScaler.PlotToScreen( m_setPlotCoord.Value );
					drawnXCoord = xScreen;
				}
				DoDraw( g );
			}
		}

		private void XORPaint()
		{
			if( isDrawn )
			{
				using( HybridGraphics g = PlotContainer.CreateGraphics() )
				{
					Paint( g );
				}
			}
		}
		#endregion

		#region Public properties

		private void UpdatePen()
		{
			pen.Dispose();

			Color backColor = BackColor;
			// The pen is the background XOR the wanted color, so XORing it onto that background
			// gives the wanted color. Example: white 0xFFFFFFFF with LightYellow 0xFFFFFFE0 gives
			// 0x1F, forced opaque to 0xFF00001F; XOR onto white yields 0xFFFFFFE0.
			int tmp = backColor.ToArgb() ^ Color.ToArgb();
			Color dotColor = Color.FromArgb( tmp | unchecked((int) 0xFF000000) );
			pen = new GdiPen( dotColor, 0.0f );
		}


		public Color Color
		{
			get
			{
				return color;
			}
			set
			{
				// Erases the line with the old pen before the pen changes, then redraws it with
				// the new one.
				XORPaint();
				color = value;
				UpdatePen();
				XORPaint();
			}
		}
		#endregion

		#region Private methods

		private void DoSetLineScreen( float screenPosition )
		{
			Hide();
			using( HybridGraphics g = PlotContainer.CreateGraphics() )
			{
				Plot plot = PlotContainer.getPlot();
				RectangleF plotRect = plot.PlotPartArea;
				// Only x is tested; a position outside the plot area leaves the line hidden and
				// isDrawn false.
				if( plotRect.Contains( screenPosition, plotRect.Top ) )
				{
					drawnXCoord = screenPosition;
					DoDraw( g );
					isDrawn = true;
				}
			}
		}

		#endregion Private methods 

		#region Public methods
		public void SetLineScreen( float screenPosition )
		{
			this.m_setPlotCoord = null;
			DoSetLineScreen( screenPosition );
		}

		public void SetLinePlot( double position )
		{
			m_setPlotCoord = position;
			int xScreen = xAxisScaler.PlotToScreen( position );
			DoSetLineScreen( xScreen );
		}

		public void Hide()
		{
			if( isDrawn )
			{
				XORPaint();
				isDrawn = false;
			}
		}
		#endregion
	}
}
