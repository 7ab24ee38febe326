/*
 * Shows the AD and heater calibration constants for one calorimeter chosen in a selector, and
 * offers buttons that open offset trimming, heater calibration and public or private hardware-data
 * views. The constructor and each selection change read the constants at once and store the chosen
 * index. OnShow starts a background Updater that, once a second, reads the constants for that
 * stored index and hands them to the main thread for display. OnHide tells the Updater to stop.
 * GetValue serves value paths from the device's cache.
 */
#region Using directives

using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex;
using GaltaVan.LabAssistant.UI;

#endregion

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	public class CalibrationPage : System.Windows.Forms.Form, IValueProvider, IDisplayStateListener
	{
		/// <summary>
		/// The device every read and every dialog on this page works against.
		/// </summary>
		MultiCalorimeterDevice device;
		/// <summary>
		/// The cache for the same device, fetched once in the constructor; GetValue reads only from
		/// it.
		/// </summary>
		private MultiCalorimeterDeviceCache deviceCache;

		#region DataSets/DataAspects

		/// <summary>
		/// Returns null for any path the cache does not hold, so callers get null rather than a
		/// lookup failure.
		/// </summary>
		public Value GetValue( string path )
		{
			if( !deviceCache.HasValue(path) )
				return null;

			return deviceCache.GetValue( path );
		}

		#endregion //DataSets

		#region IDisplayStateListener members

		void IDisplayStateListener.OnShow()
		{
			try
			{
				// A fresh Updater on each show, since OnHide stops the previous one and clears the
				// reference.
				updater = new Updater(this);
				ThreadEx thread = new ThreadEx(new System.Threading.ThreadStart(updater.Run));
				thread.Name = "ADDAConstants Updater";
				thread.Start();
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.OnShowFailed(ex);
			}
		}

		void IDisplayStateListener.OnHide()
		{
			try
			{
				if (updater != null)
				{
					// Terminate only sets a flag, so the thread can still finish a read and
					// display already in progress before it exits.
					updater.Terminate();
					updater = null;
				}
			}
			catch (Exception ex)
			{
				DeviceExceptionManager.OnHideFailed(ex);
			}
		}

		#endregion

		private Updater updater;
		/// <summary>
		/// Stays -1 until UpdateADDAConstants sees a valid selection. The UI thread writes it and
		/// the Updater thread reads it.
		/// </summary>
		int indexCalorimeterHeaterSelection = -1;

		/// <summary>
		/// Bundles the two separate device reads into one object, so a single delegate call can
		/// carry both to the UI thread.
		/// </summary>
		ADDAConstants RetrieveADDAConstants(int indexCalorimeter)
		{
			MultiCalADData adData = device.GetCurrentADData(indexCalorimeter);
			MultiCalHeaterData daData = device.GetCurrentHeaterData(indexCalorimeter);

			ADDAConstants result = new ADDAConstants();

			result.adData = adData;
			result.daData = daData;

			return result;
		}

		/// <summary>
		/// Writes to controls, so it must run on the main thread; the Updater reaches it through
		/// MainThreadInvoker.
		/// </summary>
		void DisplayADDAConstants(ADDAConstants addaConstants )
		{
			editADOffset.Value = addaConstants.adData.ADOffset;
			editUToP.Value = addaConstants.adData.UToP;

			editResistanceA.Value = addaConstants.daData.A.Resistance;
			editDASpanA.Value = addaConstants.daData.A.DASpan;

			editResistanceB.Value = addaConstants.daData.B.Resistance;
			editDASpanB.Value = addaConstants.daData.B.DASpan;
		}

		void UpdateADDAConstants()
		{
			// No selection (-1) leaves the fields as they are.
			int index = calorimeterHeaterSelector.SelectedIndex;
			if (index < 0)
				return;

			try
			{
				// Stored before the read, so the poller follows the new selection even if this
				// read throws.
				indexCalorimeterHeaterSelection = index;

				ADDAConstants addaConstants = RetrieveADDAConstants(index);
				DisplayADDAConstants(addaConstants);
			}
			catch (Exception e)
			{
				DeviceExceptionManager.UpdateFailed(e);
			}
		}

		/// <summary>
		/// Polling loop run on its own thread from OnShow and stopped by OnHide through Terminate.
		/// </summary>
		private class Updater
		{
			internal Updater(CalibrationPage owner)
			{
				this.owner = owner;
			}

			internal void Terminate()
			{
				shouldTerminate = true;
			}

			internal void Run()
			{
				try
				{
					while (!shouldTerminate)
					{
						// Sleeps first, then checks the flag again, so a Terminate issued during
						// the sleep stops the loop before another device read.
						System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));

						if (shouldTerminate)
							return;

						int index = owner.indexCalorimeterHeaterSelection;
						ADDAConstants addaConstants = owner.RetrieveADDAConstants( index );

						// Marshals the display onto the main thread. The device read above stays
						// on this worker thread.
						DelegateDispatcher.MainThreadInvoker.Invoke(new DisplayADDAConstantsHandler(owner.DisplayADDAConstants), new object[] { addaConstants });
					}
				}
				catch (System.Threading.ThreadInterruptedException)
				{
				}
				catch (System.UnauthorizedAccessException)
				{
					// If this exception is thrown the remote object is most likely gone.
					// No error is needed in this method, so we ignore the error.
					// This typically happens if the device service crashes
					// (and we have issued an update command).
				}
				catch (Exception ex)
				{
					// Communication failures end the polling quietly. Any other exception is
					// rethrown out of the thread.
					if (ExceptionManager.IsCommunicationException(ex))
						return;

					throw;
				}
			}

			CalibrationPage owner;
			bool shouldTerminate;
		}

		/// <summary>
		/// Pairs the AD data with the heater (DA) data for one calorimeter.
		/// </summary>
		class ADDAConstants
		{
			internal MultiCalADData adData;
			internal MultiCalHeaterData daData;
		}

		private delegate void DisplayADDAConstantsHandler(ADDAConstants constants);

		private System.Windows.Forms.Button bnViewPrivateHardwareData;
		private System.Windows.Forms.Button bnViewPublicHardwareData;
		private System.Windows.Forms.Button bnTrimOffsets;
		private MultiCalControl calorimeterHeaterSelector;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.GroupBox groupBox8;
		private GaltaVan.UI.FormattedEdit editADOffset;
		private GaltaVan.UI.FormattedEdit editUToP;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Button bnCalibrate;
		private System.Windows.Forms.GroupBox groupBox4;
		private GaltaVan.UI.FormattedEdit editResistanceB;
		private GaltaVan.UI.FormattedEdit editDASpanB;
		private System.Windows.Forms.Label label15;
		private System.Windows.Forms.Label label13;
		private System.Windows.Forms.GroupBox groupBox3;
		private GaltaVan.UI.FormattedEdit editResistanceA;
		private GaltaVan.UI.FormattedEdit editDASpanA;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.Label label6;
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Selects calorimeter 0 and fills the fields right away, so values appear before the first
		/// one-second poll after OnShow.
		/// </summary>
		public CalibrationPage(MultiCalorimeterDevice device)
		{
			this.device = device;
			this.deviceCache = (MultiCalorimeterDeviceCache)DeviceCacheManager.GetDeviceCache(device);

			InitializeComponent();
			this.calorimeterHeaterSelector.MulticalorimeterDevice = device;
			this.calorimeterHeaterSelector.SelectedIndex = 0;

			UpdateADDAConstants();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.bnViewPrivateHardwareData = new System.Windows.Forms.Button();
			this.bnViewPublicHardwareData = new System.Windows.Forms.Button();
			this.bnTrimOffsets = new System.Windows.Forms.Button();
			this.calorimeterHeaterSelector = new GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.MultiCalControl();
			this.label4 = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.groupBox8 = new System.Windows.Forms.GroupBox();
			this.editADOffset = new GaltaVan.UI.FormattedEdit();
			this.editUToP = new GaltaVan.UI.FormattedEdit();
			this.label7 = new System.Windows.Forms.Label();
			this.label9 = new System.Windows.Forms.Label();
			this.bnCalibrate = new System.Windows.Forms.Button();
			this.groupBox4 = new System.Windows.Forms.GroupBox();
			this.editResistanceB = new GaltaVan.UI.FormattedEdit();
			this.editDASpanB = new GaltaVan.UI.FormattedEdit();
			this.label15 = new System.Windows.Forms.Label();
			this.label13 = new System.Windows.Forms.Label();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.editResistanceA = new GaltaVan.UI.FormattedEdit();
			this.editDASpanA = new GaltaVan.UI.FormattedEdit();
			this.label8 = new System.Windows.Forms.Label();
			this.label6 = new System.Windows.Forms.Label();
			this.groupBox2.SuspendLayout();
			this.groupBox8.SuspendLayout();
			this.groupBox4.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// bnViewPrivateHardwareData
			// 
			this.bnViewPrivateHardwareData.Location = new System.Drawing.Point(294, 258);
			this.bnViewPrivateHardwareData.Name = "bnViewPrivateHardwareData";
			this.bnViewPrivateHardwareData.Size = new System.Drawing.Size(166, 23);
			this.bnViewPrivateHardwareData.TabIndex = 11;
			this.bnViewPrivateHardwareData.Text = "View Private Hardware Data...";
			this.bnViewPrivateHardwareData.Click += new System.EventHandler(this.bnViewPrivateHardwareData_Click);
			// 
			// bnViewPublicHardwareData
			// 
			this.bnViewPublicHardwareData.Location = new System.Drawing.Point(116, 258);
			this.bnViewPublicHardwareData.Name = "bnViewPublicHardwareData";
			this.bnViewPublicHardwareData.Size = new System.Drawing.Size(164, 23);
			this.bnViewPublicHardwareData.TabIndex = 10;
			this.bnViewPublicHardwareData.Text = "View Public Hardware Data...";
			this.bnViewPublicHardwareData.Click += new System.EventHandler(this.bnViewPublicHardwareData_Click);
			// 
			// bnTrimOffsets
			// 
			this.bnTrimOffsets.Location = new System.Drawing.Point(20, 258);
			this.bnTrimOffsets.Name = "bnTrimOffsets";
			this.bnTrimOffsets.Size = new System.Drawing.Size(82, 23);
			this.bnTrimOffsets.TabIndex = 9;
			this.bnTrimOffsets.Text = "Trim offsets...";
			this.bnTrimOffsets.Click += new System.EventHandler(this.bnTrimOffsets_Click);
			// 
			// calorimeterHeaterSelector
			// 
			this.calorimeterHeaterSelector.SelectabilityCriterion = SelectabilityCriterion.Always;
			this.calorimeterHeaterSelector.BackColor = System.Drawing.SystemColors.Window;
			this.calorimeterHeaterSelector.BorderStyle = GaltaVan.UI.ControlBorderStyle.Fixed3D;
			this.calorimeterHeaterSelector.DisableDisabledChannels = true;
			this.calorimeterHeaterSelector.Location = new System.Drawing.Point(88, 6);
			this.calorimeterHeaterSelector.Name = "calorimeterHeaterSelector";
			this.calorimeterHeaterSelector.SelectedIndex = -1;
			this.calorimeterHeaterSelector.SelectionMode = GaltaVan.UI.ElementSelectionMode.Unselected;
			this.calorimeterHeaterSelector.Size = new System.Drawing.Size(82, 21);
			this.calorimeterHeaterSelector.TabIndex = 8;
			this.calorimeterHeaterSelector.Text = "multiCalControl1";
			this.calorimeterHeaterSelector.SelectionChanged += new System.EventHandler(this.calorimeterHeaterSelector_SelectionChanged);
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(16, 10);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(64, 16);
			this.label4.TabIndex = 7;
			this.label4.Text = "Calorimeter";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.groupBox8);
			this.groupBox2.Controls.Add(this.bnCalibrate);
			this.groupBox2.Controls.Add(this.groupBox4);
			this.groupBox2.Controls.Add(this.groupBox3);
			this.groupBox2.Location = new System.Drawing.Point(8, 10);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(472, 236);
			this.groupBox2.TabIndex = 6;
			this.groupBox2.TabStop = false;
			// 
			// groupBox8
			// 
			this.groupBox8.Controls.Add(this.editADOffset);
			this.groupBox8.Controls.Add(this.editUToP);
			this.groupBox8.Controls.Add(this.label7);
			this.groupBox8.Controls.Add(this.label9);
			this.groupBox8.Location = new System.Drawing.Point(8, 148);
			this.groupBox8.Name = "groupBox8";
			this.groupBox8.Size = new System.Drawing.Size(224, 76);
			this.groupBox8.TabIndex = 3;
			this.groupBox8.TabStop = false;
			this.groupBox8.Text = "AD Data";
			// 
			// editADOffset
			// 
			this.editADOffset.EditColor = System.Drawing.SystemColors.Control;
			this.editADOffset.Format = "0.000";
			this.editADOffset.Location = new System.Drawing.Point(112, 40);
			this.editADOffset.Name = "editADOffset";
			this.editADOffset.ParsePrefix = false;
			this.editADOffset.ReadOnly = true;
			this.editADOffset.Size = new System.Drawing.Size(56, 20);
			this.editADOffset.TabIndex = 7;
			// 
			// editUToP
			// 
			this.editUToP.EditColor = System.Drawing.SystemColors.Control;
			this.editUToP.Format = "0.00000";
			this.editUToP.Location = new System.Drawing.Point(112, 16);
			this.editUToP.Name = "editUToP";
			this.editUToP.ParsePrefix = false;
			this.editUToP.ReadOnly = true;
			this.editUToP.Size = new System.Drawing.Size(56, 20);
			this.editUToP.TabIndex = 6;
			this.editUToP.ValueUnit = "W/V";
			// 
			// label7
			// 
			this.label7.Location = new System.Drawing.Point(16, 48);
			this.label7.Name = "label7";
			this.label7.Size = new System.Drawing.Size(72, 16);
			this.label7.TabIndex = 2;
			this.label7.Text = "adOffset:";
			// 
			// label9
			// 
			this.label9.Location = new System.Drawing.Point(16, 24);
			this.label9.Name = "label9";
			this.label9.Size = new System.Drawing.Size(54, 16);
			this.label9.TabIndex = 0;
			this.label9.Text = "uToP:";
			// 
			// bnCalibrate
			// 
			this.bnCalibrate.Location = new System.Drawing.Point(10, 106);
			this.bnCalibrate.Name = "bnCalibrate";
			this.bnCalibrate.Size = new System.Drawing.Size(110, 23);
			this.bnCalibrate.TabIndex = 2;
			this.bnCalibrate.Text = "Calibrate heater...";
			this.bnCalibrate.Click += new System.EventHandler(this.bnCalibrate_Click);
			// 
			// groupBox4
			// 
			this.groupBox4.Controls.Add(this.editResistanceB);
			this.groupBox4.Controls.Add(this.editDASpanB);
			this.groupBox4.Controls.Add(this.label15);
			this.groupBox4.Controls.Add(this.label13);
			this.groupBox4.Location = new System.Drawing.Point(240, 24);
			this.groupBox4.Name = "groupBox4";
			this.groupBox4.Size = new System.Drawing.Size(224, 76);
			this.groupBox4.TabIndex = 0;
			this.groupBox4.TabStop = false;
			this.groupBox4.Text = "Heater side B";
			// 
			// editResistanceB
			// 
			this.editResistanceB.EditColor = System.Drawing.SystemColors.Control;
			this.editResistanceB.Format = "0.000";
			this.editResistanceB.Location = new System.Drawing.Point(112, 44);
			this.editResistanceB.Name = "editResistanceB";
			this.editResistanceB.ParsePrefix = false;
			this.editResistanceB.ReadOnly = true;
			this.editResistanceB.Size = new System.Drawing.Size(56, 20);
			this.editResistanceB.TabIndex = 7;
			// 
			// editDASpanB
			// 
			this.editDASpanB.EditColor = System.Drawing.SystemColors.Control;
			this.editDASpanB.Format = "0.00000";
			this.editDASpanB.Location = new System.Drawing.Point(112, 20);
			this.editDASpanB.Name = "editDASpanB";
			this.editDASpanB.ParsePrefix = false;
			this.editDASpanB.ReadOnly = true;
			this.editDASpanB.Size = new System.Drawing.Size(56, 20);
			this.editDASpanB.TabIndex = 6;
			this.editDASpanB.ValueUnit = "V";
			// 
			// label15
			// 
			this.label15.Location = new System.Drawing.Point(16, 24);
			this.label15.Name = "label15";
			this.label15.Size = new System.Drawing.Size(70, 16);
			this.label15.TabIndex = 0;
			this.label15.Text = "DA span:";
			// 
			// label13
			// 
			this.label13.Location = new System.Drawing.Point(16, 48);
			this.label13.Name = "label13";
			this.label13.Size = new System.Drawing.Size(72, 16);
			this.label13.TabIndex = 2;
			this.label13.Text = "Resistance:";
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.Add(this.editResistanceA);
			this.groupBox3.Controls.Add(this.editDASpanA);
			this.groupBox3.Controls.Add(this.label8);
			this.groupBox3.Controls.Add(this.label6);
			this.groupBox3.Location = new System.Drawing.Point(8, 24);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(224, 76);
			this.groupBox3.TabIndex = 1;
			this.groupBox3.TabStop = false;
			this.groupBox3.Text = "Heater side A";
			// 
			// editResistanceA
			// 
			this.editResistanceA.EditColor = System.Drawing.SystemColors.Control;
			this.editResistanceA.Format = "0.000";
			this.editResistanceA.Location = new System.Drawing.Point(112, 44);
			this.editResistanceA.Name = "editResistanceA";
			this.editResistanceA.ParsePrefix = false;
			this.editResistanceA.ReadOnly = true;
			this.editResistanceA.Size = new System.Drawing.Size(56, 20);
			this.editResistanceA.TabIndex = 5;
			// 
			// editDASpanA
			// 
			this.editDASpanA.EditColor = System.Drawing.SystemColors.Control;
			this.editDASpanA.Format = "0.00000";
			this.editDASpanA.Location = new System.Drawing.Point(112, 20);
			this.editDASpanA.Name = "editDASpanA";
			this.editDASpanA.ParsePrefix = false;
			this.editDASpanA.ReadOnly = true;
			this.editDASpanA.Size = new System.Drawing.Size(56, 20);
			this.editDASpanA.TabIndex = 4;
			this.editDASpanA.ValueUnit = "V";
			// 
			// label8
			// 
			this.label8.Location = new System.Drawing.Point(16, 48);
			this.label8.Name = "label8";
			this.label8.Size = new System.Drawing.Size(72, 16);
			this.label8.TabIndex = 2;
			this.label8.Text = "Resistance:";
			// 
			// label6
			// 
			this.label6.Location = new System.Drawing.Point(16, 24);
			this.label6.Name = "label6";
			this.label6.Size = new System.Drawing.Size(54, 16);
			this.label6.TabIndex = 0;
			this.label6.Text = "DA span:";
			// 
			// CalibrationPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(834, 468);
			this.Controls.Add(this.bnViewPrivateHardwareData);
			this.Controls.Add(this.bnViewPublicHardwareData);
			this.Controls.Add(this.bnTrimOffsets);
			this.Controls.Add(this.calorimeterHeaterSelector);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.groupBox2);
			this.Name = "CalibrationPage";
			this.Text = "CalibrationPage";
			this.groupBox2.ResumeLayout(false);
			this.groupBox8.ResumeLayout(false);
			this.groupBox4.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Modal over the main form; the using block disposes the dialog when it closes.
		/// </summary>
		private void bnTrimOffsets_Click(object sender, System.EventArgs e)
		{
			Form form = new TrimOffsetForm(device);

			using (form)
			{
				form.ShowDialog(BaseUIProvider.MainForm);
			}
		}

		private void bnViewPublicHardwareData_Click(object sender, System.EventArgs e)
		{
			// -1 means no calorimeter is selected, and the click is ignored.
			int calorimeter = calorimeterHeaterSelector.SelectedIndex;

			if (calorimeter < 0)
				return;

			try
			{
				string text = device.GetCalorimeterPublicHardwareDataString(calorimeter);
				TextViewerForm.Show(this, text);
			}
			catch( Exception ex )
			{
				// Any failure to fetch or show the text goes to the device exception handler
				// rather than out of the event.
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		private void bnViewPrivateHardwareData_Click(object sender, System.EventArgs e)
		{
			int calorimeter = calorimeterHeaterSelector.SelectedIndex;

			if (calorimeter < 0)
				return;

			try
			{
				string text = device.GetCalorimeterPrivateHardwareDataString(calorimeter);
				TextViewerForm.Show(this, text);
			}
			catch( Exception ex )
			{
				DeviceExceptionManager.ActionFailed(ex);
			}
		}

		/// <summary>
		/// Refreshes the fields at once and redirects the background poller to the new index.
		/// </summary>
		private void calorimeterHeaterSelector_SelectionChanged(object sender, System.EventArgs e)
		{
			UpdateADDAConstants();
		}

		private void bnCalibrate_Click(object sender, System.EventArgs e)
		{
			int calorimeter = calorimeterHeaterSelector.SelectedIndex;
			if (calorimeter < 0)
				return;

			// Opens calibration for the currently selected calorimeter, modal over the main form.
			Form form = new HeaterCalibrationForm(device, calorimeter);
			form.ShowDialog(BaseUIProvider.MainForm);
		}
	}
}
