/*
 * Shows a small borderless plot of the signal history for each channel of a multi-calorimeter
 * device. The constructor builds a TablePlotter on the form's plot control and fills it with
 * entries. It then subscribes to two events: plot-settings changes, which rebuild the entries, and
 * warnings added on the device's warning server, which open a warning prompt. The plotter runs
 * only between the display-state OnShow and OnHide calls. Dispose removes both subscriptions.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal 
{
	public class TAM3MultiCalorimeterMiniForm : System.Windows.Forms.Form, IDisplayStateListener
	{
        private MultiCalorimeterDevice m_device;
        private MultiCalorimeterDeviceCache m_deviceCache;
        private WarningServer m_warningServer;

        /// <summary>
        /// Passed to the plotter as its default time-axis range length.
        /// </summary>
        private double TIME_AXIS_RANGE = 3600;
        private TablePlotter plotter;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public TAM3MultiCalorimeterMiniForm(Device device)
		{
            m_device = (MultiCalorimeterDevice)device;
            m_deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            // Must come after InitializeComponent, because plotControl is created there.
            plotter = new TablePlotter(plotControl, PlotterOptions.None, TablePlotter.MiniPlotState);            
            plotter.ListenForCommands = false;
            plotter.DefaultTimeAxisRangeLength = TIME_AXIS_RANGE;
            // Fills the plot once at construction; later rebuilds happen only through the
            // ShowPlotsChanged handler.
            updatePlots();

            MultiCalorimeterPlotSettings.GetPlotSettings(m_device).ShowPlotsChanged += 
                new EventHandler(plotSettings_showPlotsChanged);

            m_warningServer = m_device.WarningServer;
            // The warning handler is registered through AddMainThread, and Dispose removes it with
            // a delegate built from the same method on this instance.
            m_warningServer.WarningAdded.AddMainThread(new EventHandler(warningServer_WarningAdded));

		}

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // The try/catch routes any failure while unsubscribing or disposing components to
            // DeviceExceptionManager, so base.Dispose still runs.
            try
            {
                if( disposing )
                {
                    m_warningServer.WarningAdded.Remove(new EventHandler(warningServer_WarningAdded));
                    MultiCalorimeterPlotSettings.GetPlotSettings(m_device).ShowPlotsChanged -= 
                        new EventHandler(plotSettings_showPlotsChanged);
                    
                    if (components != null) 
                    {
                        components.Dispose();
                    }
                }
            }
            catch (Exception ex) 
            {
                DeviceExceptionManager.DisposeFailed(ex);
            }

            base.Dispose( disposing );
        }
        #region IDisplayStateListener implementation

        /// <summary>
        /// The plotter is started and stopped with the form's display state rather than running
        /// continuously.
        /// </summary>
        void IDisplayStateListener.OnShow()
        {
            plotter.Start();
        }
        void IDisplayStateListener.OnHide()
        {
            plotter.Stop();
        }
        #endregion



        /// <summary>
        /// Update measurement plots according to active channels and shown plots.
        /// </summary>
        private void updatePlots()
        {
            MultiCalorimeterPlotSettings settings = MultiCalorimeterPlotSettings.GetPlotSettings(m_device);
            try
            {
                plotter.suspend();                
                
                // Entries are rebuilt from scratch, so a channel whose plot was hidden since the
                // last update disappears here.
                plotter.removeAllEntries();
                int numCalorimeters = m_deviceCache.GetNumCalorimeters();
                Configurator.MiniCalGrouping configType = m_deviceCache.ConfigType;

                System.Drawing.Color[] colors = MultiCalorimeterPlotSettings.Colors;
                // The Ch3a3b and ThreeXTc6 groupings draw from the SixChColors palette instead of
                // the default one.
                if (configType==Configurator.MiniCalGrouping.Ch3a3b	||
                    configType==Configurator.MiniCalGrouping.ThreeXTc6)
                    colors = MultiCalorimeterPlotSettings.SixChColors;
                
                // With zero calorimeters the loop is not entered and the color-index division is
                // never evaluated.
                for (int i = 0; i < numCalorimeters; i++)
                {
                    if (settings.isPlotShown(i))
                    {
                        // Each shown channel gets its own history table, looked up by the key
                        // channels[i].signal, and its time and heatFlow columns are plotted.
                        TableValue signalTable = m_deviceCache.GetHistory("channels[" + i + "].signal");
                        TablePlotter.TablePlotEntry entry = new TablePlotter.TablePlotEntry(null, signalTable,
                            "time", "heatFlow", colors[i * colors.Length / numCalorimeters]);
                        plotter.AddEntry(entry);
                    }
                }

                plotter.resume();
            }
            catch (DataSetException ex) 
            {
                // Only DataSetException is caught and passed to Unexpected.exception; any other
                // exception propagates to the caller.
                Unexpected.exception(ex);
            }
        }

        /// <summary>
        /// Called when plot settings object has changed. Update of plots may be needed.
        /// </summary>
        private void plotSettings_showPlotsChanged(Object source, EventArgs e)
        {
            updatePlots();
        }

        /// <summary>
        /// Pop up a device error dialog.
        /// </summary>
        private void warningServer_WarningAdded(Object source, EventArgs e)
        {
            // Any warning added to the device's warning server opens the device warning prompt on
            // the main thread.
            WarningPrompt.PromptWarning(m_device);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.plotControl = new GaltaVan.UI.Plots.PlotControl();
            // 
            // TAM3MultiCalorimeterMiniForm
            // 
            this.Text = "TAM3CalorimeterMiniForm";
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.ClientSize = new System.Drawing.Size(128, 60);
            this.ShowInTaskbar = false;

            // 
            // plotControl
            // 
            this.plotControl.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                    | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right);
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
            this.plotControl.MinorTickColor = System.Drawing.Color.FromArgb(0, 64, 64);
            this.plotControl.MajorTickColor = System.Drawing.Color.White;
            this.plotControl.PlotPartBackColor = System.Drawing.Color.FromArgb(0, 64, 64);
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
            this.Controls.AddRange(new System.Windows.Forms.Control[] {this.plotControl});
        }

        /// <summary>
        /// Assigned in InitializeComponent and handed to the TablePlotter in the constructor.
        /// </summary>
        private GaltaVan.UI.Plots.PlotControl plotControl;
        #endregion

    }
}
