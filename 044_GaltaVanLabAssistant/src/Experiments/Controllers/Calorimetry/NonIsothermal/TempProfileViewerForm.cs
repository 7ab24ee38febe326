/*
 * Shows a temperature profile, built from the rooted value, as a read-only table beside an XY plot
 * of temperature against time. The form refreshes only while shown. The first OnShow fills both
 * views and hooks the value's change event, and each change rebuilds them through
 * UpdateTemperatureProfile. OnHide unhooks the event until the next show.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using GaltaVan.UI;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant.UI;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry.NonIsothermal {
    public class TempProfileViewerForm: Form, IDisplayStateListener {
        private PlotControl profilePlot;
        private GridControl profileGrid;
        private Label plotLabel;
        private Container components;

        /// <summary>
        /// True between OnShow and OnHide; keeps the change handler from being added or removed
        /// twice.
        /// </summary>
        private bool shown;

        private RootedValue rv;
        private bool isReadonly;
        private AcceptEventHandler checkoutHandler;

        public TempProfileViewerForm(RootedValue rv,
                                     bool isReadonly,
                                     AcceptEventHandler checkoutHandler) {
            InitializeComponent();

            this.rv = rv;
            this.isReadonly = isReadonly;
            this.checkoutHandler = checkoutHandler;
        }

        /// <summary>
        /// Rebuilds grid and plot from the current value; old plot parts are removed first, so
        /// repeated calls leave a single curve.
        /// </summary>
        private void UpdateTemperatureProfile() {
            var tempProfile = new TemperatureProfile(rv.Value);
            var tempProfileData = new TemperatureProfileMatrix(tempProfile);
            // The grid displays the profile without allowing edits.
            tempProfileData.ReadOnly = true;
            profileGrid.setMatrix(tempProfileData);

            var xAxis = profilePlot.getDefaultXAxis();
            var yAxis = profilePlot.getDefaultYAxis();

            var font = new FontDescr(Font);

            xAxis.axisTextFont = xAxis.tickFont = font;
            xAxis.setTypeNUnit("Time", "s", 8);
            xAxis.UnitType = AxisUnitType.Fixed;
            xAxis.setStandardAutoscale(StandardAutoscale.MoveOnly);

            yAxis.axisTextFont = yAxis.tickFont = font;
            yAxis.setTypeNUnit("Temperature", "°C", 8);

            profilePlot.removeAllPlotParts();

            var plotArray = new TemperatureProfilePlotDataArray(tempProfileData);

            var curve = new XYCurve(xAxis, yAxis, plotArray);
            profilePlot.addPlotPart(curve);

            // Trimming the grid changes its width, and the difference is handed to the plot and
            // its label. E.g. a grid shrinking from 416 to 366 gives -50, so the plot grows by 50
            // and both it and the label move 50 to the left.
            int oldWidth = profileGrid.Width;

            profileGrid.trimColumnHeaders();
            profileGrid.trim();

            int widthReduction = profileGrid.Width - oldWidth;

            profilePlot.Width -= widthReduction;
            profilePlot.Left += widthReduction;
            plotLabel.Left += widthReduction;
        }

        private void tempProfile_ValueChanged(object source, ValueChangedEventArgs e) {
            UpdateTemperatureProfile();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent() {
            this.profilePlot = new GaltaVan.UI.Plots.PlotControl();
            this.profileGrid = new GaltaVan.UI.GridControl();
            this.plotLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // profilePlot
            // 
            this.profilePlot.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.profilePlot.BackColor = System.Drawing.Color.Black;
            this.profilePlot.BoundingRectColor = System.Drawing.Color.White;
            this.profilePlot.DrawMajorGridLines = true;
            this.profilePlot.ForeColor = System.Drawing.Color.White;
            this.profilePlot.Location = new System.Drawing.Point(438, 26);
            this.profilePlot.MajorGridLineColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(96)), ((System.Byte)(96)));
            this.profilePlot.MajorTickColor = System.Drawing.Color.White;
            this.profilePlot.MinorGridLineColor = System.Drawing.SystemColors.ControlDarkDark;
            this.profilePlot.MinorTickColor = System.Drawing.Color.White;
            this.profilePlot.Name = "profilePlot";
            this.profilePlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Single;
            this.profilePlot.PlotPartBackColor = System.Drawing.Color.FromArgb(((System.Byte)(0)), ((System.Byte)(64)), ((System.Byte)(64)));
            this.profilePlot.Size = new System.Drawing.Size(380, 248);
            this.profilePlot.TabIndex = 9;
            this.profilePlot.TickTextColor = System.Drawing.Color.White;
            this.profilePlot.ZoomRectColor = System.Drawing.Color.White;
            // 
            // profileGrid
            // 
            this.profileGrid.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.profileGrid.BorderStyle = GaltaVan.UI.ControlBorderStyle.Static;
            this.profileGrid.DefaultRowHeight = 22;
            this.profileGrid.Location = new System.Drawing.Point(10, 10);
            this.profileGrid.Name = "profileGrid";
            this.profileGrid.OneClickEdit = true;
            this.profileGrid.Size = new System.Drawing.Size(416, 262);
            this.profileGrid.TabIndex = 10;
            // 
            // plotLabel
            // 
            this.plotLabel.Location = new System.Drawing.Point(434, 6);
            this.plotLabel.Name = "plotLabel";
            this.plotLabel.Size = new System.Drawing.Size(176, 14);
            this.plotLabel.TabIndex = 8;
            this.plotLabel.Text = "Temperature profile graph:";
            // 
            // TempProfileViewerForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(826, 284);
            this.Controls.Add(this.profilePlot);
            this.Controls.Add(this.profileGrid);
            this.Controls.Add(this.plotLabel);
            this.Name = "TempProfileViewerForm";
            this.Text = "TempProfileViewerForm";
            this.ResumeLayout(false);

        }

        #endregion

        #region IDisplayStateListener Members

        void IDisplayStateListener.OnShow() {
            // A second OnShow without an OnHide neither rebuilds nor adds a second handler.
            if (!shown) {
                UpdateTemperatureProfile();

                // Start listening to changes
                rv.Value.ValueChanged.AddMainThread(new ValueChangedEventHandler(tempProfile_ValueChanged));

                shown = true;
            }
        }

        void IDisplayStateListener.OnHide() {
            // Removing only while shown pairs each removal with the addition made in OnShow.
            if (shown) {
                // Stop listening to changes
                rv.Value.ValueChanged.Remove(new ValueChangedEventHandler(tempProfile_ValueChanged));

                shown = false;
            }
        }

        #endregion
    }
}
