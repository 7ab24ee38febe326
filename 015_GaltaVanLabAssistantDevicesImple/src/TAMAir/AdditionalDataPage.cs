/*
 * Builds a window of per-calorimeter plots for a TAM Air device, with a TablePlotter driving the
 * plot control on one tab page. The constructor first creates the designer controls, then the
 * plotter, an offset/gain command bar and the curves. AddCurves adds one entry per calorimeter and
 * signal-type checkbox, plus five device-wide tables. A per-channel curve counts as selected only
 * while its checkbox is checked and its calorimeter is chosen in the selector, and both kinds of
 * change just ask the plotter to redraw. Plotting runs between OnShow and OnHide, which start and
 * stop the plotter.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    public class AdditionalDataPage : Form, IDisplayStateListener
    {
        /// <summary>
        /// Equals 3600 and is handed to the plotter as its default time-axis range length.
        /// </summary>
        const double TimeAxisRange = 60 * 60;	//60 min range by default

        private TAMAirDevice device;
        private TAMAirDeviceCache deviceCache;
        private RootReference rootReference;


        private TablePlotter infoPlotter;
        /// <summary>
        /// Guards OnShow and OnHide so the plotter is started or stopped only when the shown state
        /// actually changes.
        /// </summary>
        private bool isShown;
        /// <summary>
        /// The order here sets the order of entries that AddCurves adds for each calorimeter; each
        /// checkbox's TableName is the last segment of a channel history path.
        /// </summary>
        private TablePlotCheckbox[] signalTypeCheckBoxes;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TabPage tabPageAdditionalData;
        private GaltaVan.LabAssistant.UI.TablePlotCheckbox checkboxRawAD;
        private GaltaVan.LabAssistant.UI.TablePlotCheckbox checkboxSignal;
        private GaltaVan.LabAssistant.UI.TablePlotCheckbox checkboxRawP;
        private System.Windows.Forms.Panel panel1;
        private GaltaVan.UI.Plots.PlotControl plotControlAdditionalData;
        private System.Windows.Forms.Panel panelCurveSelection;
        internal System.Windows.Forms.TabControl tabControlAdditionalData;
        private TAMAirCalControl calorimeterSelectorAdditional;
        private GaltaVan.LabAssistant.UI.TablePlotCheckbox checkboxRawU;
        private GaltaVan.LabAssistant.UI.TablePlotCheckbox checkboxRawPA;
        private GaltaVan.LabAssistant.UI.TablePlotCheckbox checkboxRawPB;
        private GaltaVan.LabAssistant.UI.TablePlotCheckbox checkboxFiltDynCorrP;
        private GaltaVan.LabAssistant.UI.TablePlotCheckbox checkboxFiltP;


        public AdditionalDataPage(TAMAirDevice device)
            : base()
        {
            // Must run first, because the plotter, the selector assignment and the checkbox array
            // below all use controls created here.
            this.InitializeComponent();

            this.device = device;
            deviceCache = (TAMAirDeviceCache)DeviceCacheManager.GetDeviceCache(device);
            rootReference = DeviceRootReference.GetRootReference(device);

            infoPlotter = new TablePlotter(plotControlAdditionalData,
                tabPageAdditionalData, panelCurveSelection,
                PlotterOptions.ListenForCommands | PlotterOptions.PlotPerformanceGraph,
                TablePlotter.DeviceViewerState);
            UICommandManager.AddControlBar(tabPageAdditionalData, new StaticCommandSet(new UICommand[]{
                LabAssistantCommand.SUBTRACT_OFFSET,
                LabAssistantCommand.DEFINE_GAIN }));
            infoPlotter.DefaultTimeAxisRangeLength = TimeAxisRange;

            calorimeterSelectorAdditional.TAMAirDevice = device;

            // Filled before AddCurves, which loops over this array.
            signalTypeCheckBoxes = new TablePlotCheckbox[] {
                checkboxSignal,
                checkboxFiltP,
                checkboxFiltDynCorrP,
                checkboxRawP,
                checkboxRawU,
                checkboxRawAD,
                checkboxRawPA,
                checkboxRawPB
            };

            AddCurves();
        }

        /// <summary>
        /// Adds one device-wide table, addressed by a path relative to the root reference and
        /// labelled with name; the entry starts with Selected set to false.
        /// </summary>
        private void AddTable(string name, string path)
        {
            GaltaVan.DataSets.RootedValue tableRef = new GaltaVan.DataSets.RootedValue(rootReference, path, name);
            TablePlotter.TablePlotEntry entry = new TablePlotter.TablePlotEntry(name);
            entry.TableReference = tableRef;
            entry.Selected = false;
            infoPlotter.AddEntry(entry);
        }

        private void AddCurves()
        {
            try
            {
                DeviceRootReference deviceRefRoot = DeviceRootReference.GetRootReference(device);

                int numCalorimeters = device.NumCalorimeters;
                // Channel-major loop: with N calorimeters and the eight checkboxes it adds 8*N
                // entries, e.g. channels[0].signal, channels[0].filteredCorrP, and so on.
                for (int i = 0; i < numCalorimeters; i++)
                {
                    for (int j = 0; j < signalTypeCheckBoxes.Length; j++)
                    {
                        TablePlotCheckbox cbSignalType = signalTypeCheckBoxes[j];
                        string tableName = cbSignalType.TableName;
                        string path = "channels[" + i + "]." + tableName;

                        device.GetHistory(path);	// Throws exception if invalid
                        string label = device.GetHistoryLocalizedName(path);

                        GaltaVan.DataSets.RootedValue tableRef =
                            new GaltaVan.DataSets.RootedValue(deviceRefRoot, path, label);

                        TablePlotter.TablePlotEntry entry =
                            TablePlotter.ExtractDefaultTablePlot(tableRef, null);

                        // Ties the entry's selection to checkbox cbSignalType and calorimeter i
                        // through SelectableCalorimeter.Selected.
                        entry.SelectableObject = new SelectableCalorimeter(this, i, cbSignalType);

                        System.Drawing.Color col = cbSignalType.LegendColor;
                        Color modifiedColor = System.Drawing.Color.FromArgb(0xFF, 0x80, 0xFF);
                        // The weight falls from 1 for channel 0 toward e^-1 (about 0.37) for the
                        // last channel, so later channels drift from the checkbox color toward
                        // (255,128,255).
                        double colorFactor = Math.Exp(-(double)i / numCalorimeters);

                        // Each component mixes two values in 0-255, so the result stays in range;
                        // e.g. with 4 calorimeters, channel 2 has a factor of exp(-0.5), about
                        // 0.607, and a red (255,0,0) legend gives (255,50,100).
                        entry.Color = System.Drawing.Color.FromArgb(
                            (int)(col.R * colorFactor + modifiedColor.R * (1 - colorFactor)),
                            (int)(col.G * colorFactor + modifiedColor.G * (1 - colorFactor)),
                            (int)(col.B * colorFactor + modifiedColor.B * (1 - colorFactor)));

                        infoPlotter.AddEntry(entry);
                    }
                }
            }
            catch (GaltaVan.DataSets.DataSetException e)
            {
                // Reached when a channel path raises this exception type: entries already added
                // stay, the rest of both loops is skipped, and the tables below are still added.
                Unexpected.exception(e);
            }

            // These come after the try block, so they are added even when a channel path raised
            // the caught exception.
            AddTable("heatsinkTopT", "heatsinkTopTemperature");
            AddTable("heatsinkBottomT", "heatsinkBottomTemperature");
            AddTable("rawRoomT", "rawRoomTemperature");
            AddTable("roomT", "roomTemperature");
            AddTable("uHeaterRef", "uHeaterRef");


        }

        #region IDisplayStateListener Members

        void IDisplayStateListener.OnShow()
        {
            try
            {
                if (!isShown)
                {
                    // The flag is set before Start, so if Start throws, isShown stays true and the
                    // next OnHide will still call Stop.
                    isShown = true;
                    infoPlotter.Start();
                }
            }
            catch (Exception ex)
            {
                // Failures are passed to the exception manager instead of leaving this handler.
                DeviceExceptionManager.OnShowFailed(ex);
            }
        }

        void IDisplayStateListener.OnHide()
        {
            try
            {
                if (isShown)
                {
                    isShown = false;
                    infoPlotter.Stop();
                }
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.OnHideFailed(ex);
            }
        }

        #endregion

        private void checkboxRawP_Click(object sender, EventArgs e)
        {

        }

        private void checkboxSignal_Click(object sender, EventArgs e)
        {

        }

        private void checkboxRawU_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// The designer code wires all eight signal checkboxes' CheckedChanged to this handler,
        /// which only asks the plotter to redraw.
        /// </summary>
        private void signalTypeCheckedChanged(object sender, EventArgs e)
        {
            infoPlotter.UpdatePlot();
        }

        /// <summary>
        /// A change of calorimeter selection changes what SelectableCalorimeter.Selected returns,
        /// so the plot is redrawn.
        /// </summary>
        private void calorimeterSelectorAdditional_SelectionChanged(object sender, EventArgs e)
        {
            infoPlotter.UpdatePlot();
        }

        #region Selectable objects

        /// <summary>
        /// Gives each per-channel entry a read-only selection state that is worked out from the
        /// live UI controls and not stored.
        /// </summary>
        private class SelectableCalorimeter : ISelectableObject
        {
            private AdditionalDataPage owner;
            private int indexChannel;
            TablePlotCheckbox cbSignalType;

            internal SelectableCalorimeter(AdditionalDataPage owner, int indexChannel, TablePlotCheckbox cbSignalType)
            {
                this.owner = owner;
                this.indexChannel = indexChannel;
                this.cbSignalType = cbSignalType;
            }

            public bool Selected
            {
                get
                {
                    // True only when both hold; e.g. with Signal checked but channel 1 not
                    // selected, channel 1's Signal entry reports false.
                    return (cbSignalType.Checked && owner.calorimeterSelectorAdditional.getSelected(indexChannel));
                }
            }
        }

        #endregion

        #region Windows Form Designer generated code
        #pragma warning disable 1591

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControlAdditionalData = new System.Windows.Forms.TabControl();
            this.tabPageAdditionalData = new System.Windows.Forms.TabPage();
            this.plotControlAdditionalData = new GaltaVan.UI.Plots.PlotControl();
            this.panelCurveSelection = new System.Windows.Forms.Panel();
            this.panel1 = new System.Windows.Forms.Panel();
            this.checkboxFiltDynCorrP = new GaltaVan.LabAssistant.UI.TablePlotCheckbox();
            this.checkboxFiltP = new GaltaVan.LabAssistant.UI.TablePlotCheckbox();
            this.checkboxRawPB = new GaltaVan.LabAssistant.UI.TablePlotCheckbox();
            this.checkboxRawPA = new GaltaVan.LabAssistant.UI.TablePlotCheckbox();
            this.checkboxRawU = new GaltaVan.LabAssistant.UI.TablePlotCheckbox();
            this.calorimeterSelectorAdditional = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir.TAMAirCalControl();
            this.checkboxRawP = new GaltaVan.LabAssistant.UI.TablePlotCheckbox();
            this.checkboxRawAD = new GaltaVan.LabAssistant.UI.TablePlotCheckbox();
            this.checkboxSignal = new GaltaVan.LabAssistant.UI.TablePlotCheckbox();
            this.tabControlAdditionalData.SuspendLayout();
            this.tabPageAdditionalData.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControlAdditionalData
            // 
            this.tabControlAdditionalData.Controls.Add(this.tabPageAdditionalData);
            this.tabControlAdditionalData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlAdditionalData.Location = new System.Drawing.Point(0, 0);
            this.tabControlAdditionalData.Name = "tabControlAdditionalData";
            this.tabControlAdditionalData.SelectedIndex = 0;
            this.tabControlAdditionalData.Size = new System.Drawing.Size(742, 488);
            this.tabControlAdditionalData.TabIndex = 0;
            // 
            // tabPageAdditionalData
            // 
            this.tabPageAdditionalData.Controls.Add(this.plotControlAdditionalData);
            this.tabPageAdditionalData.Controls.Add(this.panelCurveSelection);
            this.tabPageAdditionalData.Controls.Add(this.panel1);
            this.tabPageAdditionalData.Location = new System.Drawing.Point(4, 22);
            this.tabPageAdditionalData.Name = "tabPageAdditionalData";
            this.tabPageAdditionalData.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageAdditionalData.Size = new System.Drawing.Size(734, 462);
            this.tabPageAdditionalData.TabIndex = 0;
            this.tabPageAdditionalData.Text = "Additional data";
            this.tabPageAdditionalData.UseVisualStyleBackColor = true;
            // 
            // plotControlAdditionalData
            // 
            this.plotControlAdditionalData.BackColor = System.Drawing.Color.Black;
            this.plotControlAdditionalData.BoundingRectColor = System.Drawing.Color.White;
            this.plotControlAdditionalData.Dock = System.Windows.Forms.DockStyle.Fill;
            this.plotControlAdditionalData.Location = new System.Drawing.Point(3, 64);
            this.plotControlAdditionalData.MajorGridLineColor = System.Drawing.Color.Green;
            this.plotControlAdditionalData.MajorTickColor = System.Drawing.Color.White;
            this.plotControlAdditionalData.MinorGridLineColor = System.Drawing.Color.Green;
            this.plotControlAdditionalData.MinorTickColor = System.Drawing.Color.White;
            this.plotControlAdditionalData.Name = "plotControlAdditionalData";
            this.plotControlAdditionalData.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.PerformanceGraph;
            this.plotControlAdditionalData.Size = new System.Drawing.Size(728, 395);
            this.plotControlAdditionalData.TabIndex = 22;
            this.plotControlAdditionalData.TickTextColor = System.Drawing.Color.White;
            this.plotControlAdditionalData.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.HorizontalAndVertical;
            this.plotControlAdditionalData.ZoomRectColor = System.Drawing.Color.White;
            // 
            // panelCurveSelection
            // 
            this.panelCurveSelection.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelCurveSelection.Location = new System.Drawing.Point(3, 54);
            this.panelCurveSelection.Name = "panelCurveSelection";
            this.panelCurveSelection.Size = new System.Drawing.Size(728, 10);
            this.panelCurveSelection.TabIndex = 23;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.checkboxFiltDynCorrP);
            this.panel1.Controls.Add(this.checkboxFiltP);
            this.panel1.Controls.Add(this.checkboxRawPB);
            this.panel1.Controls.Add(this.checkboxRawPA);
            this.panel1.Controls.Add(this.checkboxRawU);
            this.panel1.Controls.Add(this.calorimeterSelectorAdditional);
            this.panel1.Controls.Add(this.checkboxRawP);
            this.panel1.Controls.Add(this.checkboxRawAD);
            this.panel1.Controls.Add(this.checkboxSignal);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panel1.Location = new System.Drawing.Point(3, 3);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(728, 51);
            this.panel1.TabIndex = 21;
            // 
            // checkboxFiltDynCorrP
            // 
            this.checkboxFiltDynCorrP.Checked = false;
            this.checkboxFiltDynCorrP.LegendColors = new System.Drawing.Color[] {
        System.Drawing.Color.DarkKhaki};
            this.checkboxFiltDynCorrP.Location = new System.Drawing.Point(359, 5);
            this.checkboxFiltDynCorrP.Name = "checkboxFiltDynCorrP";
            this.checkboxFiltDynCorrP.Size = new System.Drawing.Size(105, 17);
            this.checkboxFiltDynCorrP.TabIndex = 26;
            this.checkboxFiltDynCorrP.TableName = "filteredDynCorrP";
            this.checkboxFiltDynCorrP.Tag = "";
            this.checkboxFiltDynCorrP.Text = "FiltDynCorrP";
            this.checkboxFiltDynCorrP.CheckedChanged += new System.EventHandler(this.signalTypeCheckedChanged);
            // 
            // checkboxFiltP
            // 
            this.checkboxFiltP.Checked = false;
            this.checkboxFiltP.LegendColors = new System.Drawing.Color[] {
        System.Drawing.Color.Chocolate};
            this.checkboxFiltP.Location = new System.Drawing.Point(270, 5);
            this.checkboxFiltP.Name = "checkboxFiltP";
            this.checkboxFiltP.Size = new System.Drawing.Size(72, 17);
            this.checkboxFiltP.TabIndex = 25;
            this.checkboxFiltP.TableName = "filteredCorrP";
            this.checkboxFiltP.Tag = "";
            this.checkboxFiltP.Text = "FiltP";
            this.checkboxFiltP.CheckedChanged += new System.EventHandler(this.signalTypeCheckedChanged);
            // 
            // checkboxRawPB
            // 
            this.checkboxRawPB.Checked = false;
            this.checkboxRawPB.LegendColors = new System.Drawing.Color[] {
        System.Drawing.Color.Pink};
            this.checkboxRawPB.Location = new System.Drawing.Point(270, 28);
            this.checkboxRawPB.Name = "checkboxRawPB";
            this.checkboxRawPB.Size = new System.Drawing.Size(85, 17);
            this.checkboxRawPB.TabIndex = 24;
            this.checkboxRawPB.TableName = "rawSignalSideB";
            this.checkboxRawPB.Tag = "";
            this.checkboxRawPB.Text = "RawP_B";
            this.checkboxRawPB.CheckedChanged += new System.EventHandler(this.signalTypeCheckedChanged);
            // 
            // checkboxRawPA
            // 
            this.checkboxRawPA.Checked = false;
            this.checkboxRawPA.LegendColors = new System.Drawing.Color[] {
        System.Drawing.Color.Fuchsia};
            this.checkboxRawPA.Location = new System.Drawing.Point(179, 28);
            this.checkboxRawPA.Name = "checkboxRawPA";
            this.checkboxRawPA.Size = new System.Drawing.Size(85, 17);
            this.checkboxRawPA.TabIndex = 23;
            this.checkboxRawPA.TableName = "rawSignalSideA";
            this.checkboxRawPA.Tag = "";
            this.checkboxRawPA.Text = "RawP_A";
            this.checkboxRawPA.CheckedChanged += new System.EventHandler(this.signalTypeCheckedChanged);
            // 
            // checkboxRawU
            // 
            this.checkboxRawU.Checked = false;
            this.checkboxRawU.LegendColors = new System.Drawing.Color[] {
        System.Drawing.Color.Yellow};
            this.checkboxRawU.Location = new System.Drawing.Point(548, 5);
            this.checkboxRawU.Name = "checkboxRawU";
            this.checkboxRawU.Size = new System.Drawing.Size(80, 17);
            this.checkboxRawU.TabIndex = 22;
            this.checkboxRawU.TableName = "rawU";
            this.checkboxRawU.Tag = "";
            this.checkboxRawU.Text = "RawU";
            this.checkboxRawU.CheckedChanged += new System.EventHandler(this.signalTypeCheckedChanged);
            // 
            // calorimeterSelectorAdditional
            // 
            this.calorimeterSelectorAdditional.BackColor = System.Drawing.SystemColors.Window;
            this.calorimeterSelectorAdditional.BorderStyle = GaltaVan.UI.ControlBorderStyle.FixedSingle;
            this.calorimeterSelectorAdditional.DisableDisabledChannels = true;
            this.calorimeterSelectorAdditional.Location = new System.Drawing.Point(5, 3);
            this.calorimeterSelectorAdditional.Name = "calorimeterSelectorAdditional";
            this.calorimeterSelectorAdditional.SelectabilityCriterion = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir.SelectabilityCriterion.Always;
            this.calorimeterSelectorAdditional.SelectedIndex = -1;
            this.calorimeterSelectorAdditional.SelectionMode = GaltaVan.UI.ElementSelectionMode.MultiSimple;
            this.calorimeterSelectorAdditional.Size = new System.Drawing.Size(152, 21);
            this.calorimeterSelectorAdditional.TabIndex = 21;
            this.calorimeterSelectorAdditional.Text = "tamAirCalControl1";
            this.calorimeterSelectorAdditional.SelectionChanged += new System.EventHandler(this.calorimeterSelectorAdditional_SelectionChanged);
            // 
            // checkboxRawP
            // 
            this.checkboxRawP.Checked = false;
            this.checkboxRawP.LegendColors = new System.Drawing.Color[] {
        System.Drawing.Color.Cyan};
            this.checkboxRawP.Location = new System.Drawing.Point(470, 5);
            this.checkboxRawP.Name = "checkboxRawP";
            this.checkboxRawP.Size = new System.Drawing.Size(72, 17);
            this.checkboxRawP.TabIndex = 20;
            this.checkboxRawP.TableName = "rawP";
            this.checkboxRawP.Tag = "";
            this.checkboxRawP.Text = "RawP";
            this.checkboxRawP.CheckedChanged += new System.EventHandler(this.signalTypeCheckedChanged);
            // 
            // checkboxRawAD
            // 
            this.checkboxRawAD.Checked = false;
            this.checkboxRawAD.LegendColors = new System.Drawing.Color[] {
        System.Drawing.Color.SpringGreen};
            this.checkboxRawAD.Location = new System.Drawing.Point(622, 5);
            this.checkboxRawAD.Name = "checkboxRawAD";
            this.checkboxRawAD.Size = new System.Drawing.Size(80, 17);
            this.checkboxRawAD.TabIndex = 19;
            this.checkboxRawAD.TableName = "rawAD";
            this.checkboxRawAD.Tag = "";
            this.checkboxRawAD.Text = "RawAD";
            this.checkboxRawAD.CheckedChanged += new System.EventHandler(this.signalTypeCheckedChanged);
            // 
            // checkboxSignal
            // 
            this.checkboxSignal.Checked = true;
            this.checkboxSignal.LegendColors = new System.Drawing.Color[] {
        System.Drawing.Color.Red};
            this.checkboxSignal.Location = new System.Drawing.Point(179, 5);
            this.checkboxSignal.Name = "checkboxSignal";
            this.checkboxSignal.Size = new System.Drawing.Size(72, 17);
            this.checkboxSignal.TabIndex = 18;
            this.checkboxSignal.TableName = "signal";
            this.checkboxSignal.Tag = "";
            this.checkboxSignal.Text = "Signal";
            this.checkboxSignal.CheckedChanged += new System.EventHandler(this.signalTypeCheckedChanged);
            // 
            // AdditionalDataPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(742, 488);
            this.Controls.Add(this.tabControlAdditionalData);
            this.Name = "AdditionalDataPage";
            this.Text = "AdditionalDataPage";
            this.tabControlAdditionalData.ResumeLayout(false);
            this.tabPageAdditionalData.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #pragma warning restore 1591
        #endregion
    }
}
