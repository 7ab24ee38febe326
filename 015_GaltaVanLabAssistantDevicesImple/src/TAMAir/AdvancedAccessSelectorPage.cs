/*
 * Embeds a left-hand list of advanced-settings categories and a fill panel in a borderless,
 * non-top-level form that a host docks. The constructor replaces the designer's list with one
 * "General settings" entry and selects it. That call and every later selection change go through
 * UpdateAdvSettingsSubForm. It creates one AdvancedSettingsPage for the device on first use, keeps
 * it in a field for reuse and docks it in the panel. The cached page is disposed with this form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
    #region AdvancedAccessSelectorPage
    public class AdvancedAccessSelectorPage : System.Windows.Forms.Form
    {        
        TAMAirDevice device;
        TAMAirDeviceCache deviceCache;

        /// <summary>
        /// Index returned when the "General settings" entry was added; UpdateAdvSettingsSubForm
        /// compares the selected index against it to decide whether to show the general page.
        /// </summary>
        int indexGeneralSettings;

        /// <summary>
        /// Null until general settings is first selected, then reused on every later selection;
        /// disposed in Dispose, not when it is detached from the panel.
        /// </summary>
        AdvancedSettingsPage adGeneralSettingsPage;

        private System.Windows.Forms.Panel advSettingsContainer;
        private System.Windows.Forms.ListBox advSettingsSelector;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;

        public AdvancedAccessSelectorPage(TAMAirDevice device)
        {
            this.device = device;
            // The direct cast throws InvalidCastException if the cache manager returns a cache of
            // another type.
            this.deviceCache = (TAMAirDeviceCache)DeviceCacheManager.GetDeviceCache(device);

            InitializeComponent();

            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.ShowInTaskbar = false;

            // A Form must be non-top-level before it can be added to another control's Controls
            // collection, so a host can embed this page.
            this.TopLevel = false;
            this.Dock = System.Windows.Forms.DockStyle.Fill;

            // Discards the thirteen category names the designer added, so the list holds only the
            // entry added next; Add returns its index, which is 0 here.
            advSettingsSelector.Items.Clear();
            indexGeneralSettings = advSettingsSelector.Items.Add("General settings");

            advSettingsSelector.SelectedIndex = indexGeneralSettings;

            // Called directly as well as through the selection event, and the null check on
            // adGeneralSettingsPage keeps a second call from building another page.
            UpdateAdvSettingsSubForm();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing)
                {
                    if (adGeneralSettingsPage != null)
                    {
                        this.adGeneralSettingsPage.Dispose();
                    }

                    if (components != null)
                    {
                        components.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                // A failure while disposing children is reported here so base.Dispose below still
                // runs.
                DeviceExceptionManager.DisposeFailed(e);
            }

            base.Dispose(disposing);
        }

        private void UpdateAdvSettingsSubForm()
        {
            try
            {
                using (LengthyOperation lengthyOp = LengthyOperation.Begin(this))
                {
                    Form displayForm = null;

                    int selIndex = this.advSettingsSelector.SelectedIndex;

                    // Any index other than the general entry leaves displayForm null, so the panel
                    // is emptied and nothing is shown in it.
                    if (selIndex == indexGeneralSettings)
                    {
                        if (this.adGeneralSettingsPage == null)
                        {
                            this.adGeneralSettingsPage = new AdvancedSettingsPage(device);
                        }

                        displayForm = this.adGeneralSettingsPage;
                    }

                    // remove all current sub forms
                    for (int i = 0; i < advSettingsContainer.Controls.Count; i++)
                    {
                        Control c = advSettingsContainer.Controls[i];
                        // Removing only detaches the hosted form; the page stays alive in
                        // adGeneralSettingsPage for reuse.
                        this.advSettingsContainer.Controls.Remove(c);
                    }

                    if (displayForm != null)
                    {
                        // Same embedding requirement as in the constructor: the child form must be
                        // non-top-level and borderless to sit docked inside the panel.
                        displayForm.TopLevel = false;
                        displayForm.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                        displayForm.Dock = System.Windows.Forms.DockStyle.Fill;

                        this.advSettingsContainer.Controls.Add(displayForm);

                        displayForm.Visible = true;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are reported instead of escaping into the constructor or the selection
                // event handler.
                DeviceExceptionManager.UpdateFailed(e);
            }
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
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
            // 
            // AdvancedAccessSelectorPage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(882, 530);
            this.Controls.Add(this.advSettingsContainer);
            this.Controls.Add(this.advSettingsSelector);
            this.Name = "AdvancedAccessSelectorPage";
            this.Text = "AdvancedAccessSelectorPage";
            this.ResumeLayout(false);

        }
        #endregion

        private void advSettingsSelector_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            UpdateAdvSettingsSubForm();
        }
    }
    #endregion // AdvancedAccessSelectorPage
}
