/*
 * Edits a graph legend: its background box on one tab, and the selection and names of the graph's
 * plots on the other. The constructor takes over UICommandManager's active form, which Dispose
 * restores, wires the box control and fills the plot list. It then selects the first plot, if
 * there is one. A user's list selection flows through setSelectedPlots, which moves the
 * name-change handlers to the new plots, and updateSelectedPlots, which pushes that selection back
 * to the list rows and the plot name control. The updatingSelectedPlots flag keeps programmatic
 * list changes from re-entering that path.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Report.Graph
{

	/// <summary>
	/// Summary description for LegendPropertiesForm.
	/// </summary>
	public class LegendPropertiesForm : Form
	{
        /// <summary>
        /// Set while code itself clears, fills or selects rows of plotsListBox, so
        /// plotsListBox_SelectedIndexChanged ignores those events instead of feeding them back into
        /// setSelectedPlots.
        /// </summary>
        private bool updatingSelectedPlots;
        private System.Windows.Forms.TabControl tabControl;
        private System.Windows.Forms.TabPage tabPageBackground;
        private System.ComponentModel.Container components;
        private BoxPropertiesControl boxPropertiesControl;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.Button helpButton;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private DataSet layoutBoxData;
        private GraphManipulator graphManipulator;
		
		private LegendLayoutObjectInfo.LayoutType layoutType;
        private DataSet plotsData;
        /// <summary>
        /// UICommandManager's active form from before this form was constructed; Dispose puts it
        /// back.
        /// </summary>
        private ContainerControl oldActiveForm;
        private Panel panel5;
        private Panel panel4;
        private Label label46;
        private Button removePlotButton;
        private RefreshableListBox plotsListBox;
        private TabPage tabPagePlots;
        private PlotNameControl plotNameControl;

        public LegendPropertiesForm(DataSet layoutBoxData, GraphManipulator graphManipulator, LegendLayoutObjectInfo.LayoutType layoutType)
		{
			this.layoutBoxData = layoutBoxData;
			this.graphManipulator = graphManipulator;
			this.layoutType = layoutType;
            // Held for the form's lifetime; initPlotsListBox rebuilds the list from this same
            // object rather than asking graphManipulator again.
            plotsData = graphManipulator.getPlotsData();
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
            // Registers the form with DisplayStateTracker, whose IsVisible is consulted when
            // UpdateDataSetsRecursive decides whether to refresh IDisplayStateListener controls.
            DisplayStateTracker.TrackForm(this);

            oldActiveForm = UICommandManager.ActiveForm;
            UICommandManager.ActiveForm = this;

            // The background tab edits just the one layout box data set passed in.
            boxPropertiesControl.SetDataSets(new DataSet[] { layoutBoxData });
            boxPropertiesControl.PaintInterior += new PaintInteriorHandler(boxPropertiesControl_PaintInterior);
            boxPropertiesControl.PropertyChanged += new EventHandler(boxPropertiesControl_PropertyChanged);
        
            plotNameControl.GraphManipulator = graphManipulator;

			// The list must be filled before setSelectedPlot, because updateSelectedPlots marks
			// rows by matching their ids; with no plots nothing is selected and selectedPlotIds
			// stays empty.
			initPlotsListBox();
			if (plotsData.Count > 0) {
				string plotId = plotsData.getKeys()[0];

				setSelectedPlot(plotId);
			}
		}

        // This method is used to set the starting tab during the editing phase
        internal void SetSelectedPage(SubProperty subProperty) 
        {
            // Any other value leaves the tab control on its current page, which after construction
            // is the first tab because SelectedIndex is 0.
            switch(subProperty) 
            {
                case SubProperty.Background:
                    tabControl.SelectedTab = tabPageBackground;
                    break;
                case SubProperty.Plots:
                    tabControl.SelectedTab = tabPagePlots;
                    break;
                default:
                    break;
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            UpdatePreviewSize();
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Restoring the previous active form first returns command routing to it while
                // this form is torn down.
                UICommandManager.ActiveForm = oldActiveForm;
                // Detaches NameChanged from each selected plot's name value so those data sets
                // stop calling back into this form.
                for (int i = 0; i < selectedPlotDatas.Length; i++)
                {
                    selectedPlotDatas[i]
                        .getValue("name")
                        .ValueChanged.Remove(new ValueChangedEventHandler(NameChanged));
                }
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Linear search comparing ids with Equals; returns false when nothing is selected.
        /// </summary>
        private bool isPlotSelected(string plotId)
        {
            for (int i = 0; i < selectedPlotIds.Length; i++)
            {
                if (selectedPlotIds[i].Equals(plotId))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Clears the list and adds one PlotListEntry per plot in key enumeration order. The flag
        /// suppresses the selection events raised by Clear, and it is reset after the try/catch, so
        /// a DataSetException reported through Unexpected.exception can leave a partly filled list.
        /// </summary>
        public void initPlotsListBox()
        {
            updatingSelectedPlots = true;
            try
            {
                plotsListBox.Items.Clear();

                if (plotsData != null)
                {
                    KeyEnumerator keys = plotsData.enumerateKeys();

                    while (keys.hasMoreKeys())
                    {
                        string key = keys.nextKey();
                        DataSet plotData = plotsData.getDataSet(key);
                        plotsListBox.Items.Add(new PlotListEntry(plotData, key));
                    }
                }
            }
            catch (DataSetException ex)
            {
                Unexpected.exception(ex);
            }
            // The graph plot types is not used here but should be loaded at the time when the plots are created.
            ReportPlotType.getPlotTypes();

            updatingSelectedPlots = false;
        }


        private void RefreshPlotsListBox()
        {
            // RefreshStrings re-reads the entries' text, so a renamed plot shows its new
            // plain-text name.
            plotsListBox.RefreshStrings();
        }


        /// <summary>
        /// First mirrors selectedPlotIds onto the list rows under the flag, then gives the plot
        /// name control the selected data sets and refreshes its subscriber controls.
        /// </summary>
        private void updateSelectedPlots()
        {
            updatingSelectedPlots = true;
            //
            for (int i = 0; i < plotsListBox.Items.Count; i++)
            {
                PlotListEntry pl = (PlotListEntry)plotsListBox.Items[i];
                plotsListBox.SetSelected(i, isPlotSelected(pl.id));
            }

            updatingSelectedPlots = false;

            // The control gets its own copy because setSelectedPlots reuses and overwrites
            // selectedPlotDatas in place when the selection size is unchanged.
            DataSet[] dataSets = (DataSet[])selectedPlotDatas.Clone();
            plotNameControl.SetDataSet(dataSets, selectedPlotIds);
            //Done so that the displayed area can be updated when the plot name is changed.
            UpdateDataSetsRecursive(plotNameControl);
        }


        /// <summary>
        /// Walks ctrl and all its descendants, handing each ISubscriberControl the values that its
        /// DataSetKey selects from the given data sets.
        /// </summary>
        private void UpdateDataSetsRecursive(Control ctrl, DataSet[] dataSets)
		{
			if (ctrl is ISubscriberControl) 
			{
				ISubscriberControl subscriber = (ISubscriberControl)ctrl;
				string dataSetKey = subscriber.DataSetKey;
				Value[] dsValues = DataSetUtil.GetValues(dataSets, dataSetKey);
				subscriber.SetDataSetValues(dsValues);
			}
			for (int i = 0; i < ctrl.Controls.Count; i++) 
			{					
				UpdateDataSetsRecursive(ctrl.Controls[i], dataSets);
			}
		}

        /// <summary>
        /// A subscriber control re-reads its values before its children are visited. A visible
        /// IDisplayStateListener that is not a subscriber is refreshed after its children, by
        /// hiding and showing it.
        /// </summary>
        private void UpdateDataSetsRecursive(Control ctrl)
        {
            bool fetchedValue = false;
            if (ctrl is ISubscriberControl)
            {
                ISubscriberControl subscriber = (ISubscriberControl)ctrl;
                subscriber.FetchValues();
                fetchedValue = true;
            }
            for (int i = 0; i < ctrl.Controls.Count; i++)
            {
                UpdateDataSetsRecursive(ctrl.Controls[i]);
            }

            // Also update controls that implement IDisplayStateListener
            if (!fetchedValue && (ctrl is IDisplayStateListener) && (DisplayStateTracker.IsVisible(ctrl)))
            {
                // Controls that changes values, like DataGrids, should ideally be implemented
                // to be ISubscriberControl:s. However, for now, we simulate this behaviour by
                // calling OnHide()/OnShow() to update the values.
                IDisplayStateListener idsListener = (IDisplayStateListener)ctrl;

                idsListener.OnHide();
                idsListener.OnShow();
            }
        }

        /// <summary>
        /// Fires when a selected plot's name value changes, so the list text follows edits made in
        /// plotNameControl.
        /// </summary>
        private void NameChanged(object source, ValueChangedEventArgs e)
        {
            RefreshPlotsListBox();
        }


        /// <summary>
        /// Replaces the selection: detaches the old handlers, looks up each id in plotsData and
        /// attaches NameChanged to its name. An unknown id surfaces as ArgumentException; by then
        /// selectedPlotIds is already replaced and updateSelectedPlots is not reached.
        /// </summary>
        public void setSelectedPlots(string[] selectedPlotIds)
        {
            // Remove event handlers from selected plot datasets
            for (int i = 0; i < selectedPlotDatas.Length; i++)
            {
                selectedPlotDatas[i]
                    .getValue("name")
                    .ValueChanged.Remove(new ValueChangedEventHandler(NameChanged));
            }


            // The array is reallocated only when the count differs: for example, two selected to
            // two selected reuses it, while two to three allocates a new one.
            if (selectedPlotDatas.Length != selectedPlotIds.Length)
            {
                selectedPlotDatas = new DataSet[selectedPlotIds.Length];
            }
            this.selectedPlotIds = selectedPlotIds;
            try
            {
                for (int i = 0; i < selectedPlotIds.Length; i++)
                {
                    selectedPlotDatas[i] = plotsData.getDataSet(selectedPlotIds[i]);

                    selectedPlotDatas[i]
                        .getValue("name")
                        .ValueChanged.Add(new ValueChangedEventHandler(NameChanged));
                }
            } catch (DataSetException) {
                throw new ArgumentException("Unknown plotId supplied to setSelectedAxes");
            }
            updateSelectedPlots();
        }


        /// <summary>
        /// Null clears the selection by passing an empty id array.
        /// </summary>
        public void setSelectedPlot(string selectedPlotId)
        {
            if (selectedPlotId == null)
            {
                setSelectedPlots(new string[0]);
            }
            else
            {
                setSelectedPlots(new string[] { selectedPlotId });
            }
		}

        /// <summary>
        /// Parallel arrays: selectedPlotDatas[i] is the data set of selectedPlotIds[i]. They start
        /// empty so Dispose and setSelectedPlots can loop over them before any plot is selected.
        /// </summary>
        private string[] selectedPlotIds = new string[0];
        private DataSet[] selectedPlotDatas = new DataSet[0];

        /// <summary>
        /// Small cache class that contains the string for the plot list that
        /// allows for a non-Rich Text string to be stored in the list boxes
        /// </summary>
        sealed class PlotListEntry
        {
            internal PlotListEntry(DataSet plotData, string id) 
            {
                this.plotData = plotData;
                this.id = id;
            }

            /// <summary>
            /// Converts the RTF name to plain text, redoing the conversion only when the stored
            /// name differs from the one last converted. String.Equals also treats a first-time
            /// null cache as different. After reporting a DataSetException it returns null.
            /// </summary>
            public override string ToString()
            {
                try
                {
                    string currentName = plotData.getString("name");
                    if (!String.Equals(currentName, cacheName))
                    {
                        cacheName = currentName;
                        cachedPlainText = RichText.convertRTFtoPlainText(currentName);
                    }
                    return cachedPlainText;
                }
                catch (DataSetException ex)
                {
                    Unexpected.exception(ex);
                    return null;
                }
            }

            internal DataSet plotData;
            internal string id;
            string cacheName;
            string cachedPlainText;
        }

        
        private void UpdatePreviewSize() 
        {
        }

        private void boxPropertiesControl_PaintInterior(object sender, PaintInteriorEventArgs e)
        {
        }

        private void boxPropertiesControl_PropertyChanged(object sender, EventArgs e)
        {
            UpdatePreviewSize();        
        }

        private void InitializeComponent()
        {
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageBackground = new System.Windows.Forms.TabPage();
            this.boxPropertiesControl = new BoxPropertiesControl();
            this.tabPagePlots = new System.Windows.Forms.TabPage();
            this.panel5 = new System.Windows.Forms.Panel();
            this.plotNameControl = new global::GaltaVan.LabAssistant.Report.Graph.PlotNameControl();
            this.panel4 = new System.Windows.Forms.Panel();
            this.label46 = new System.Windows.Forms.Label();
            this.removePlotButton = new System.Windows.Forms.Button();
            this.plotsListBox = new GaltaVan.UI.RefreshableListBox();
            this.panel3 = new System.Windows.Forms.Panel();
            this.helpButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.tabControl.SuspendLayout();
            this.tabPageBackground.SuspendLayout();
            this.tabPagePlots.SuspendLayout();
            this.panel5.SuspendLayout();
            this.panel4.SuspendLayout();
            this.panel3.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPageBackground);
            this.tabControl.Controls.Add(this.tabPagePlots);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(666, 312);
            this.tabControl.TabIndex = 0;
            this.tabControl.SelectedIndexChanged += new System.EventHandler(this.tabControl_SelectedIndexChanged);
            // 
            // tabPageBackground
            // 
            this.tabPageBackground.Controls.Add(this.boxPropertiesControl);
            this.tabPageBackground.Location = new System.Drawing.Point(4, 22);
            this.tabPageBackground.Name = "tabPageBackground";
            this.tabPageBackground.Size = new System.Drawing.Size(658, 286);
            this.tabPageBackground.TabIndex = 0;
            this.tabPageBackground.Text = "Background";
            // 
            // boxPropertiesControl
            // 
            this.boxPropertiesControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.boxPropertiesControl.Location = new System.Drawing.Point(0, 0);
            this.boxPropertiesControl.Name = "boxPropertiesControl";
            this.boxPropertiesControl.Size = new System.Drawing.Size(658, 286);
            this.boxPropertiesControl.TabIndex = 0;
            // 
            // tabPagePlots
            // 
            this.tabPagePlots.Controls.Add(this.panel5);
            this.tabPagePlots.Controls.Add(this.panel4);
            this.tabPagePlots.Location = new System.Drawing.Point(4, 22);
            this.tabPagePlots.Name = "tabPagePlots";
            this.tabPagePlots.Size = new System.Drawing.Size(658, 286);
            this.tabPagePlots.TabIndex = 3;
            this.tabPagePlots.Text = "Plots";
            // 
            // panel5
            // 
            this.panel5.Controls.Add(this.plotNameControl);
            this.panel5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel5.Location = new System.Drawing.Point(140, 0);
            this.panel5.Name = "panel5";
            this.panel5.Size = new System.Drawing.Size(518, 286);
            this.panel5.TabIndex = 1;
            this.panel5.Text = "panel5";
            // 
            // plotNameControl
            // 
            this.plotNameControl.Location = new System.Drawing.Point(4, 4);
            this.plotNameControl.Name = "plotNameControl";
            this.plotNameControl.Size = new System.Drawing.Size(510, 256);
            this.plotNameControl.TabIndex = 0;
            // 
            // panel4
            // 
            this.panel4.Controls.Add(this.label46);
            this.panel4.Controls.Add(this.removePlotButton);
            this.panel4.Controls.Add(this.plotsListBox);
            this.panel4.Dock = System.Windows.Forms.DockStyle.Left;
            this.panel4.Location = new System.Drawing.Point(0, 0);
            this.panel4.Name = "panel4";
            this.panel4.Size = new System.Drawing.Size(140, 286);
            this.panel4.TabIndex = 0;
            this.panel4.Text = "panel4";
            // 
            // label46
            // 
            this.label46.Location = new System.Drawing.Point(4, 6);
            this.label46.Name = "label46";
            this.label46.Size = new System.Drawing.Size(100, 16);
            this.label46.TabIndex = 1;
            this.label46.Text = "Choose plot(s):";
            // 
            // removePlotButton
            // 
            this.removePlotButton.Location = new System.Drawing.Point(6, 258);
            this.removePlotButton.Name = "removePlotButton";
            this.removePlotButton.Size = new System.Drawing.Size(128, 23);
            this.removePlotButton.TabIndex = 2;
            this.removePlotButton.Text = "Remove plot";
            this.removePlotButton.Click += new System.EventHandler(this.removePlotButton_Click);
            // 
            // plotsListBox
            // 
            this.plotsListBox.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            this.plotsListBox.Location = new System.Drawing.Point(4, 22);
            this.plotsListBox.Name = "plotsListBox";
            this.plotsListBox.SelectionMode = System.Windows.Forms.SelectionMode.MultiExtended;
            this.plotsListBox.Size = new System.Drawing.Size(130, 225);
            this.plotsListBox.TabIndex = 0;
            this.plotsListBox.SelectedIndexChanged += new System.EventHandler(this.plotsListBox_SelectedIndexChanged);
            // 
            // panel3
            // 
            this.panel3.Controls.Add(this.helpButton);
            this.panel3.Controls.Add(this.cancelButton);
            this.panel3.Controls.Add(this.okButton);
            this.panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel3.Location = new System.Drawing.Point(0, 312);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(666, 44);
            this.panel3.TabIndex = 2;
            this.panel3.Text = "panel3";
            // 
            // helpButton
            // 
            this.helpButton.Location = new System.Drawing.Point(576, 10);
            this.helpButton.Name = "helpButton";
            this.helpButton.TabIndex = 2;
            this.helpButton.Text = "Help";
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(496, 10);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            // 
            // okButton
            // 
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(416, 10);
            this.okButton.Name = "okButton";
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            // 
            // LegendPropertiesForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(666, 356);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.panel3);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(672, 388);
            this.Name = "LegendPropertiesForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Legend Properties";
            this.tabControl.ResumeLayout(false);
            this.tabPageBackground.ResumeLayout(false);
            this.tabPagePlots.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.panel4.ResumeLayout(false);
            this.panel3.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdatePreviewSize();
        }

        internal enum SubProperty
        {
            Background,
            Plots
        }

        /// <summary>
        /// Collects the ids of all selected rows in list order and applies them.
        /// updateSelectedPlots then re-marks the rows under the flag, so this handler does not
        /// recurse.
        /// </summary>
        private void plotsListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (updatingSelectedPlots) {
                return;
            }

            System.Collections.ArrayList selectedPlots = new System.Collections.ArrayList();
            for (int i = 0; i < plotsListBox.Items.Count; i++) {
                if (plotsListBox.GetSelected(i)) {
                    PlotListEntry pl = (PlotListEntry)plotsListBox.Items[i];
                    selectedPlots.Add(pl.id);
                }
            }

            string[] plotIds = new string[selectedPlots.Count];
            selectedPlots.CopyTo(plotIds);
            setSelectedPlots(plotIds);
        }

        /// <summary>
        /// Removes every selected plot, rebuilds the list and selects the plot now at the lowest
        /// removed index. For example, removing B and D from A,B,C,D leaves A,C, and index 1
        /// selects C. Removing C and D leaves A,B, and index 2 is clamped to 1, selecting B.
        /// </summary>
        private void removePlotButton_Click(object sender, EventArgs e)
        {
            updatingSelectedPlots = true;
           

            // Remains -1 when no row was selected; in that case nothing is reselected after the
            // rebuild.
            int firstRemovedPlotIndex = -1;

            for (int i = 0; i < plotsListBox.Items.Count; i++)
            {
                if (plotsListBox.GetSelected(i))
                {
                    // The list box itself is not changed until initPlotsListBox runs, so row
                    // indexes stay stable while this loop removes plots.
                    graphManipulator.removePlot(((PlotListEntry)plotsListBox.Items[i]).id);
                    if (firstRemovedPlotIndex < 0)
                    {
                        firstRemovedPlotIndex = i;
                    }
                }
            }

            updatingSelectedPlots = false;

            initPlotsListBox();

            if (firstRemovedPlotIndex >= 0)
            {
                if (firstRemovedPlotIndex >= plotsListBox.Items.Count)
                {
                    // if all items from the index and UP was removed, select
                    // the upper element of the remaining sequence (no matter what)
                    firstRemovedPlotIndex = plotsListBox.Items.Count - 1;
                }
                // Select the plot on firstRemovedPlotIndex if it's still valid
                string selectedPlotId = (firstRemovedPlotIndex >= 0) ? ((PlotListEntry)plotsListBox.Items[firstRemovedPlotIndex]).id : null;
                // If every plot was removed, the index clamps to -1, the id is null and the
                // selection is cleared.
                setSelectedPlot(selectedPlotId);
            }
        }
    }
}
