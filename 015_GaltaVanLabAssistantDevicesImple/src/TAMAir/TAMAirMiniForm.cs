/*
 * Shows a small borderless plot of each calorimeter's signal history for a TAM Air device, placed
 * inside a parent window. The constructor builds a plotter that does not listen for commands and
 * adds one entry per calorimeter from the device cache. It then applies the per-device plot
 * settings and subscribes to their ShowPlotsChanged event, so the curves shown follow those
 * settings. UpdatePlots copies each setting into a stored flag on a SelectableCalorimeter and
 * redraws. OnShow and OnHide start and stop the plotter, and Dispose removes the settings
 * subscription.
 */
using System;
using GaltaVan.Util;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    /// <summary>
    /// A mini form for the TAM calorimeter, designed for integration into a parent window.
    /// </summary>
    public class TAMAirMiniForm : System.Windows.Forms.Form, IDisplayStateListener
    {
        double TimeAxisRange = 60 * 60;	//60 min range by default

        private TAMAirDevice device;
        private TAMAirDeviceCache deviceCache;

        private TablePlotter plotter;

        /// <summary>
        /// Indexed by calorimeter number; UpdatePlots rewrites every flag from the plot settings.
        /// </summary>
        private SelectableCalorimeter[] selectableCalorimeters;

        private System.ComponentModel.Container components = null;
        private PlotControl plotControl;

        public TAMAirMiniForm(Devices.Device device)
            : base()
        {
            // These explicit casts throw InvalidCastException if the device or its cache is of
            // another type.
            this.device = (TAMAirDevice)device;
            deviceCache = (TAMAirDeviceCache)DeviceCacheManager.GetDeviceCache(device);

            // Creates plotControl, which the plotter below needs.
            InitializeComponent();

            plotter = new TablePlotter(plotControl,
                PlotterOptions.None,
                TablePlotter.MiniPlotState);
            plotter.ListenForCommands = false;
            plotter.DefaultTimeAxisRangeLength = TimeAxisRange;

            // AddCurves must come before UpdatePlots, which loops over the array that AddCurves
            // fills.
            AddCurves();
            UpdatePlots();

            TAMAirPlotSettings settings = TAMAirPlotSettings.GetPlotSettings(this.device);
            // The settings object keeps this form reachable through this handler until Dispose
            // removes it.
            settings.ShowPlotsChanged += new EventHandler(plotSettings_showPlotsChanged);
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    TAMAirPlotSettings settings = TAMAirPlotSettings.GetPlotSettings(this.device);
                    // A new delegate for the same method and instance compares equal, so this
                    // removes the one added in the constructor.
                    settings.ShowPlotsChanged -= new EventHandler(plotSettings_showPlotsChanged);

                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is reported rather than thrown, so base.Dispose below still runs.
                DeviceExceptionManager.DisposeFailed(ex);
            }

            base.Dispose(disposing);
        }

        #region IDisplayStateListener Members

        void IDisplayStateListener.OnShow()
        {
            plotter.Start();
        }

        void IDisplayStateListener.OnHide()
        {
            plotter.Stop();
        }

        #endregion

        private void AddCurves()
        {
            int numCalorimeters = deviceCache.NumCalorimeters;

            selectableCalorimeters = new SelectableCalorimeter[numCalorimeters];

            for (int i = 0; i < numCalorimeters; i++)
            {
                // SelectableCalorimeter indicates if the curve for the corresponding calorimeter
                // is shown or not
                SelectableCalorimeter selectableCalorimeter = new SelectableCalorimeter(this, i);
                // Starts unselected; the UpdatePlots call in the constructor then applies the
                // settings.
                selectableCalorimeter.Selected = false;

                GaltaVan.DataSets.TableValue table = deviceCache.GetHistory("channels[" + i + "].signal");


                // The channel's signal table is paired with the column names time and heatFlow.
                TablePlotter.TablePlotEntry entry = new TablePlotter.TablePlotEntry(null, table, "time", "heatFlow");
                entry.SelectableObject = selectableCalorimeter;

                plotter.AddEntry(entry);


                selectableCalorimeters[i] = selectableCalorimeter;
            }
        }

        private void UpdatePlots()
        {
            TAMAirPlotSettings settings = TAMAirPlotSettings.GetPlotSettings(device);

            for (int i = 0; i < selectableCalorimeters.Length; i++)
                selectableCalorimeters[i].Selected = settings.isPlotShown(i);

            // Update control and curve
            plotter.UpdatePlot();
        }

        private void plotSettings_showPlotsChanged(object source, EventArgs e)
        {
            UpdatePlots();
        }

        #region Designer


        /// <summary>
        /// Unlike the one on the additional-data page, this holds a plain stored flag that callers
        /// set.
        /// </summary>
        class SelectableCalorimeter : ISelectableObject
        {
            private TAMAirMiniForm owner;

            private int index;
            private bool isSelected;

            internal SelectableCalorimeter(TAMAirMiniForm owner, int index)
            {
                this.owner = owner;
                this.index = index;
            }

            public bool Selected
            {
                get
                {
                    return isSelected;
                }
                set
                {
                    isSelected = value;
                }
            }
        }

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.plotControl = new GaltaVan.UI.Plots.PlotControl();
            this.Text = "TAMAirMiniForm";
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.ClientSize = new System.Drawing.Size(128, 60);
            this.ShowInTaskbar = false;
            // 
            // plotControl
            // 
            this.plotControl.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right));
            this.plotControl.Cursor = System.Windows.Forms.Cursors.Cross;
            this.plotControl.Location = new System.Drawing.Point(2, 2);
            this.plotControl.Size = new System.Drawing.Size(124, 56);
            this.plotControl.TabIndex = 0;
            this.plotControl.Text = "plotControl";
            this.plotControl.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
            this.plotControl.TickTextColor = System.Drawing.Color.White;
            this.plotControl.MinorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.MajorGridLineColor = System.Drawing.Color.Green;
            this.plotControl.DrawMinorGridLines = false;
            this.plotControl.DrawMajorGridLines = false;
            this.plotControl.MinorTickColor = Color.FromArgb(0x00, 0x40, 0x40);
            this.plotControl.MajorTickColor = System.Drawing.Color.White;
            this.plotControl.PlotPartBackColor = Color.FromArgb(0x00, 0x40, 0x40);
            this.plotControl.DrawTicks = true;
            this.plotControl.DrawTickTexts = false;
            this.plotControl.DrawAxisTexts = false;
            this.plotControl.AxisLineWidth = 45;
            this.plotControl.BoundingRectColor = System.Drawing.Color.White;
            this.plotControl.DrawBoundingRect = false;
            this.plotControl.EnableManualZoom = true;
            this.plotControl.ZoomRectColor = System.Drawing.Color.White;
            this.plotControl.AllowDrag = false;
            this.plotControl.HasVerticalScroller = false;
            this.plotControl.HasHorizontalScroller = false;
            this.plotControl.DrawSizeGrip = false;
            this.plotControl.ShowDataReaderIndices = false;
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                                                                          this.plotControl});
        }
        #endregion

    }
}
