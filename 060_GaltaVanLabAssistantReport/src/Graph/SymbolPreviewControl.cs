/*
 * A small preview plot that shows a fixed three-point curve, so curve appearance settings can be
 * seen before they are applied. The constructor builds the plot with axes, grid text and
 * interaction turned off and adds the one curve. Each internal property setter then changes the
 * curve or the plot background and calls UpdatePlot at once, so the preview redraws after every
 * single change.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class SymbolPreviewControl : System.Windows.Forms.UserControl, IDisplayStateListener
	{
        /// <summary>
        /// The only plot part; every appearance property reads or writes through it.
        /// </summary>
        private GaltaVan.UI.Plots.XYCurve xyCurve;
        /// <summary>
        /// Kept so the Symbol getter returns the exact object last assigned.
        /// </summary>
        private GaltaVan.UI.Plots.DataSymbol symbol;
        /// <summary>
        /// The control ignores show and hide notifications.
        /// </summary>
        void IDisplayStateListener.OnShow()
        {
        }
        void IDisplayStateListener.OnHide()
        {
        }
        private PlotControl plotControl;
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = new System.ComponentModel.Container();

        /// <summary>
        /// Sets the same plot settings again after the designer call, then fixes the axes and
        /// supplies the sample data.
        /// </summary>
        public SymbolPreviewControl()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
            plotControl.BackColor = System.Drawing.Color.Black;
            plotControl.BorderStyle = ControlBorderStyle.None;
            plotControl.BoundingRectColor = System.Drawing.Color.White;
            plotControl.Dock = System.Windows.Forms.DockStyle.Fill;
            plotControl.DrawAxisTexts = false;
            plotControl.DrawBoundingRect = false;
            plotControl.DrawTicks = false;
            plotControl.DrawTickTexts = false;
            plotControl.Enabled = false;
            plotControl.Location = new System.Drawing.Point(0, 0);
            plotControl.MajorGridLineColor = System.Drawing.Color.Green;
            plotControl.MajorTickColor = System.Drawing.Color.White;
            plotControl.MinorGridLineColor = System.Drawing.Color.Green;
            plotControl.MinorTickColor = System.Drawing.Color.White;
            plotControl.Name = "plotControl";
            plotControl.PlotMode = StandardPlotMode.NoInteraction;
            plotControl.Size = new System.Drawing.Size(150, 150);
            plotControl.TabIndex = 0;
            plotControl.TickTextColor = System.Drawing.Color.White;
            plotControl.ZoomDirection = ZoomDirection.Both;
            plotControl.ZoomRectColor = System.Drawing.Color.White;

            // Auto-scaling is off, so the fixed ranges below stay in place whatever data is shown.
            plotControl.AutoScaleY = false;
            plotControl.AutoScaleX = false;

            ScalarAxis xAxis = plotControl.getDefaultXAxis();
            ScalarAxis yAxis = plotControl.getDefaultYAxis();

            // With x in -1..1 and y in 0..1, the sample points (-0.7, 0.3), (0, 0.2) and (0.7,
            // 0.5) all sit inside the view with a margin.
            xAxis.setRange( new Range( -1.0, 1.0 ) );
            yAxis.setRange( new Range( 0.0, 1.0 ) );
            GaltaVan.DataSets.TableValue table = new GaltaVan.DataSets.TableValue();
            // The write lock is held only while the columns are filled; the using block releases
            // it before the data array and curve are built on the table.
            using( table.lockNonRecursive( GaltaVan.DataSets.LockType.WRITE ) )
            {
                // x values go into a time column, so the data array below looks up "time" for its
                // x and "y" for its y.
                IDoubleVector xData = table.addTimeColumn( "time" );
                IDoubleVector yData = table.addDoubleColumn( "y" );
                xData.Add( -0.7 );
                yData.Add( 0.3 );
                xData.Add( 0.0 );
                yData.Add( 0.2 );
                xData.Add( 0.7 );
                yData.Add( 0.5 );
            }
            UI.Plots.TablePlotDataArray data = new GaltaVan.LabAssistant.UI.Plots.TablePlotDataArray( table, "time", "y" );
            
            xyCurve = new XYCurve( xAxis, yAxis, data );
            plotControl.addPlotPart( xyCurve );
        }
        /// <summary>
        /// Marks the plot dirty, recomputes it, then calls Update so the repaint happens now rather
        /// than on a later message.
        /// </summary>
        private void UpdatePlot()
        {
            plotControl.Invalidate();
            plotControl.updatePlot();
            plotControl.Update();
        }

        internal Color BackgroundColor
        {
            get{return plotControl.PlotPartBackColor;}
            set{plotControl.PlotPartBackColor = value; UpdatePlot();}
        }
        internal int DataConnect
        {
            get{return xyCurve.curveAppearance.dataConnect;}
            set{xyCurve.curveAppearance.dataConnect = value; UpdatePlot();}
        }
        
        internal Color CurveColor
        {
            get{return xyCurve.getCurveLinePenColor();}
            set{xyCurve.setCurveLinePenColor( value ); UpdatePlot();}
        }
        /// <summary>
        /// Write-only; the width is given in millimeters, not pixels.
        /// </summary>
        internal float CurveWidth
        {
            set{xyCurve.setCurveLinePenWidth( value, GraphicsUnit.Millimeter ); UpdatePlot();}
        }
        internal DataSymbol Symbol
        {
            get{return symbol;}
            // Stores the symbol both here, for the getter, and on the curve appearance, which is
            // what is drawn.
            set{symbol = value; xyCurve.curveAppearance.symbol = value; UpdatePlot();}
        }
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        private void InitializeComponent()
        {
            this.plotControl = new PlotControl();
            this.SuspendLayout();
            // 
            // plotControl
            // 
            plotControl.BackColor = System.Drawing.Color.Black;
            plotControl.BorderStyle = ControlBorderStyle.None;
            plotControl.BoundingRectColor = System.Drawing.Color.White;
            plotControl.Dock = System.Windows.Forms.DockStyle.Fill;
            plotControl.DrawAxisTexts = false;
            plotControl.DrawBoundingRect = false;
            plotControl.DrawTicks = false;
            plotControl.DrawTickTexts = false;
            plotControl.Enabled = false;
            plotControl.Location = new System.Drawing.Point(0, 0);
            plotControl.MajorGridLineColor = System.Drawing.Color.Green;
            plotControl.MajorTickColor = System.Drawing.Color.White;
            plotControl.MinorGridLineColor = System.Drawing.Color.Green;
            plotControl.MinorTickColor = System.Drawing.Color.White;
            plotControl.Name = "plotControl";
            plotControl.PlotMode = StandardPlotMode.NoInteraction;
            plotControl.Size = new System.Drawing.Size(150, 150);
            plotControl.TabIndex = 0;
            plotControl.TickTextColor = System.Drawing.Color.White;
            plotControl.ZoomDirection = ZoomDirection.Both;
            plotControl.ZoomRectColor = System.Drawing.Color.White;
            // 
            // SymbolPreviewControl
            // 
            this.Controls.Add(this.plotControl);
            this.Name = "SymbolPreviewControl";
            this.ResumeLayout(false);

        }
    }
}
