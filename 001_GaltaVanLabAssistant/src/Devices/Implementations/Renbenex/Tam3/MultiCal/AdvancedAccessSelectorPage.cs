/*
 * Hosts the multi-calorimeter's advanced settings pages inside one borderless, docked form, with a
 * list on the left that picks a page and a panel that fills the rest. Each selection change calls
 * UpdateAdvSettingsSubForm, which builds the chosen page on first use, keeps it in its own field
 * and swaps it into the panel. Pages live until this form is disposed, and Dispose then disposes
 * each one that was created. List positions are matched to pages through index fields filled in
 * the constructor, which ties list order to page dispatch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.Commands;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Thermometry;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
	{
	/// <summary>
	/// Summary description for AdvancedAccessSelectorPage.
	/// </summary>
	public class AdvancedAccessSelectorPage : System.Windows.Forms.Form
		{
		private MultiCalorimeterDevice device;
		private MultiCalorimeterDeviceCache deviceCache;

		/// <summary>
		/// These hold the positions returned by Items.Add in the constructor;
		/// UpdateAdvSettingsSubForm compares the selected index against them instead of fixed
		/// numbers.
		/// </summary>
		private int indexADSettings;
		private int indexCalibration;
		private int indexHeaterLoss;
		private int indexStatus;
		private int indexCalorimeterType;
		private int indexPressureSensorSettings;
		private int indexDefineSignal;
		private int indexWarnings;
		private int indexFlash;

		/// <summary>
		/// Each page stays null until it is first selected and is then reused on later selections.
		/// </summary>
		private ADSettingsPage adSettingsPage = null;
		private CalibrationPage calibrationPage = null;
		private HeaterLossPage heaterLossPage = null;
		private StatusPage statusPage = null;
		private CalorimeterTypePage calorimeterTypePage = null;
		private PressureSensorSettingsPage pressureSensorSettingsPage = null;
		private DefineSignalPage defineSignalPage = null;
		private WarningPage warningPage = null;
		private FlashSetupForm flashPage = null;

		private System.Windows.Forms.Panel advSettingsContainer;
		private System.Windows.Forms.ListBox advSettingsSelector;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AdvancedAccessSelectorPage( MultiCalorimeterDevice device )
			{
			this.device = device;
			this.deviceCache = (MultiCalorimeterDeviceCache)
				DeviceCacheManager.GetDeviceCache( device );

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// TopLevel must be false for a form to be added to another control's Controls
			// collection; the other settings make it fill its host without a frame.
			this.FormBorderStyle = FormBorderStyle.None;
			this.ShowInTaskbar = false;
			this.TopLevel = false;
			this.Dock = DockStyle.Fill;

			// Clears the designer's placeholder entries so the list holds exactly the nine pages
			// dispatched below; Add then returns 0 for AD Settings up to 8 for Flash.
			advSettingsSelector.Items.Clear();
			indexADSettings = advSettingsSelector.Items.Add("AD Settings");
			indexCalibration = advSettingsSelector.Items.Add("Calibration");
			indexHeaterLoss = advSettingsSelector.Items.Add("Heater bias");
			indexStatus = advSettingsSelector.Items.Add("Status");
			indexCalorimeterType = advSettingsSelector.Items.Add("Calorimeter type");
			indexPressureSensorSettings = advSettingsSelector.Items.Add("Pressure sensor");
			indexDefineSignal = advSettingsSelector.Items.Add("Define signal");
			indexWarnings = advSettingsSelector.Items.Add("Warnings");
			indexFlash = advSettingsSelector.Items.Add("Flash");

			// The change handler is already attached by InitializeComponent, so this assignment
			// can itself trigger an update; the null checks keep the repeated call below from
			// building a second page.
			advSettingsSelector.SelectedIndex = indexADSettings;

			UpdateAdvSettingsSubForm();
			}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
			{
			// Errors from disposing a page are reported, and base.Dispose still runs after the
			// catch.
			try
				{

				if( disposing )
					{
					if( adSettingsPage != null )
						adSettingsPage.Dispose();
					if( calibrationPage != null )
						calibrationPage.Dispose();
					if( heaterLossPage != null )
						heaterLossPage.Dispose();
					if( statusPage != null )
						statusPage.Dispose();
					if( calorimeterTypePage != null )
						calorimeterTypePage.Dispose();
					if( pressureSensorSettingsPage != null )
						pressureSensorSettingsPage.Dispose();
					if( defineSignalPage != null )
						defineSignalPage.Dispose();
					if( warningPage != null )
						warningPage.Dispose();
					if( flashPage != null )
						flashPage.Dispose();

					if( components != null )
						components.Dispose();
					}
				}
			catch(Exception ex)
				{
				DeviceExceptionManager.DisposeFailed( ex );
				}

			base.Dispose( disposing );
			}

		#region Windows Form Designer generated code

		private void UpdateAdvSettingsSubForm()
			{
			try
				{
				// The lengthy-operation scope covers page construction and the swap, and it ends
				// when the using block exits, also on an exception.
				using( GaltaVan.UI.LengthyOperation operation =
					   GaltaVan.UI.LengthyOperation.Begin( this ) )
					{
					Form subForm = null;
					int indexSelected = advSettingsSelector.SelectedIndex;

					
					// These are separate if tests, not else-if; the index fields hold distinct
					// values, so at most one branch sets subForm, and index -1 (no selection)
					// leaves it null.
					if( indexSelected == indexADSettings )
						{
						if( adSettingsPage == null )
							{
							adSettingsPage = new ADSettingsPage( this.device );
							}
						subForm = adSettingsPage;
						}
					if( indexSelected == indexCalibration )
						{
						if( calibrationPage == null )
							{
							calibrationPage = new CalibrationPage( device );
							}
						subForm = calibrationPage;
						}
					if( indexSelected == indexHeaterLoss )
						{
						if( heaterLossPage == null )
							{
							heaterLossPage = new HeaterLossPage( device );
							}
						subForm = heaterLossPage;
						}
					if( indexSelected == indexStatus )
						{
						if( statusPage == null )
							{
							statusPage = new StatusPage( device );
							}
						subForm = statusPage;
						}
					if( indexSelected == indexCalorimeterType )
						{
						if( calorimeterTypePage == null )
							{
							calorimeterTypePage = new CalorimeterTypePage( device );
							}
						subForm = calorimeterTypePage;
						}
                    if (indexSelected == indexPressureSensorSettings) {
                        if (pressureSensorSettingsPage == null) {
                            pressureSensorSettingsPage = new PressureSensorSettingsPage(device);
                        }
                        subForm = pressureSensorSettingsPage;
                    }
                    if (indexSelected == indexDefineSignal) {
                        if (defineSignalPage == null) {
                            defineSignalPage = new DefineSignalPage(device);
                        }
                        subForm = defineSignalPage;
                    }
					if( indexSelected == indexWarnings )
						{
						if( warningPage == null )
							{
							warningPage = new WarningPage( device );
							}
						subForm = warningPage;
						}
					if( indexSelected == indexFlash )
						{
						if( flashPage == null )
							{
							flashPage = new FlashSetupForm( device );
							}
						subForm = flashPage;
						}

					// Remove old form
					for(int i = 0; i < this.advSettingsContainer.Controls.Count; i++)
						{
						// Removed pages are not disposed here; they stay in their fields for reuse
						// and are disposed in Dispose.
						Control ctrl = this.advSettingsContainer.Controls[i];
						this.advSettingsContainer.Controls.Remove(ctrl);
						}

					// Add new form
					if( subForm != null )
						{
						// These are reset each time a page is shown, so a new page and a reused
						// page both fit the panel the same way.
						subForm.TopLevel = false;
						subForm.FormBorderStyle = FormBorderStyle.None;
						subForm.Dock = DockStyle.Fill;
						this.advSettingsContainer.Controls.Add(subForm);
						subForm.Visible = true;
						}
					}
				}
			catch( Exception ex )
				{
				// A failure in building or showing a page is reported instead of leaving the
				// selection event, which can leave the panel without a page.
				DeviceExceptionManager.UpdateFailed( ex );
				}
			}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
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
            // 
            // advSettingsSelector
            // 
            this.advSettingsSelector.Dock = System.Windows.Forms.DockStyle.Left;
            this.advSettingsSelector.Items.AddRange(new object[] {
            "AD Settings",
            "Calibration",
            "Status",
            "Unit Map",
            "Calorimeter Map",
            "Define Signal",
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
            this.ShowInTaskbar = false;
            this.Text = "AdvancedAccessSelectorPage";
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Runs on every selection change, whether the user or code changed it.
		/// </summary>
		private void advSettingsSelector_SelectedIndexChanged(object sender, System.EventArgs e)
			{
			UpdateAdvSettingsSubForm();
			}
		}
	}
