/*
 * Shows a list of advanced thermostat settings pages on the left and hosts the selected page in a
 * panel on the right, inside a borderless form embedded in its parent. The pages are created on
 * first selection, reused after that, and disposed together with this form. The constructor
 * replaces the designer's list items with five entries and records their indices. Each selection
 * change then calls UpdateAdvSettingsSubForm, which maps the selected index to a page and swaps it
 * into the panel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Collections.Design;

using GaltaVan.UI.Viewers.Docking;
using GaltaVan.UI;
using GaltaVan.DataSets.Viewing;
using GaltaVan.Collections.Specialized;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Xml;

using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Pushed.Client;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Data.LabDevices.Renbenex.TAMAir;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAirThermostat
{
    public class AdvancedSettingsSelectorPage : Form
    {
        private TAMAirThermostatDevice m_device;
        /// <summary>
        /// These hold the positions returned by Items.Add, so page lookups do not depend on fixed
        /// item numbers.
        /// </summary>
        private int indexAdvancedSettings;
        private int indexTemperatureRangeCalibration;
        private int indexImportThermostatCalibration;
        private int indexImportCalorimeterCalibration;
        private int indexExportCalibration;
        private AdvancedSettingsPage advancedSettingsPage;
        private TemperatureRangeCalibrationPage temperatureRangeCalibrationPage;
        private ImportThermostatCalibrationPage importThermostatCalibrationPage;
        private ImportCalorimeterCalibrationPage importCalorimeterCalibrationPage;
        private ExportCalibrationPage exportCalibrationPage;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel advSettingsContainer;
        private System.Windows.Forms.ListBox advSettingsSelector;

        public AdvancedSettingsSelectorPage(TAMAirThermostatDevice device)
        {
            m_device = device;

            InitializeComponent();
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            // TopLevel is set to false so this form can be placed inside another control, which
            // WinForms does not allow for a top-level form.
            this.TopLevel = false;
            this.Dock = DockStyle.Fill;

            // Removes the thirteen items added by InitializeComponent; only the five added below
            // are ever shown.
            advSettingsSelector.Items.Clear();

            this.indexAdvancedSettings = advSettingsSelector.Items.Add("General settings");
            this.indexTemperatureRangeCalibration = advSettingsSelector.Items.Add("Full system calibration");
            this.indexImportThermostatCalibration = advSettingsSelector.Items.Add("Import thermostat calibration");
            this.indexImportCalorimeterCalibration = advSettingsSelector.Items.Add("Import calorimeter calibration");
            this.indexExportCalibration = advSettingsSelector.Items.Add("Export calibration");

            // The SelectedIndexChanged handler is already attached, so this can trigger an update.
            // The explicit call below then finds the page already created and re-adds that same
            // instance.
            advSettingsSelector.SelectedIndex = indexAdvancedSettings;

            UpdateAdvSettingsSubForm();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // Every created page is disposed here, shown or not. A page that is not currently
                // in the panel is not among the form's controls, so base.Dispose would not reach
                // it.
                if (disposing)
                {
                    // Free other state (managed objects).

                    if (this.advancedSettingsPage != null)
                    {
                        this.advancedSettingsPage.Dispose();
                    }

                    if (this.temperatureRangeCalibrationPage != null)
                    {
                        this.temperatureRangeCalibrationPage.Dispose();
                    }

                    if (this.importThermostatCalibrationPage != null)
                    {
                        this.importThermostatCalibrationPage.Dispose();
                    }

                    if (this.importCalorimeterCalibrationPage != null)
                    {
                        this.importCalorimeterCalibrationPage.Dispose();
                    }

                    if (this.exportCalibrationPage != null)
                    {
                        this.exportCalibrationPage.Dispose();
                    }

                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
            }
            catch (Exception exc)
            {
                // A failure is passed to DeviceExceptionManager, and base.Dispose below still
                // runs.
                DeviceExceptionManager.DisposeFailed(exc);
            }
            base.Dispose(disposing);
        }

        private void UpdateAdvSettingsSubForm()
        {
            try
            {
                using (LengthyOperation.Begin(this))
                {
                    Form current = null;
                    int selectedIndex = advSettingsSelector.SelectedIndex;
                    // The indices are distinct, so at most one branch sets current. An index of -1
                    // (no selection) leaves it null, which empties the panel.
                    if (selectedIndex == indexAdvancedSettings)
                    {
                        if (this.advancedSettingsPage == null)
                        {
                            this.advancedSettingsPage = new AdvancedSettingsPage(m_device);
                        }
                        current = this.advancedSettingsPage;
                    }
                    if (selectedIndex == this.indexTemperatureRangeCalibration)
                    {
                        if (this.temperatureRangeCalibrationPage == null)
                        {
                            this.temperatureRangeCalibrationPage = new TemperatureRangeCalibrationPage(m_device);
                        }
                        current = this.temperatureRangeCalibrationPage;
                    }
                    if (selectedIndex == this.indexImportThermostatCalibration)
                    {
                        if (this.importThermostatCalibrationPage == null)
                        {
                            this.importThermostatCalibrationPage = new ImportThermostatCalibrationPage(m_device);
                        }
                        current = this.importThermostatCalibrationPage;
                    }
                    if (selectedIndex == this.indexImportCalorimeterCalibration)
                    {
                        if (this.importCalorimeterCalibrationPage == null)
                        {
                            this.importCalorimeterCalibrationPage = new ImportCalorimeterCalibrationPage(m_device);
                        }
                        current = this.importCalorimeterCalibrationPage;
                    }
                    if (selectedIndex == this.indexExportCalibration)
                    {
                        if (this.exportCalibrationPage == null)
                        {
                            this.exportCalibrationPage = new ExportCalibrationPage(m_device);
                        }
                        current = this.exportCalibrationPage;
                    }

                    // Each update adds only one page after this loop runs, so the panel holds at
                    // most one page at a time.
                    for (int i = 0; i < advSettingsContainer.Controls.Count; i++)
                    {
                        Control control = advSettingsContainer.Controls[i];
                        advSettingsContainer.Controls.Remove(control);
                    }

                    if (current != null)
                    {
                        // A Form must be non-top-level before it can be added to a panel, and it
                        // stays hidden until Visible is set.
                        current.TopLevel = false;
                        current.FormBorderStyle = FormBorderStyle.None;
                        current.Dock = DockStyle.Fill;
                        advSettingsContainer.Controls.Add(current);
                        current.Visible = true;
                    }
                }
            }
            catch (Exception exc)
            {
                // Errors while building or switching pages are passed to DeviceExceptionManager
                // instead of being thrown to the caller.
                DeviceExceptionManager.UpdateFailed(exc);
            }
        }

        private void advSettingsSelector_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateAdvSettingsSubForm();
        }

        /// <summary>
        /// The container (Fill) is added before the selector (Left). WinForms docks the last-added
        /// control first, so the list takes the left strip and the panel fills the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.advSettingsContainer = new System.Windows.Forms.Panel();
            this.advSettingsSelector = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // advSettingsContainer
            // 
            this.advSettingsContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.advSettingsContainer.Location = new System.Drawing.Point(159, 0);
            this.advSettingsContainer.Name = "advSettingsContainer";
            this.advSettingsContainer.Size = new System.Drawing.Size(631, 512);
            this.advSettingsContainer.TabIndex = 5;
            // 
            // advSettingsSelector
            // 
            this.advSettingsSelector.Dock = System.Windows.Forms.DockStyle.Left;
            this.advSettingsSelector.Items.AddRange(new object[] {
            "Fine heater",
            "Bath rT",
            "Coupler",
            "Platinum",
            "Box Ntc",
            "Harmonic",
            "Supervisor",
            "Overflow pump",
            "Circulation pump",
            "Full system calibration",
            "Regulation parameters",
            "Heatflow calibration",
            "Flash"});
            this.advSettingsSelector.Location = new System.Drawing.Point(0, 0);
            this.advSettingsSelector.Name = "advSettingsSelector";
            this.advSettingsSelector.Size = new System.Drawing.Size(159, 512);
            this.advSettingsSelector.TabIndex = 4;
            this.advSettingsSelector.SelectedIndexChanged += new System.EventHandler(this.advSettingsSelector_SelectedIndexChanged);
            // 
            // AdvancedSettingsSelectorPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(790, 512);
            this.Controls.Add(this.advSettingsContainer);
            this.Controls.Add(this.advSettingsSelector);
            this.Name = "AdvancedSettingsSelectorPage";
            this.Text = "AdvancedSettingsSelectorPage";
            this.ResumeLayout(false);
        }
    }
}
