using System;
using System.Windows.Forms;

using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.Threading;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices {
    /// <summary> This form is used to add new tables after the first tables are created.  This
    /// makes it possible to add tables after the default table is created. </summary>
    public class AdditionalDataForm : Form, IDisplayStateListener {

        /// <summary>
        /// One hour expressed in seconds, the default length of the visible time axis.
        /// </summary>
        private const double TIME_AXIS_RANGE = 3600; // 1 hr  
        private TablePlotter addInfoPlotter;
        private RootReference rootReference;


        /// <summary> Construct a AdditionalDataForm.
        ///
        /// @param rootRef is the root reference of the tables to draw. </summary>
        public AdditionalDataForm(RootReference rootReference) 
        {
            this.rootReference = rootReference;

            // Start Visual
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;

            // Create the plotter control.
            addInfoPlotter = new TablePlotter(this,
				PlotterElement.TIME_AXIS | PlotterElement.X_GRID |
				PlotterElement.Y_GRID | PlotterElement.LEGEND |
				PlotterElement.Y_AXIS_SELECTOR,
                PlotterOptions.NEGATIVE_TIME_AXIS 
                | PlotterOptions.SELECT_SINGLE_ENTRY |
				PlotterOptions.SELECT_SINGLE_VALUE,
                TablePlotter.DeviceViewerState);
            addInfoPlotter.DefaultTimeAxisRangeLength = TIME_AXIS_RANGE;
            // Tables added later start unchecked, so nothing is plotted until the user selects an
            // entry.
            addInfoPlotter.setDefaultCheckstate(false);
            
            // Set form properties
            TopLevel = false;
            this.Dock = System.Windows.Forms.DockStyle.Fill;
         }

        /// <summary> Adds a table to the AdditionalDataForm </summary>
        public void addTable(String name, String path) 
        {
            // Each table is resolved from the root reference by path and carries the given name,
            // which also becomes the legend label.
            RootedValue table = new RootedValue(rootReference, path, name);
            
            TablePlotter.TablePlotEntry newEntry = new TablePlotter.TablePlotEntry(name);
            newEntry.TableReference = table;
            newEntry.Selected = false;

            addInfoPlotter.AddEntry(newEntry);
        }


        //***********************************************
        //***********************************************
        //******************Interface functions

        void IDisplayStateListener.OnShow() 
        {
            // Plotting runs only while the form is visible; OnHide stops it again.
            addInfoPlotter.Start();
        }

        void IDisplayStateListener.OnHide() 
        {
            addInfoPlotter.Stop();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
        }

        
    }
}
