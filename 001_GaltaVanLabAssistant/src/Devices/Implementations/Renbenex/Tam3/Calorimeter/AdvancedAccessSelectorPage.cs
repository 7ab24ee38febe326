/*
 * Provides an embeddable form that shows a list of calorimeter settings categories on the left and
 * the matching settings page on the right. The constructor fills the list and records the position
 * of each entry in an index field. UpdateAdvSettingsSubForm compares the current selection against
 * those index fields, creates the matching page on first use with the device, keeps it in its
 * field, and moves it into the container panel. Pages stay cached, so switching back shows the
 * same instance with its state. Dispose releases every page that was ever created.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.Drawing;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
    /// <summary>
    /// Hosts the advanced settings pages of a calorimeter.
    /// </summary>
    public class AdvancedAccessSelectorPage : Form
    {
        /// <summary>
        /// Device handed to every settings page constructor; the pages read and write the
        /// calorimeter through it.
        /// </summary>
        private TAM3CalorimeterDevice device;
        /// <summary>
        /// Cast of the cache returned for the device; the constructor throws InvalidCastException
        /// if the cache is of another type.
        /// </summary>
        private CalorimeterDeviceCache deviceCache;

        /// <summary>
        /// Positions returned by Items.Add, so they follow the order of the Add calls in the
        /// constructor; UpdateAdvSettingsSubForm matches SelectedIndex against them, so reordering
        /// the Add calls needs no other change.
        /// </summary>
        private int indexADSettings;
        private int indexCalorimeterType;
        private int indexActiveParameters;
        private int indexCorrectionSettings;
        private int indexFlash;
        private int indexCalibration;
        private int indexTemperatureDependency;
        private int indexPeltierSettings;
        private int indexPeltierHardwareSettings;
        private int indexPeltierModel;
        private int indexPressureSettings;
        private int indexRegulationSettings;
        private int indexAdvancedRegulationSettings;
        private int indexAdvancedHeaterSettings;
        
        /// <summary>
        /// Each page field stays null until its entry is first selected; after that the same
        /// instance is reused and only disposed in Dispose.
        /// </summary>
        private ADSettingsPage adSettingsPage;

        private CalorimeterTypePage calorimeterTypePage;

        private ActiveParametersPage activeParametersPage;

        private CorrectionSettingsPage correctionSettingsPage;

        private FlashPage flashPage;

        private CalibrationPage calibrationPage;

        private TemperatureDependencyPage temperatureDependencyPage;

        private PeltierSettingsPage peltierSettingsPage;

        private PeltierHardwarePage peltierHardwarePage;

        private PeltierModelPage peltierModelPage;

        private PressureSensorSettingsPage pressureSettingsPage;

        private RegulationSettingsPage regulationSettingsPage;

        private AdvancedRegulationSettingsPage advancedRegulationSettingsPage;

        private AdvancedHeaterSettingsPage advancedHeaterSettingsPage;

        //---------------------------------------------------------------------
        /// <summary>
        /// Required designer variable.
        /// </summary>
        //---------------------------------------------------------------------
        private System.ComponentModel.Container components = null;
        /// <summary>
        /// Panel that holds the currently shown page, docked to fill the space beside the list box.
        /// </summary>
        private System.Windows.Forms.Panel advSettingsContainer;
        /// <summary>
        /// List box whose selection chooses the page; its SelectedIndexChanged event is wired in
        /// InitializeComponent.
        /// </summary>
        private System.Windows.Forms.ListBox advSettingsSelector;
        

        //--------------------------------------------------
        /// <summary>
        /// Basic initialization.
        /// </summary>
        /// <param name="device"></param>
        //--------------------------------------------------
        public AdvancedAccessSelectorPage(TAM3CalorimeterDevice device)
        {
            // Kept for the lazily created pages, which all take the device in their constructors.
            this.device = device;
            // Throws InvalidCastException here if the device's cache is not a
            // CalorimeterDeviceCache.
            this.deviceCache = (CalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);

            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // These settings let the host place this form inside another control; WinForms rejects
            // adding a top-level form as a child control.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopLevel = false;
            this.Dock = DockStyle.Fill;
            
            // Removes the entries added by InitializeComponent, so the index fields below start at
            // 0.
            advSettingsSelector.Items.Clear();
            // Items.Add returns the new entry's position, so AD settings gets 0, Calorimeter type
            // 1, and so on up to Advanced heater settings at 13.
            indexADSettings = advSettingsSelector.Items.Add("AD settings");
            indexCalorimeterType = advSettingsSelector.Items.Add("Calorimeter type");
            indexActiveParameters = advSettingsSelector.Items.Add("Active parameters");
            indexCorrectionSettings = advSettingsSelector.Items.Add("Correction settings");
            indexFlash = advSettingsSelector.Items.Add("Flash");
            indexCalibration = advSettingsSelector.Items.Add("Calibration");
            indexTemperatureDependency = advSettingsSelector.Items.Add("Temperature dependency");
            indexPeltierSettings = advSettingsSelector.Items.Add("Peltier settings");
            indexPeltierHardwareSettings = advSettingsSelector.Items.Add("Peltier hardware settings");
            indexPeltierModel = advSettingsSelector.Items.Add("Peltier model");
            indexPressureSettings = advSettingsSelector.Items.Add("Pressure sensor");
            indexRegulationSettings = advSettingsSelector.Items.Add("Regulation settings");
            indexAdvancedRegulationSettings = advSettingsSelector.Items.Add("Advanced regulation settings");
            indexAdvancedHeaterSettings = advSettingsSelector.Items.Add("Advanced heater settings");

            //Adding subform for Advanced settings

            advSettingsSelector.SelectedIndex = indexADSettings;
            // Builds and hosts the page for the initial selection, so the panel is filled when the
            // form is first shown; a repeated call just re-hosts the cached page.
            UpdateAdvSettingsSubForm();

        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        //---------------------------------------------------------------------
        protected override void Dispose( bool disposing )
        {
            // One try covers all the page disposals, so an exception from one page skips the
            // remaining ones; base.Dispose below still runs because it is outside the try.
            try
            {
                // Child pages and components are released only on an explicit Dispose, not during
                // finalization.
                if (disposing)
                {
                    // The null checks skip pages whose list entry was never selected and so were
                    // never created.
                    if (adSettingsPage != null) adSettingsPage.Dispose();
                    if (calorimeterTypePage != null) calorimeterTypePage.Dispose();
                    if (activeParametersPage != null) activeParametersPage.Dispose();
                    if (correctionSettingsPage != null) correctionSettingsPage.Dispose();
                    if (flashPage != null) flashPage.Dispose();
                    if (calibrationPage != null) calibrationPage.Dispose();
                    if (temperatureDependencyPage != null) temperatureDependencyPage.Dispose();
                    if (peltierSettingsPage != null) peltierSettingsPage.Dispose();
                    if (peltierHardwarePage != null) peltierHardwarePage.Dispose();
                    if (peltierModelPage != null) peltierModelPage.Dispose();
                    if (pressureSettingsPage != null) pressureSettingsPage.Dispose();
                    if (regulationSettingsPage != null) regulationSettingsPage.Dispose();
                    if (advancedRegulationSettingsPage != null) advancedRegulationSettingsPage.Dispose();
                    if (advancedHeaterSettingsPage != null) advancedHeaterSettingsPage.Dispose();
                    if (components != null) components.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Reports the failure instead of letting it escape from Dispose.
                DeviceExceptionManager.DisposeFailed(ex);
            }
            // Called whether or not the page disposals succeeded.
            base.Dispose( disposing );
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Update the sub form to the selected sub form (Advanced settings).
        /// </summary>
        //---------------------------------------------------------------------
        private void UpdateAdvSettingsSubForm()
        {
            // Exceptions from page construction or hosting go to UpdateFailed, so they do not
            // propagate out of the list box event handler.
            try
            {
                // The using block ends the lengthy-operation scope even when a page constructor
                // throws.
                using (LengthyOperation.Begin(this))
                {
                    Form newForm = null;
                    // SelectedIndex is -1 when nothing is selected; that matches no index field,
                    // so newForm stays null and the panel is only cleared.
                    int selected = advSettingsSelector.SelectedIndex;
                    // The checks are separate ifs, but the index fields are distinct, so at most
                    // one branch sets newForm.
                    if (selected == indexADSettings)
                    {
                        // Created on the first selection and then reused; the same pattern repeats
                        // for every entry below.
                        if(adSettingsPage == null)
                            adSettingsPage = new ADSettingsPage(device);
                        newForm = adSettingsPage;
                    }

                    if (selected == indexCalorimeterType)
                    {
                        if (calorimeterTypePage == null)
                            calorimeterTypePage = new CalorimeterTypePage(device);
                        newForm = calorimeterTypePage;
                    }
                        
                    if (selected == indexActiveParameters)
                    {
                        if (activeParametersPage == null)
                            activeParametersPage = new ActiveParametersPage(device);
                        newForm = activeParametersPage;
                    }

                    if (selected == indexCorrectionSettings)
                    {
                        if (correctionSettingsPage == null)
                            correctionSettingsPage = new CorrectionSettingsPage(device);
                        newForm = correctionSettingsPage;
                    }
                    
                    if (selected == indexFlash)
                    {
                        if (flashPage == null)
                            flashPage = new FlashPage(device);
                        newForm = flashPage;
                    }
                    
                    if (selected == indexCalibration)
                    {
                        if (calibrationPage == null)
                            calibrationPage = new CalibrationPage(device);
                        newForm = calibrationPage;
                    }
                    if (selected == indexTemperatureDependency)
                    {
                        if (temperatureDependencyPage == null)
                            temperatureDependencyPage = new TemperatureDependencyPage(device);
                        newForm = temperatureDependencyPage;
                    }
                    if (selected == indexPeltierSettings)
                    {
                        if (peltierSettingsPage == null)
                            peltierSettingsPage = new PeltierSettingsPage(device);
                        newForm = peltierSettingsPage;
                    }
                    if (selected == indexPeltierHardwareSettings)
                    {
                        if (peltierHardwarePage == null)
                            peltierHardwarePage = new PeltierHardwarePage(device);
                        newForm = peltierHardwarePage;
                    }
                    if (selected == indexPeltierModel)
                    {
                        if (peltierModelPage == null)
                            peltierModelPage = new PeltierModelPage(device);
                        newForm = peltierModelPage;
                    }
                    if (selected == indexPressureSettings)
                    {
                        if (pressureSettingsPage == null)
                            pressureSettingsPage = new PressureSensorSettingsPage(device);
                        newForm = pressureSettingsPage;
                    }
                    if (selected == indexRegulationSettings)
                    {
                        if (regulationSettingsPage == null)
                            regulationSettingsPage = new RegulationSettingsPage(device);
                        newForm = regulationSettingsPage;
                    }
                    if (selected == indexAdvancedRegulationSettings)
                    {
                        if (advancedRegulationSettingsPage == null)
                            advancedRegulationSettingsPage = new AdvancedRegulationSettingsPage(device);
                        newForm = advancedRegulationSettingsPage;
                    }
                    if (selected == indexAdvancedHeaterSettings)
                    {
                        if (advancedHeaterSettingsPage == null)
                            advancedHeaterSettingsPage = new AdvancedHeaterSettingsPage(device);
                        newForm = advancedHeaterSettingsPage;
                    }

                    // Remove the existing form if any
                    for (int i = 0; i < advSettingsContainer.Controls.Count; i++)
                    {
                        // The previous page is only removed from the panel, not disposed, so it
                        // stays cached in its field for later reuse.
                        Control ctrl = advSettingsContainer.Controls[i];
                        advSettingsContainer.Controls.Remove(ctrl);
                    }
                    // Hosting necessary stuff if possible
                    if (newForm != null)
                    {
                        // A Form must be non-top-level before it can be added to a panel's
                        // Controls.
                        newForm.TopLevel = false;
                        newForm.FormBorderStyle = FormBorderStyle.None;
                        // Fill docking makes the page take the whole panel area beside the list
                        // box.
                        newForm.Dock = DockStyle.Fill;
                        advSettingsContainer.Controls.Add(newForm);
                        // A Form is hidden until shown, so it must be made visible after it is
                        // added to the panel.
                        newForm.Visible = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reports failures from selecting or building a page.
                DeviceExceptionManager.UpdateFailed(ex);
            }
        }

        //---------------------------------------------------------------------
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        //---------------------------------------------------------------------
        private void InitializeComponent() {
            this.advSettingsContainer = new System.Windows.Forms.Panel();
            this.advSettingsSelector = new System.Windows.Forms.ListBox();
            this.SuspendLayout();

            this.advSettingsContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.advSettingsContainer.Location = new System.Drawing.Point(110, 0);
            this.advSettingsContainer.Name = "advSettingsContainer";
            this.advSettingsContainer.Size = new System.Drawing.Size(772, 530);
            this.advSettingsContainer.TabIndex = 3;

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
            this.advSettingsSelector.Size = new System.Drawing.Size(110, 524);
            this.advSettingsSelector.TabIndex = 2;
            this.advSettingsSelector.SelectedIndexChanged += new System.EventHandler(this.advSettingsSelector_SelectedIndexChanged);

            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(882, 530);
            this.Controls.Add(this.advSettingsContainer);
            this.Controls.Add(this.advSettingsSelector);
            this.Name = "AdvancedAccessSelectorPage";
            this.Text = "AdvancedAccessSelectorPage";
            this.ResumeLayout(false);

        }

        private void advSettingsSelector_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Runs on every selection change, including changes made in code through
            // SelectedIndex.
            UpdateAdvSettingsSubForm();
        }
    }
}//GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
