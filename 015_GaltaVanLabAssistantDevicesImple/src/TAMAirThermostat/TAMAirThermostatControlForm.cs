/*
 * A Windows Forms window for a thermostat device. It plots the device's temperature over a
 * one-hour window, shows live readings, and lets the user send a typed target temperature to the
 * device. It also adds or removes tab pages depending on the user level and the device cache's
 * permissions. The constructor builds the designer controls, casts the device and its cache, and
 * sets up the plotter. It then subscribes to user-level and permission events, whose handlers
 * rebuild the tabs through UpdateSecurityUI; Dispose removes those subscriptions. The plotter is
 * started in OnShow and stopped in OnHide, with isShown guarding against repeats.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirCommon;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    public class TAMAirThermostatControlForm : Form, GaltaVan.DataSets.IValueProvider, IDisplayStateListener
	{
		private System.ComponentModel.IContainer components;

        /// <summary>
        /// Tab pages that UpdateSecurityUI adds at every user level; each update disposes the ones
        /// already listed before creating new ones.
        /// </summary>
        public System.Collections.Generic.List<TabPage> userPages = new System.Collections.Generic.List<TabPage>();
        /// <summary>
        /// Pages that exist only while the advanced condition in UpdateSecurityUI holds; the list
        /// is disposed and emptied when that condition stops holding.
        /// </summary>
        public System.Collections.Generic.List<TabPage> advancedPages = new System.Collections.Generic.List<TabPage>();

		
        /// <summary>
        /// Evaluates to 3600 and is passed to infoPlotter as its default time-axis range length.
        /// </summary>
        private const double TimeAxisRange = 1 * 60 * 60; // One hour's worth of data for the time axis.
		
		private System.Windows.Forms.TabControl tabControl;
		private System.Windows.Forms.TabPage tabPageOverview;
		private System.Windows.Forms.TabPage tabPageControl;

        /// <summary>
        /// The plot control given to the infoPlotter.
        /// </summary>
        private PlotControl infoPlot;
        private System.Windows.Forms.Panel historyCheckboxesOwner;

        private SubscriberEdit subscriberEdit1;
        private System.Windows.Forms.Label label1;
        private SubscriberEdit editTargetTemp;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label12;
        private SubscriberEdit currentTargetTemperature;
        private SubscriberEdit subscriberEdit2;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button bnSetIsothermalTemp;

        TAMAirThermostatDevice device;
        TAMAirThermostatDeviceCache deviceCache;
        TablePlotter infoPlotter;

        public TAMAirThermostatControlForm( Device device )
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
            // The cast throws InvalidCastException if the form is given any other device type.
            this.device = (TAMAirThermostatDevice) device;
            this.deviceCache = (TAMAirThermostatDeviceCache) DeviceCacheManager.GetDeviceCache(device);

            this.Text = device.Name;

            // Create plotter for info plot.
            infoPlotter =
                new TablePlotter(
                infoPlot,
                tabPageOverview,
                null,
                PlotterOptions.AllPlotterOptions&~(PlotterOptions.ShowPlotListContextMenu|PlotterOptions.ShowZoomToolbar),
                TablePlotter.DeviceViewerState
                );
            this.infoPlotter.DefaultTimeAxisRangeLength = TimeAxisRange;

            // A DataSetException while building the plot entry is reported instead of aborting
            // construction, so the form still opens without the temperature trace.
            try
            {
                DeviceRootReference rootRef = DeviceRootReference.GetRootReference(device);

                string wholePath700 = "temperature";
                string localizedName = deviceCache.GetHistoryLocalizedName(wholePath700);

                // The "temperature" path is resolved against the device's root reference, and the
                // cache supplies its display name.
                RootedValue plotValue = new RootedValue(rootRef, wholePath700, localizedName);
                TablePlotter.TablePlotEntry entry = TablePlotter.ExtractDefaultTablePlot(plotValue, localizedName);
                // Add plot as overview plot, i.e. always show it.
                infoPlotter.AddEntry(entry);

            }
            catch (GaltaVan.DataSets.DataSetException e)
            {
                ExceptionManager.UnexpectedException(e, true);
            }
            #region Security code


            // A static event keeps a reference to this form until Dispose removes the handler, so
            // both subscriptions must stay paired with the removals there.
            LabAssistantSettings.UserLevelChanged += new EventHandler(LabAssistantSettings_UserLevelChanged);
            this.deviceCache.PermissionsChanged += new EventHandler(deviceCache_PermissionsChanged);

            // The first call builds the channel definitions page and, if already permitted, the
            // advanced pages.
            UpdateSecurityUI();

            #endregion

        }

        #region Admin control
        private void UpdateSecurityUI()
        {
            #region user tabpages
            // Dispose and remove the old tabpages and forms
            foreach (TabPage page in userPages)
            {
                // Disposing a TabPage also removes it from the tab control it was added to.
                page.Dispose();
            }

            // Create new user pages
            {
                // Channel definitions page
                ChannelDefinitionsForm channelDefsForm = new ChannelDefinitionsForm(device);
                TabPage channelDefsTabPage = new TabPage("Channel definitions");
                channelDefsTabPage.Controls.Add(channelDefsForm);
                tabControl.Controls.Add(channelDefsTabPage);
                channelDefsForm.Visible = true;
                userPages.Add(channelDefsTabPage);
            }
            #endregion

            #region advanced tabpages

            // Both conditions are required: a user level of at least FactoryEngineer, and the
            // cache allowing advanced settings.
            if(LabAssistantSettings.UserLevel>=UserLevel.FactoryEngineer&&deviceCache.CanChangeAdvancedSettings())
            {
                // The flag stops repeated level or permission events from adding a second copy of
                // the advanced pages while access remains granted.
                if(m_isShowingAdvancedPages==false)
                {
                    // Show advanced pages

                    // Create new advanced pages
                    {
                        AdditionalDataForm adForm = new AdditionalDataForm(DeviceRootReference.GetRootReference(device));
                        adForm.addTable("uSensor","uSensor");
                        adForm.addTable("T_lin","linTemperature");
                        adForm.addTable("T_corr","corrTemperature");
                        adForm.addTable("temperature","temperature");
                        TabPage additionalDataPage = new TabPage("Additional data");
                        additionalDataPage.Controls.Add(adForm);
                        tabControl.Controls.Add(additionalDataPage);
                        adForm.Visible = true;
                        advancedPages.Add(additionalDataPage);
                    }
                    {
                        AdvancedSettingsSelectorPage advancedSettingsForm = new AdvancedSettingsSelectorPage(device);
                        TabPage advancedSettingsPage = new TabPage("Advanced settings");
                        advancedSettingsPage.Controls.Add(advancedSettingsForm);
                        tabControl.Controls.Add(advancedSettingsPage);
                        advancedSettingsForm.Visible = true;
                        advancedPages.Add(advancedSettingsPage);
                    }

                    m_isShowingAdvancedPages=true;
                }
            }
            else
            {
                // The pages are only torn down when they are currently shown, so losing access
                // twice in a row does nothing the second time.
                if(this.m_isShowingAdvancedPages==true)
                {
                    // Hide advanced pages
                    foreach(TabPage p in advancedPages)
                    {
                        p.Dispose();
                    }
                    advancedPages.Clear();
                    m_isShowingAdvancedPages=false;
                }


            }

            #endregion

        }
        #endregion

        #region IValueProvider Members

        public GaltaVan.DataSets.Value GetValue( string path )
        {
            // Checking HasValue first means an unknown path yields null instead of reaching the
            // cache's GetValue.
            return deviceCache.HasValue( path ) ? deviceCache.GetValue( path ) : null;
        }

        #endregion

        #region IDisplayStateListener Members

        void IDisplayStateListener.OnShow()
        {
            try
            {
                // Repeated OnShow calls are ignored, so the plotter is never started twice in a
                // row.
                if ( isShown == false )
                {
                    isShown = true;
                    infoPlotter.Start();
                }
            }
            catch ( Exception ex )
            {
                DeviceExceptionManager.OnShowFailed( ex );
            }
        }

        void IDisplayStateListener.OnHide()
        {
            try
            {
                if ( isShown == true )
                {
                    // The flag is cleared before Stop runs, so if Stop throws, the form still
                    // counts as hidden and the next OnShow calls Start again.
                    isShown = false;

                    infoPlotter.Stop();

                }
            }
            catch ( Exception ex )
            {
                DeviceExceptionManager.OnHideFailed( ex );
            }
        }

        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                try
                {
                    #region Security code


                    // A fresh delegate removes the earlier subscription because delegates compare
                    // equal when their target and method match.
                    LabAssistantSettings.UserLevelChanged -= new EventHandler(LabAssistantSettings_UserLevelChanged);
                    this.deviceCache.PermissionsChanged -= new EventHandler(deviceCache_PermissionsChanged);
                    #endregion
                }
                catch ( Exception ex )
                {
                    DeviceExceptionManager.DisposeFailed( ex );
                }

                if ( components != null )
                    components.Dispose();
            }

            base.Dispose( disposing );
        }


        #region Dialog update


        #region Designer generated code

        /// <summary>
        /// Builds the two fixed tabs: Overview, which holds the plot and a read-only current
        /// temperature, and Control. On Control, editTargetTemp and currentTargetTemperature share
        /// the same data key: one is an editable input and the other a subscribed read-only
        /// display.
        /// </summary>
        private void InitializeComponent() 
        {
            this.tabControl = new System.Windows.Forms.TabControl();
            this.tabPageOverview = new System.Windows.Forms.TabPage();
            this.infoPlot = new GaltaVan.UI.Plots.PlotControl();
            this.historyCheckboxesOwner = new System.Windows.Forms.Panel();
            this.subscriberEdit1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label1 = new System.Windows.Forms.Label();
            this.tabPageControl = new System.Windows.Forms.TabPage();
            this.editTargetTemp = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label13 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.currentTargetTemperature = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.subscriberEdit2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
            this.label2 = new System.Windows.Forms.Label();
            this.bnSetIsothermalTemp = new System.Windows.Forms.Button();
            this.tabControl.SuspendLayout();
            this.tabPageOverview.SuspendLayout();
            this.historyCheckboxesOwner.SuspendLayout();
            this.tabPageControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Controls.Add(this.tabPageOverview);
            this.tabControl.Controls.Add(this.tabPageControl);
            this.tabControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(741, 570);
            this.tabControl.TabIndex = 0;
            // 
            // tabPageOverview
            // 
            this.tabPageOverview.Controls.Add(this.infoPlot);
            this.tabPageOverview.Controls.Add(this.historyCheckboxesOwner);
            this.tabPageOverview.Location = new System.Drawing.Point(4, 22);
            this.tabPageOverview.Name = "tabPageOverview";
            this.tabPageOverview.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageOverview.Size = new System.Drawing.Size(733, 544);
            this.tabPageOverview.TabIndex = 0;
            this.tabPageOverview.Text = "Overview";
            this.tabPageOverview.UseVisualStyleBackColor = true;
            // 
            // infoPlot
            // 
            this.infoPlot.AutoScaleX = false;
            this.infoPlot.AutoScaleY = false;
            this.infoPlot.BackColor = System.Drawing.Color.Black;
            this.infoPlot.BorderStyle = GaltaVan.UI.ControlBorderStyle.None;
            this.infoPlot.BoundingRectColor = System.Drawing.Color.White;
            this.infoPlot.Dock = System.Windows.Forms.DockStyle.Fill;
            this.infoPlot.HasHorizontalScroller = true;
            this.infoPlot.HasVerticalScroller = true;
            this.infoPlot.Location = new System.Drawing.Point(3, 39);
            this.infoPlot.MajorGridLineColor = System.Drawing.Color.Green;
            this.infoPlot.MajorTickColor = System.Drawing.Color.White;
            this.infoPlot.MinorGridLineColor = System.Drawing.Color.Green;
            this.infoPlot.MinorTickColor = System.Drawing.Color.White;
            this.infoPlot.Name = "infoPlot";
            this.infoPlot.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.CartesianLines;
            this.infoPlot.Size = new System.Drawing.Size(727, 502);
            this.infoPlot.TabIndex = 2;
            this.infoPlot.TickTextColor = System.Drawing.Color.White;
            this.infoPlot.ZoomDirection = GaltaVan.UI.Plots.ZoomDirection.XY;
            this.infoPlot.ZoomRectColor = System.Drawing.Color.White;
            // 
            // historyCheckboxesOwner
            // 
            this.historyCheckboxesOwner.Controls.Add(this.subscriberEdit1);
            this.historyCheckboxesOwner.Controls.Add(this.label1);
            this.historyCheckboxesOwner.Dock = System.Windows.Forms.DockStyle.Top;
            this.historyCheckboxesOwner.Location = new System.Drawing.Point(3, 3);
            this.historyCheckboxesOwner.Name = "historyCheckboxesOwner";
            this.historyCheckboxesOwner.Size = new System.Drawing.Size(727, 36);
            this.historyCheckboxesOwner.TabIndex = 3;
            // 
            // subscriberEdit1
            // 
            this.subscriberEdit1.AllowFocus = false;
            this.subscriberEdit1.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit1.DataSetKey = "volatileData.publicData.stateData.temperature";
            this.subscriberEdit1.EditColor = System.Drawing.SystemColors.Info;
            this.subscriberEdit1.Format = "#.0";
            this.subscriberEdit1.Location = new System.Drawing.Point(128, 8);
            this.subscriberEdit1.Name = "subscriberEdit1";
            this.subscriberEdit1.ParsePrefix = false;
            this.subscriberEdit1.ReadOnlyDefault = true;
            this.subscriberEdit1.Size = new System.Drawing.Size(74, 20);
            this.subscriberEdit1.Subscribe = true;
            this.subscriberEdit1.TabIndex = 0;
            this.subscriberEdit1.TabStop = false;
            this.subscriberEdit1.WantedUnit = "°C";
            this.subscriberEdit1.WantReturn = true;
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(7, 10);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(110, 14);
            this.label1.TabIndex = 1;
            this.label1.Text = "Current temperature:";
            // 
            // tabPageControl
            // 
            this.tabPageControl.Controls.Add(this.editTargetTemp);
            this.tabPageControl.Controls.Add(this.label13);
            this.tabPageControl.Controls.Add(this.label12);
            this.tabPageControl.Controls.Add(this.currentTargetTemperature);
            this.tabPageControl.Controls.Add(this.subscriberEdit2);
            this.tabPageControl.Controls.Add(this.label2);
            this.tabPageControl.Controls.Add(this.bnSetIsothermalTemp);
            this.tabPageControl.Location = new System.Drawing.Point(4, 22);
            this.tabPageControl.Name = "tabPageControl";
            this.tabPageControl.Padding = new System.Windows.Forms.Padding(3);
            this.tabPageControl.Size = new System.Drawing.Size(733, 544);
            this.tabPageControl.TabIndex = 1;
            this.tabPageControl.Text = "Control";
            this.tabPageControl.UseVisualStyleBackColor = true;
            // 
            // editTargetTemp
            // 
            this.editTargetTemp.AllowFocus = false;
            this.editTargetTemp.BackColor = System.Drawing.Color.Transparent;
            this.editTargetTemp.DataSetKey = "persistentData.publicData.targetTemperature";
            this.editTargetTemp.EditColor = System.Drawing.SystemColors.Window;
            this.editTargetTemp.Format = "#.0";
            this.editTargetTemp.Location = new System.Drawing.Point(131, 54);
            this.editTargetTemp.Name = "editTargetTemp";
            this.editTargetTemp.ParsePrefix = false;
            this.editTargetTemp.ReadOnlyDefault = false;
            this.editTargetTemp.Size = new System.Drawing.Size(74, 20);
            this.editTargetTemp.TabIndex = 0;
            this.editTargetTemp.TabStop = false;
            this.editTargetTemp.WantedUnit = "°C";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(324, 56);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(133, 13);
            this.label13.TabIndex = 2;
            this.label13.Text = "Current target temperature:";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(10, 56);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(115, 13);
            this.label12.TabIndex = 4;
            this.label12.Text = "Set target temperature:";
            // 
            // currentTargetTemperature
            // 
            this.currentTargetTemperature.AllowFocus = false;
            this.currentTargetTemperature.BackColor = System.Drawing.Color.Transparent;
            this.currentTargetTemperature.DataSetKey = "persistentData.publicData.targetTemperature";
            this.currentTargetTemperature.EditColor = System.Drawing.SystemColors.Control;
            this.currentTargetTemperature.Format = "#.0";
            this.currentTargetTemperature.Location = new System.Drawing.Point(473, 54);
            this.currentTargetTemperature.Name = "currentTargetTemperature";
            this.currentTargetTemperature.ParsePrefix = false;
            this.currentTargetTemperature.ReadOnlyDefault = true;
            this.currentTargetTemperature.Size = new System.Drawing.Size(80, 20);
            this.currentTargetTemperature.Subscribe = true;
            this.currentTargetTemperature.TabIndex = 0;
            this.currentTargetTemperature.TabStop = false;
            this.currentTargetTemperature.WantedUnit = "°C";
            this.currentTargetTemperature.Click += new System.EventHandler(this.currentTargetTemperature_Click);
            // 
            // subscriberEdit2
            // 
            this.subscriberEdit2.AllowFocus = false;
            this.subscriberEdit2.BackColor = System.Drawing.Color.Transparent;
            this.subscriberEdit2.DataSetKey = "volatileData.publicData.stateData.temperature";
            this.subscriberEdit2.EditColor = System.Drawing.SystemColors.Info;
            this.subscriberEdit2.Format = "#.0";
            this.subscriberEdit2.Location = new System.Drawing.Point(131, 11);
            this.subscriberEdit2.Name = "subscriberEdit2";
            this.subscriberEdit2.ParsePrefix = false;
            this.subscriberEdit2.ReadOnlyDefault = true;
            this.subscriberEdit2.Size = new System.Drawing.Size(74, 20);
            this.subscriberEdit2.Subscribe = true;
            this.subscriberEdit2.TabIndex = 6;
            this.subscriberEdit2.TabStop = false;
            this.subscriberEdit2.WantedUnit = "°C";
            this.subscriberEdit2.WantReturn = true;
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(10, 13);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(112, 14);
            this.label2.TabIndex = 10;
            this.label2.Text = "Current temperature:";
            // 
            // bnSetIsothermalTemp
            // 
            this.bnSetIsothermalTemp.Location = new System.Drawing.Point(256, 50);
            this.bnSetIsothermalTemp.Name = "bnSetIsothermalTemp";
            this.bnSetIsothermalTemp.Size = new System.Drawing.Size(44, 26);
            this.bnSetIsothermalTemp.TabIndex = 9;
            this.bnSetIsothermalTemp.Text = "->";
            this.bnSetIsothermalTemp.Click += new System.EventHandler(this.bnSetIsothermalTemp_Click);
            // 
            // TAMAirThermostatControlForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(741, 570);
            this.Controls.Add(this.tabControl);
            this.Name = "TAMAirThermostatControlForm";
            this.Text = "TAMAirServerControlForm";
            this.tabControl.ResumeLayout(false);
            this.tabPageOverview.ResumeLayout(false);
            this.historyCheckboxesOwner.ResumeLayout(false);
            this.tabPageControl.ResumeLayout(false);
            this.tabPageControl.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion


        /// <summary>
        /// True between a handled OnShow and the following OnHide.
        /// </summary>
        private bool isShown = false;
        /// <summary>
        /// Tracks whether advancedPages currently holds live pages, so UpdateSecurityUI knows
        /// whether to create or dispose them.
        /// </summary>
        private bool m_isShowingAdvancedPages = false;

        private void deviceCache_PermissionsChanged(object sender, EventArgs e)
        {
            UpdateSecurityUI();
        }
        private void LabAssistantSettings_UserLevelChanged(object sender, EventArgs e)
        {
            UpdateSecurityUI();
        }

        #endregion

        private void currentTargetTemperature_Click(object sender, System.EventArgs e)
        {
        
        }

        private void bnSetIsothermalTemp_Click(object sender, EventArgs e)
        {
            // When the edit holds no defined value, nothing is sent to the device.
            if (this.editTargetTemp.Undefined)
                return;

            try
            {
                double Temp = this.editTargetTemp.Value;
                // A failure from the device call is reported through DeviceExceptionManager, and
                // the form stays open; the read-only display updates only through its own
                // subscription.
                this.device.SetTargetTemperature(Temp);  
                
            }
            catch (Exception ex)
            {
                DeviceExceptionManager.ActionFailed(ex);
            }
        }

    }
}
