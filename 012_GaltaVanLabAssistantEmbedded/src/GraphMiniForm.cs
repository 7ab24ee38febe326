/*
 * Shows a small borderless plot of an EmbeddedGraphInfo's entries in a 128 by 80 form with a black
 * plot control that draws no ticks or axis texts. As in GraphForm, the table plotter is rebuilt
 * from the full entry list on every add or remove, runs only while the form is displayed, and the
 * handlers are detached on dispose.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.UI.Plots ;
using GaltaVan.LabAssistant.UI.Plots ;


namespace GaltaVan.LabAssistant.Embedded {
	/// <summary>
	/// Summary description for GraphMiniForm.
	/// </summary>
	public class GraphMiniForm : System.Windows.Forms.Form, IDisplayStateListener {
		private System.ComponentModel.Container components; 
        private EmbeddedGraphInfo graphInfo;
        private PlotControl plotControl;
        private GaltaVan.LabAssistant.UI.Plots.TablePlotter tablePlotter;

        public GraphMiniForm(EmbeddedGraphInfo graphInfo) {
            InitializeComponent();
            this.graphInfo = graphInfo;
            // The plotter draws into the designer-created plotControl, so InitializeComponent must
            // run first; it uses options 0 and the mini-plot state.
            tablePlotter = new GaltaVan.LabAssistant.UI.Plots.TablePlotter(this.plotControl, 0,
                GaltaVan.LabAssistant.UI.Plots.TablePlotter.MiniPlotState);

            // Initial fill before subscribing, so entries already present appear.
            UpdateTablePlotter();

            graphInfo.EntryAdded += new PlotEntryEventHandler(GraphInfo_EntryAdded);
            graphInfo.EntryRemoved += new PlotEntryEventHandler(GraphInfo_EntryRemoved);
        }



        private void UpdateTablePlotter() {
            // Every change clears and re-adds all entries between suspend and resume; nothing is
            // updated incrementally.
            tablePlotter.suspend();
            tablePlotter.removeAllEntries();
            foreach (TablePlotter.PlotEntry e in graphInfo.Entries) {
                tablePlotter.AddEntry(e);
            }
            tablePlotter.resume();
        }

        private void GraphInfo_EntryAdded(object source, PlotEntryEventArgs e) {
            UpdateTablePlotter();
        }
        private void GraphInfo_EntryRemoved(object source, PlotEntryEventArgs e) {
            UpdateTablePlotter();
        }


        #region IDisplayStateListener Members

        void IDisplayStateListener.OnShow() {
            // The isStarted checks here and in OnHide keep repeated show or hide calls from
            // starting or stopping the plotter twice.
            if (!tablePlotter.isStarted()) {
                tablePlotter.Start();
            }
        }

        void IDisplayStateListener.OnHide() {
            if (tablePlotter.isStarted()) {
                tablePlotter.Stop();
            } 
        }

        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                // Unsubscribing with new delegates matches the ones added, since delegates compare
                // by target and method.
                graphInfo.EntryAdded -= new PlotEntryEventHandler(GraphInfo_EntryAdded);
                graphInfo.EntryRemoved -= new PlotEntryEventHandler(GraphInfo_EntryRemoved);
                if (components != null) {
                    components.Dispose();
                  } 
            } 
            base.Dispose( disposing ); 
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.plotControl = new GaltaVan.UI.Plots.PlotControl();
            this.SuspendLayout();
            // 
            // plotControl
            // 
            this.plotControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                | System.Windows.Forms.AnchorStyles.Left) 
                | System.Windows.Forms.AnchorStyles.Right));
            this.plotControl.AxisLineWidth = 0;
            this.plotControl.BackColor = System.Drawing.Color.Black;
            this.plotControl.BoundingRectColor = System.Drawing.Color.White;
            this.plotControl.DrawAxisTexts = false;
            this.plotControl.DrawTicks = false;
            this.plotControl.DrawTickTexts = false;
            this.plotControl.Location = new System.Drawing.Point(4, 4);
            this.plotControl.MajorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.MajorTickColor = System.Drawing.Color.White;
            this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.MinorTickColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.plotControl.Name = "plotControl";
            this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.plotControl.Size = new System.Drawing.Size(120, 72);
            this.plotControl.TabIndex = 0;
            this.plotControl.TickTextColor = System.Drawing.Color.White;
            this.plotControl.ZoomRectColor = System.Drawing.Color.White;
            // 
            // GraphMiniForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(128, 80);
            this.ControlBox = false;
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.plotControl});
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GraphMiniForm";
            this.ShowInTaskbar = false;
            this.Text = "GraphMiniForm";
            this.ResumeLayout(false);
        }
        #endregion
    }
}
