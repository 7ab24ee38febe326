/*
 * Shows a full plot of the entries held by an EmbeddedGraphInfo, titled with its name. The plotter
 * is rebuilt from the whole entry list whenever an entry is added or removed, and it runs only
 * while the form is displayed, driven by the display-state callbacks. Disposing detaches the event
 * handlers so the graph info no longer holds a reference to the form.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.LabAssistant.UI.Plots;

namespace GaltaVan.LabAssistant.Embedded {
	/// <summary>
	/// Summary description for GraphForm.
	/// </summary>
	public class GraphForm : System.Windows.Forms.Form, IDisplayStateListener {
		private System.ComponentModel.Container components; 
        private TablePlotter plotter; 
        private EmbeddedGraphInfo graphInfo;


        public GraphForm(EmbeddedGraphInfo graphInfo) {
            InitializeComponent();
            this.graphInfo = graphInfo;
            this.Text = graphInfo.Name;

            // Dataset-viewer options with E added; the plotter below draws both the upper and
            // lower elements.
            PlotterOptions options =
                TablePlotter.DataSetViewerOptions | PlotterOptions.E;


            plotter = new TablePlotter(this, 
                PlotterElement.Upper | PlotterElement.Lower,
                options,
                TablePlotter.DataSetViewerState); 
            plotter.UseRootName = true;

            // Fills the plotter once before subscribing, so entries present at construction are
            // shown.
            UpdatePlotter();

            graphInfo.EntryAdded += new PlotEntryEventHandler(GraphInfo_EntryAdded);
            graphInfo.EntryRemoved += new PlotEntryEventHandler(GraphInfo_EntryRemoved);
        }

        private void UpdatePlotter() {
            // Rebuilds rather than patches: all entries are removed and re-added between suspend
            // and resume, so the plotter mirrors graphInfo.Entries in its order.
            plotter.suspend();
            plotter.removeAllEntries();
            foreach (TablePlotter.PlotEntry e in graphInfo.Entries) {
                plotter.AddEntry(e);
            }
            plotter.resume();
        }

        private void GraphInfo_EntryAdded(object source, PlotEntryEventArgs e) {
            UpdatePlotter();
        }
        private void GraphInfo_EntryRemoved(object source, PlotEntryEventArgs e) {
            UpdatePlotter();
        }


        #region IDisplayStateListener Members

        void IDisplayStateListener.OnShow() {
            // Guarded by isStarted so repeated show or hide calls never start or stop the plotter
            // twice.
            if (!plotter.isStarted()) {
                plotter.Start();
            }
        }

        void IDisplayStateListener.OnHide() {
            if (plotter.isStarted()) {
                plotter.Stop();
            } 
        }

        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if (graphInfo != null) {
                    // Removing a freshly built delegate works because delegates compare equal by
                    // target and method.
                    graphInfo.EntryAdded -= new PlotEntryEventHandler(GraphInfo_EntryAdded);
                    graphInfo.EntryRemoved -= new PlotEntryEventHandler(GraphInfo_EntryRemoved);
                }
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
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(572, 402);
            this.Name = "GraphForm";
            this.Text = "GraphForm";
        }
        #endregion
    }
}
