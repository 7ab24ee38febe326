/*
 * Shows, as a page embedded in another window, a time plot with one curve per calorimeter for a
 * single signal type chosen with radio buttons. Each radio button's Tag is set to its position in
 * additionalSignalTypeRadios, and that position indexes tableNames, so both arrays must stay in
 * the same order. Changing the signal type rebuilds all curves from history tables named
 * channels[i].<field>. Each curve is tied to the calorimeter selector so its selection state can
 * be read per channel. The plotter runs only while the page is shown, through the
 * IDisplayStateListener callbacks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.UI;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal {
    // -------------------------------------------------------------------
    /// <summary>Viewer page for additional multical data.</summary>
    public class MulticalAdditionalDataPage : System.Windows.Forms.Form, GaltaVan.UI.IDisplayStateListener {
		/// <summary>
		/// 3600 s, so one hour of history is shown by default.
		/// </summary>
		private const double TIME_AXIS_RANGE = 3600.0;          // time axix in  seconds
		private MultiCalorimeterDevice device;
		private MultiCalorimeterDeviceCache deviceCache;
        private TablePlotter infoPlotter;
        /// <summary>
        /// Index into tableNames of the signal currently plotted; it starts at 0, the "signal"
        /// table.
        /// </summary>
        private int tagAdditionalSignalType = 0;            // int tag for signal type  

        /// <summary>
        /// Field names appended to each channel's table path; position i matches the radio button
        /// with tag i.
        /// </summary>
        private static readonly string[] tableNames = new string[] {  
			"signal",
			"filteredCorrP",
			"filteredDynCorrP",
			"rawP",
			"rawSignalSideA",
			"rawSignalSideB",
			"rawAD",
			"adAmpoulePressureSensor",
			"uAmpoulePressureSensor",
			"ampoulePressure",
			"ampouleATemperature",
			"ampouleBTemperature",
			"heatsinkTemperature"
		};

		/// <summary>
		/// Reads the selection state from the selector on each query, so curves follow selection
		/// changes without being rebuilt.
		/// </summary>
		private class SelectableCalorimeter : GaltaVan.UI.Plots.ISelectableObject {
			private MultiCalControl calSelector;
			private int index;
			internal SelectableCalorimeter(MultiCalControl calSelector, int index) {
				this.calSelector = calSelector;
				this.index = index;
			}

			public bool Selected { get { return calSelector.getSelected(index); } }
		}

		private System.Windows.Forms.RadioButton[] additionalSignalTypeRadios;

		/// <summary>
		/// The plotter is created only after InitializeComponent has wired the selector's
		/// SelectionChanged handler, which is why that handler checks for null.
		/// </summary>
		public MulticalAdditionalDataPage(MultiCalorimeterDevice device) {
			this.device = device;
			deviceCache =
				(MultiCalorimeterDeviceCache) DeviceCacheManager.GetDeviceCache(device);

			//// Required by the Windows Form Designer
			InitializeComponent();

			// Make this form a disembodied form

			FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			ShowInTaskbar = false;
			TopLevel = false;
			Dock = System.Windows.Forms.DockStyle.Fill;

			plotCalorimeterSelector.MulticalorimeterDevice = device;
			additionalSignalTypeRadios = new System.Windows.Forms.RadioButton[] {
				radioSignal,
				radioFiltP,
				radioFiltDynCorrP,
				radioRawP,
				radioRawA,
				radioRawB,
				radioRawAD,
				radioADPressure,
				radioUPressure,
				radioPressure,
				radioTempA,
				radioTempB,
				radioTempHeatsink
			};

			for (int i = 0 ; i < additionalSignalTypeRadios.Length ; i++) {
				System.Windows.Forms.RadioButton b = additionalSignalTypeRadios[i];
				// The designer sets every Tag to an empty string; it is replaced here with the
				// index so that GetIntTag can read it.
				additionalSignalTypeRadios[i].Tag = i;
				b.CheckedChanged += new System.EventHandler(signalTypeCheckedChanged);
			}

			// Create plotter object
            infoPlotter = new TablePlotter(
                 infoPlot,                
                  this, 
				  null,                    // no parent control
                  PlotterOptions.DEFAULT_OPTIONS,
				  TablePlotter.DeviceViewerState
               );
			infoPlotter.DefaultTimeAxisRangeLength = TIME_AXIS_RANGE; 

			addAdditionalDataCurves();
			// Checks radioSignal; the resulting CheckedChanged sees an unchanged tag and returns
			// without rebuilding.
			updateSignalTypeRadios();
		}

		protected override void Dispose(bool disposing) {
			if (disposing && components != null)
                components.Dispose();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Plotting starts and stops with page visibility.
		/// </summary>
		void GaltaVan.UI.IDisplayStateListener.OnShow() {			// From IDisplayStateListener
			infoPlotter.Start();
		}

		void GaltaVan.UI.IDisplayStateListener.OnHide() {			// From IDisplayStateListener
            infoPlotter.Stop();
		}
		#region //=== Private Members ===

		/// <summary>
		/// Checks only the button whose tag equals tagAdditionalSignalType and unchecks all others.
		/// </summary>
		void updateSignalTypeRadios() {
			for (int i = 0 ; i < additionalSignalTypeRadios.Length ; i++) {
				System.Windows.Forms.RadioButton b = additionalSignalTypeRadios[i];
				b.Checked = GetIntTag(b.Tag) == tagAdditionalSignalType;
			}
		}
   
		/// <summary>Add new set of curves when another strategy is required</summary>
		private void addAdditionalDataCurves() {
			try {
				infoPlotter.suspend();
				// Drops all current curves; the new set replaces them entirely.
				infoPlotter.removeAllEntries();
                string tableAndField = tableNames[tagAdditionalSignalType];

                DeviceRootReference baseRef = DeviceRootReference.GetRootReference(device);
                int numCal = deviceCache.GetNumCalorimeters();
                Configurator.MiniCalGrouping cfg = deviceCache.ConfigType;
                System.Drawing.Color[] colorSet = MultiCalorimeterPlotSettings.Colors;
                // Six-channel groupings use their own color set.
                if (cfg == Configurator.MiniCalGrouping.SIX || cfg == Configurator.MiniCalGrouping.SIX_PLUS_TWO)
                    colorSet = MultiCalorimeterPlotSettings.SixChColors;
                for (int i = 0; i < numCal; ++i) {
                    // Spreads channels evenly over the color set: with 12 colors and 6
                    // calorimeters, channels 0 to 5 take colors 0, 2, 4, 6, 8 and 10. With no
                    // calorimeters the loop does not run.
                    Color clr = colorSet[i * colorSet.Length / numCal];
                    // For channel 3 and tag 6 this gives "channels[3].rawAD".
                    string tableName = "channels[" + i + "]." + tableAndField;
                    string name = deviceCache.GetHistoryLocalizedName(tableName);
                    RootedValue rtRef = new RootedValue(baseRef, tableName, name);
                    SelectableCalorimeter sel = new SelectableCalorimeter(plotCalorimeterSelector, i);
                    TablePlotter.TablePlotEntry plotEntry =
                        TablePlotter.ExtractDefaultTablePlot(rtRef, null);
                    // Ties the curve to calorimeter i in the selector.
                    plotEntry.SelectableObject = sel;
                    infoPlotter.AddEntry(plotEntry);
				}
				infoPlotter.resume();

			} catch (GaltaVan.DataSets.DataSetException e) {        //should not happen
				// Data set errors are handed to Unexpected.exception instead of reaching the
				// caller.
				Unexpected.exception(e);
			}
		}

		/// <summary>
		/// Accepts the int tags set in the constructor and numeric strings; anything else throws
		/// ArgumentException.
		/// </summary>
		private int GetIntTag(object tag) {
			if (tag is int)
				return (int) tag;
			else if (tag is string)
                return int.Parse((string)tag);
			else 
				throw new System.ArgumentException("tag must be integer or string");
		}

		private void signalTypeCheckedChanged(object sender, System.EventArgs e) {
			System.Windows.Forms.RadioButton b = (System.Windows.Forms.RadioButton) sender;
			// Unchecking also raises CheckedChanged; only the newly checked button acts.
			if (b.Checked) {
				int prevStrategy = tagAdditionalSignalType;
				tagAdditionalSignalType = GetIntTag(b.Tag);
				// Returning on an unchanged tag stops a rebuild when updateSignalTypeRadios
				// re-checks the current button.
				if (tagAdditionalSignalType == prevStrategy)
					return;
				updateSignalTypeRadios();
				addAdditionalDataCurves();
			}
		}
		#endregion

		#region Windows Form Designer generated code
        private GaltaVan.UI.Plots.PlotControl infoPlot;
        private System.Windows.Forms.Panel infoPanel;
		private System.Windows.Forms.RadioButton radioRawAD;
		private System.Windows.Forms.RadioButton radioRawB;
		private System.Windows.Forms.RadioButton radioRawA;
		private System.Windows.Forms.RadioButton radioRawP;
		private System.Windows.Forms.RadioButton radioSignal;
		private MultiCalControl plotCalorimeterSelector;
		private System.Windows.Forms.Label label14;
		private System.Windows.Forms.RadioButton radioFiltDynCorrP;
		private System.Windows.Forms.RadioButton radioFiltP;
		private System.Windows.Forms.RadioButton radioTempHeatsink;
		private System.Windows.Forms.RadioButton radioTempB;
		private System.Windows.Forms.RadioButton radioTempA;
		private System.Windows.Forms.RadioButton radioPressure;
		private System.Windows.Forms.RadioButton radioUPressure;
		private System.Windows.Forms.RadioButton radioADPressure;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.infoPlot = new GaltaVan.UI.Plots.PlotControl();
			this.infoPanel = new System.Windows.Forms.Panel();
			this.radioPressure = new System.Windows.Forms.RadioButton();
			this.radioUPressure = new System.Windows.Forms.RadioButton();
			this.radioFiltDynCorrP = new System.Windows.Forms.RadioButton();
			this.radioFiltP = new System.Windows.Forms.RadioButton();
			this.radioTempHeatsink = new System.Windows.Forms.RadioButton();
			this.radioTempB = new System.Windows.Forms.RadioButton();
			this.radioTempA = new System.Windows.Forms.RadioButton();
			this.radioRawAD = new System.Windows.Forms.RadioButton();
			this.radioRawB = new System.Windows.Forms.RadioButton();
			this.radioRawA = new System.Windows.Forms.RadioButton();
			this.radioRawP = new System.Windows.Forms.RadioButton();
			this.radioSignal = new System.Windows.Forms.RadioButton();
			this.plotCalorimeterSelector = new MultiCalControl();
			this.label14 = new System.Windows.Forms.Label();
			this.radioADPressure = new System.Windows.Forms.RadioButton();
			this.infoPanel.SuspendLayout();
			this.SuspendLayout();
			// 
            // infoPlot
            // 
            this.infoPlot.AutoScaleX = false;
            this.infoPlot.AutoScaleY = false;
            this.infoPlot.BackColor = System.Drawing.Color.Black;
            this.infoPlot.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
            this.infoPlot.BoundingRectColor = System.Drawing.Color.White;
            this.infoPlot.Cursor = System.Windows.Forms.Cursors.Cross;
            this.infoPlot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.infoPlot.HasHorizontalScroller = true;
            this.infoPlot.HasVerticalScroller = true;
            this.infoPlot.Location = new System.Drawing.Point(0, 78);
            this.infoPlot.MajorGridLineColor = System.Drawing.Color.Green;
            this.infoPlot.MajorTickColor = System.Drawing.Color.White;
            this.infoPlot.MinorGridLineColor = System.Drawing.Color.Green;
            this.infoPlot.MinorTickColor = System.Drawing.Color.White;
            this.infoPlot.Name = "infoPlot";
            this.infoPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.PanAndZoom;
            this.infoPlot.Size = new System.Drawing.Size(872, 402);
            this.infoPlot.TabIndex = 2;
            this.infoPlot.TickTextColor = System.Drawing.Color.White;
            this.infoPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.Both;
            this.infoPlot.ZoomRectColor = System.Drawing.Color.White;
			// 
			// infoPanel
			// 
			this.infoPanel.Controls.Add(this.radioADPressure);
			this.infoPanel.Controls.Add(this.radioPressure);
			this.infoPanel.Controls.Add(this.radioUPressure);
			this.infoPanel.Controls.Add(this.radioFiltDynCorrP);
			this.infoPanel.Controls.Add(this.radioFiltP);
			this.infoPanel.Controls.Add(this.radioTempHeatsink);
			this.infoPanel.Controls.Add(this.radioTempB);
			this.infoPanel.Controls.Add(this.radioTempA);
			this.infoPanel.Controls.Add(this.radioRawAD);
			this.infoPanel.Controls.Add(this.radioRawB);
			this.infoPanel.Controls.Add(this.radioRawA);
			this.infoPanel.Controls.Add(this.radioRawP);
			this.infoPanel.Controls.Add(this.radioSignal);
			this.infoPanel.Controls.Add(this.plotCalorimeterSelector);
			this.infoPanel.Controls.Add(this.label14);
			this.infoPanel.Dock = System.Windows.Forms.DockStyle.Top;
			this.infoPanel.Location = new System.Drawing.Point(0, 0);
			this.infoPanel.Name = "infoPanel";
			this.infoPanel.Size = new System.Drawing.Size(872, 78);
			this.infoPanel.TabIndex = 3;
			// 
			// radioPressure
			// 
			this.radioPressure.AutoSize = true;
			this.radioPressure.Location = new System.Drawing.Point(633, 32);
			this.radioPressure.Name = "radioPressure";
			this.radioPressure.Size = new System.Drawing.Size(66, 17);
			this.radioPressure.TabIndex = 16;
			this.radioPressure.Tag = "";
			this.radioPressure.Text = "Pressure";
			// 
			// radioUPressure
			// 
			this.radioUPressure.AutoSize = true;
			this.radioUPressure.Location = new System.Drawing.Point(555, 32);
			this.radioUPressure.Name = "radioUPressure";
			this.radioUPressure.Size = new System.Drawing.Size(72, 17);
			this.radioUPressure.TabIndex = 15;
			this.radioUPressure.Tag = "";
			this.radioUPressure.Text = "uPressure";
			// 
			// radioFiltDynCorrP
			// 
			this.radioFiltDynCorrP.AutoSize = true;
			this.radioFiltDynCorrP.Location = new System.Drawing.Point(136, 32);
			this.radioFiltDynCorrP.Name = "radioFiltDynCorrP";
			this.radioFiltDynCorrP.Size = new System.Drawing.Size(80, 17);
			this.radioFiltDynCorrP.TabIndex = 14;
			this.radioFiltDynCorrP.Tag = "";
			this.radioFiltDynCorrP.Text = "filtDynCorrP";
			// 
			// radioFiltP
			// 
			this.radioFiltP.AutoSize = true;
			this.radioFiltP.Location = new System.Drawing.Point(84, 32);
			this.radioFiltP.Name = "radioFiltP";
			this.radioFiltP.Size = new System.Drawing.Size(42, 17);
			this.radioFiltP.TabIndex = 13;
			this.radioFiltP.Tag = "";
			this.radioFiltP.Text = "filtP";
			// 
			// radioTempHeatsink
			// 
			this.radioTempHeatsink.AutoSize = true;
			this.radioTempHeatsink.Location = new System.Drawing.Point(136, 55);
			this.radioTempHeatsink.Name = "radioTempHeatsink";
			this.radioTempHeatsink.Size = new System.Drawing.Size(80, 17);
			this.radioTempHeatsink.TabIndex = 12;
			this.radioTempHeatsink.Tag = "";
			this.radioTempHeatsink.Text = "T_Heatsink";
			// 
			// radioTempB
			// 
			this.radioTempB.AutoSize = true;
			this.radioTempB.Location = new System.Drawing.Point(84, 55);
			this.radioTempB.Name = "radioTempB";
			this.radioTempB.Size = new System.Drawing.Size(45, 17);
			this.radioTempB.TabIndex = 11;
			this.radioTempB.Tag = "";
			this.radioTempB.Text = "T_B";
			// 
			// radioTempA
			// 
			this.radioTempA.AutoSize = true;
			this.radioTempA.Location = new System.Drawing.Point(24, 55);
			this.radioTempA.Name = "radioTempA";
			this.radioTempA.Size = new System.Drawing.Size(45, 17);
			this.radioTempA.TabIndex = 10;
			this.radioTempA.Tag = "";
			this.radioTempA.Text = "T_A";
			// 
			// radioRawAD
			// 
			this.radioRawAD.AutoSize = true;
			this.radioRawAD.Location = new System.Drawing.Point(408, 32);
			this.radioRawAD.Name = "radioRawAD";
			this.radioRawAD.Size = new System.Drawing.Size(57, 17);
			this.radioRawAD.TabIndex = 6;
			this.radioRawAD.Tag = "";
			this.radioRawAD.Text = "rawAD";
			// 
			// radioRawB
			// 
			this.radioRawB.AutoSize = true;
			this.radioRawB.Location = new System.Drawing.Point(346, 32);
			this.radioRawB.Name = "radioRawB";
			this.radioRawB.Size = new System.Drawing.Size(49, 17);
			this.radioRawB.TabIndex = 5;
			this.radioRawB.Tag = "";
			this.radioRawB.Text = "rawB";
			// 
			// radioRawA
			// 
			this.radioRawA.AutoSize = true;
			this.radioRawA.Location = new System.Drawing.Point(286, 32);
			this.radioRawA.Name = "radioRawA";
			this.radioRawA.Size = new System.Drawing.Size(49, 17);
			this.radioRawA.TabIndex = 4;
			this.radioRawA.Tag = "";
			this.radioRawA.Text = "rawA";
			// 
			// radioRawP
			// 
			this.radioRawP.AutoSize = true;
			this.radioRawP.Location = new System.Drawing.Point(226, 32);
			this.radioRawP.Name = "radioRawP";
			this.radioRawP.Size = new System.Drawing.Size(49, 17);
			this.radioRawP.TabIndex = 3;
			this.radioRawP.Tag = "";
			this.radioRawP.Text = "rawP";
			// 
			// radioSignal
			// 
			this.radioSignal.AutoSize = true;
			this.radioSignal.Location = new System.Drawing.Point(24, 32);
			this.radioSignal.Name = "radioSignal";
			this.radioSignal.Size = new System.Drawing.Size(52, 17);
			this.radioSignal.TabIndex = 2;
			this.radioSignal.Tag = "";
			this.radioSignal.Text = "signal";
			// 
			// plotCalorimeterSelector
			// 
			this.plotCalorimeterSelector.BackColor = System.Drawing.SystemColors.Window;
			this.plotCalorimeterSelector.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
			this.plotCalorimeterSelector.DisableDisabledChannels = true;
			this.plotCalorimeterSelector.Location = new System.Drawing.Point(158, 4);
			this.plotCalorimeterSelector.Name = "plotCalorimeterSelector";
			this.plotCalorimeterSelector.SelectabilityCriterion = SelectabilityCriterion.Always;
			this.plotCalorimeterSelector.SelectedIndex = -1;
			this.plotCalorimeterSelector.SelectionMode = GaltaVan.UI.ElementSelectionMode.Single;
			this.plotCalorimeterSelector.Size = new System.Drawing.Size(226, 21);
			this.plotCalorimeterSelector.TabIndex = 0;
			this.plotCalorimeterSelector.Text = "multiCalControl1";
			this.plotCalorimeterSelector.SelectionChanged += new System.EventHandler(this.plotCalorimeterSelector_SelectionChanged);
			// 
			// label14
			// 
			this.label14.Location = new System.Drawing.Point(10, 7);
			this.label14.Name = "label14";
			this.label14.Size = new System.Drawing.Size(150, 14);
			this.label14.TabIndex = 1;
			this.label14.Text = "Choose calorimeters to view:";
			// 
			// radioADPressure
			// 
			this.radioADPressure.AutoSize = true;
			this.radioADPressure.Location = new System.Drawing.Point(471, 32);
			this.radioADPressure.Name = "radioADPressure";
			this.radioADPressure.Size = new System.Drawing.Size(78, 17);
			this.radioADPressure.TabIndex = 17;
			this.radioADPressure.Tag = "";
			this.radioADPressure.Text = "adPressure";
			// 
			// MulticalAdditionalDataPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(872, 480);
			this.Controls.Add(this.infoPlot);
			this.Controls.Add(this.infoPanel);
			this.Name = "MulticalAdditionalDataPage";
			this.ShowInTaskbar = false;
			this.Text = "MulticalAdditionalDataPage";
			this.infoPanel.ResumeLayout(false);
			this.infoPanel.PerformLayout();
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// This handler is wired in InitializeComponent, before infoPlotter is created, hence the
		/// null check; the redraw lets the SelectableCalorimeter entries show the new selection.
		/// </summary>
		private void plotCalorimeterSelector_SelectionChanged(object sender, System.EventArgs e) {
            if (infoPlotter != null)
                infoPlotter.UpdatePlot();
		}
	}
}
