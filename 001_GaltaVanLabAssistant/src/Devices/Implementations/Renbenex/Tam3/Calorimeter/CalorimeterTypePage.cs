/*
 * Shows a form on which the user chooses a calorimeter type and a Peltier element type in editable
 * left-hand groups, while read-only right-hand groups show the current values. Each pair of groups
 * shares one data set key, and only the read-only group subscribes to it. Each radio's Tag holds
 * the numeric value it stands for. The calorimeter arrow button writes the chosen type to the
 * device. The Peltier arrow button instead copies the chosen value into the data set.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;



namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
{
	/// <summary>
	/// This class represents page which allows setting the calorimeter type and the Peltier elements type for TAM.
	/// </summary>
	public class CalorimeterTypePage : Form
	{
		/// <summary>
		/// Represents the device.
		/// </summary>
		private TAM3CalorimeterDevice device;

		/// <summary>
		/// Stores and provides the last cached values for the device.
		/// </summary>
		private CalorimeterDeviceCache deviceCache;

		// Top left group with radios to select calorimeter type
		private TaggedRadioButton radio3201;
		private TaggedRadioButton radio3220;
		private TaggedRadioButton radio604211;

		// Top right group with radios to show current calorimeter type
		private TaggedRadioButton radio3201Curr;
		private TaggedRadioButton radio3220Curr;
		private TaggedRadioButton radio604211Curr;

		// Button between groups
		private Button buttonSetCalorimeterType;

		// Groups bound to the data set
		private SubscriberGroup groupSetCalorimeterType;
		/// <summary>
		/// Shares the DataSetKey of groupSetCalorimeterType, but only this group subscribes and is
		/// read-only, so it mirrors the stored value.
		/// </summary>
		private SubscriberGroup groupCalorimeterType; // the one in the top right corner

		// Bottom right group showing the current peltier element type.
		private SubscriberGroup groupCurrentPeltierType;


		private TaggedRadioButton radioPeltierRussianCurr;
		private TaggedRadioButton radioPeltierStandardCurr;
		private TaggedRadioButton radioPeltierUnknownCurr;
		private Button buttonSetPeltierType;
		private SubscriberGroup groupSetPeltierType;
		private TaggedRadioButton radioPeltierRussian;
		private TaggedRadioButton radioPeltierStandard;
		private TaggedRadioButton radioPeltierUnknown;
		private TaggedRadioButton radioPeltierRussian127Curr;
		private TaggedRadioButton radioPeltierRussian127;


		/// <summary>
		///  Required designer variable.
		/// </summary>
		private Container components = null;


		/// <summary>
		/// Constructs the page and use the specified device and cache.
		/// </summary>
		/// <param name="device">The device this page controls.</param>
		public CalorimeterTypePage(TAM3CalorimeterDevice device)
		{
			// Sets private variables.
			this.device = device;
			// The cast throws InvalidCastException if the manager returns a cache of another type
			// for this device.
			this.deviceCache = (CalorimeterDeviceCache) DeviceCacheManager.GetDeviceCache(device);

			// Must run before the Tag assignments below, because the radios are only created
			// inside InitializeComponent.
			InitializeComponent();

			// Calorimeter type values for the radios.
			radio3201.Tag = 0;
			// Tags follow the order of the radios from top to bottom, so 0 is the top radio and 2
			// is the bottom one.
			radio3220.Tag = 1;
			radio604211.Tag = 2;

			// The current-value radios repeat the same tags, so both groups mark the same radio
			// for a given stored value.
			radio3201Curr.Tag = 0;
			radio3220Curr.Tag = 1;
			radio604211Curr.Tag = 2;

			// Peltier element type values for the radios.
			radioPeltierUnknown.Tag = radioPeltierUnknownCurr.Tag = 0;
			radioPeltierStandard.Tag = radioPeltierStandardCurr.Tag = 2;
			radioPeltierRussian.Tag = radioPeltierRussianCurr.Tag = 3;
			radioPeltierRussian127.Tag = radioPeltierRussian127Curr.Tag = 4;
		}


		/// <summary>
		/// Frees referenced resources when the owner object is disposed.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit dispose, not during
			// finalization.
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			// Runs whether or not disposing is true, so the base form always cleans up.
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code


		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() 
		{
			groupCalorimeterType = new SubscriberGroup();
			buttonSetCalorimeterType = new Button();
			groupSetCalorimeterType = new SubscriberGroup();
			radio3201 = new TaggedRadioButton();
			radio3220 = new TaggedRadioButton();
			radio604211 = new TaggedRadioButton();
			radio3201Curr = new TaggedRadioButton();
			radio3220Curr = new TaggedRadioButton();
			radio604211Curr = new TaggedRadioButton();
			groupCurrentPeltierType = new SubscriberGroup();
			radioPeltierRussian127Curr = new TaggedRadioButton();
			radioPeltierRussianCurr = new TaggedRadioButton();
			radioPeltierStandardCurr = new TaggedRadioButton();
			radioPeltierUnknownCurr = new TaggedRadioButton();
			buttonSetPeltierType = new Button();
			groupSetPeltierType = new SubscriberGroup();
			radioPeltierRussian127 = new TaggedRadioButton();
			radioPeltierRussian = new TaggedRadioButton();
			radioPeltierStandard = new TaggedRadioButton();
			radioPeltierUnknown = new TaggedRadioButton();
			groupCalorimeterType.SuspendLayout();
			groupSetCalorimeterType.SuspendLayout();
			groupCurrentPeltierType.SuspendLayout();
			groupSetPeltierType.SuspendLayout();
			SuspendLayout();
			// 
			// groupCalorimeterType
			// 
			groupCalorimeterType.Controls.Add(radio3201Curr);
			groupCalorimeterType.Controls.Add(radio3220Curr);
			groupCalorimeterType.Controls.Add(radio604211Curr);
			groupCalorimeterType.DataSetKey = "persistentData.publicData.calorimeterType";
			groupCalorimeterType.Location = new System.Drawing.Point(293, 10);
			groupCalorimeterType.Name = "groupCalorimeterType";
			groupCalorimeterType.Readonly = true;
			groupCalorimeterType.ReadOnlyDefault = true;
			groupCalorimeterType.Size = new System.Drawing.Size(220, 100);
			groupCalorimeterType.Subscribe = true;
			groupCalorimeterType.TabIndex = 19;
			groupCalorimeterType.TabStop = false;
			groupCalorimeterType.Text = "Current calorimeter type";
			groupCalorimeterType.Undefined = false;
			groupCalorimeterType.Value = 0;
			// 
			// buttonSetCalorimeterType
			// 
			buttonSetCalorimeterType.Location = new System.Drawing.Point(245, 54);
			buttonSetCalorimeterType.Name = "buttonSetCalorimeterType";
			buttonSetCalorimeterType.Size = new System.Drawing.Size(34, 23);
			buttonSetCalorimeterType.TabIndex = 18;
			buttonSetCalorimeterType.Text = "->";
			buttonSetCalorimeterType.Click += new System.EventHandler(buttonSetCalorimeterType_Click);
			// 
			// groupSetCalorimeterType
			// 
			groupSetCalorimeterType.Controls.Add(radio604211);
			groupSetCalorimeterType.Controls.Add(radio3220);
			groupSetCalorimeterType.Controls.Add(radio3201);
			groupSetCalorimeterType.DataSetKey = "persistentData.publicData.calorimeterType";
			groupSetCalorimeterType.Location = new System.Drawing.Point(10, 10);
			groupSetCalorimeterType.Name = "groupSetCalorimeterType";
			groupSetCalorimeterType.ReadOnlyDefault = false;
			groupSetCalorimeterType.Size = new System.Drawing.Size(220, 100);
			groupSetCalorimeterType.TabIndex = 0;
			groupSetCalorimeterType.TabStop = false;
			groupSetCalorimeterType.Text = "Set calorimeter type";
			groupSetCalorimeterType.Undefined = false;
			groupSetCalorimeterType.Value = 0;
			// 
			// radio3201
			// 
			radio3201.AutoCheck = false;
			radio3201.Checked = true;
			radio3201.Location = new System.Drawing.Point(12, 20);
			radio3201.Name = "radio3201";
			radio3201.Readonly = false;
			radio3201.Size = new System.Drawing.Size(184, 20);
			radio3201.TabIndex = 0;
			radio3201.Text = "3201, Nanocalorimeter";
			// 
			// radio3220
			// 
			radio3220.AutoCheck = false;
			radio3220.Checked = true;
			radio3220.Location = new System.Drawing.Point(12, 46);
			radio3220.Name = "radio3220";
			radio3220.Readonly = false;
			radio3220.Size = new System.Drawing.Size(184, 20);
			radio3220.TabIndex = 1;
			radio3220.Text = "3220, 20ml Microcalorimeter";
			// 
			// radio604211
			// 
			radio604211.AutoCheck = false;
			radio604211.Checked = true;
			radio604211.Location = new System.Drawing.Point(12, 72);
			radio604211.Name = "radioMacrocalorimeter";
			radio604211.Readonly = false;
			radio604211.Size = new System.Drawing.Size(202, 20);
			radio604211.TabIndex = 2;
			radio604211.Text = "Macrocalorimeter";
			// 
			// radio3201Curr
			// 
			radio3201Curr.AutoCheck = false;
			radio3201Curr.Checked = true;
			radio3201Curr.Location = new System.Drawing.Point(12, 20);
			radio3201Curr.Name = "radio3201Curr";
			radio3201Curr.Readonly = true;
			radio3201Curr.Size = new System.Drawing.Size(184, 20);
			radio3201Curr.TabIndex = 0;
			radio3201Curr.Text = "3201, Nanocalorimeter";
			// 
			// radio3220Curr
			// 
			radio3220Curr.AutoCheck = false;
			radio3220Curr.Checked = true;
			radio3220Curr.Location = new System.Drawing.Point(12, 46);
			radio3220Curr.Name = "radio3220Curr";
			radio3220Curr.Readonly = true;
			radio3220Curr.Size = new System.Drawing.Size(184, 20);
			radio3220Curr.TabIndex = 1;
			radio3220Curr.Text = "3220, 20ml Microcalorimeter";
			// 
			// radio604211Curr
			// 
			radio604211Curr.AutoCheck = false;
			radio604211Curr.Checked = true;
			radio604211Curr.Location = new System.Drawing.Point(12, 72);
			radio604211Curr.Name = "radioMacrocalorimeterCurr";
			radio604211Curr.Readonly = true;
			radio604211Curr.Size = new System.Drawing.Size(202, 20);
			radio604211Curr.TabIndex = 2;
			radio604211Curr.Text = "Macrocalorimeter";
			// 
			// groupCurrentPeltierType
			// 
			groupCurrentPeltierType.Controls.Add(radioPeltierRussian127Curr);
			groupCurrentPeltierType.Controls.Add(radioPeltierRussianCurr);
			groupCurrentPeltierType.Controls.Add(radioPeltierStandardCurr);
			groupCurrentPeltierType.Controls.Add(radioPeltierUnknownCurr);
			groupCurrentPeltierType.DataSetKey = "persistentData.publicData.ampoulePeltierType";
			groupCurrentPeltierType.Location = new System.Drawing.Point(293, 122);
			groupCurrentPeltierType.Name = "groupCurrentPeltierType";
			groupCurrentPeltierType.Readonly = true;
			groupCurrentPeltierType.ReadOnlyDefault = true;
			groupCurrentPeltierType.Size = new System.Drawing.Size(220, 116);
			groupCurrentPeltierType.Subscribe = true;
			groupCurrentPeltierType.TabIndex = 28;
			groupCurrentPeltierType.TabStop = false;
			groupCurrentPeltierType.Text = "Current peltier element type";
			groupCurrentPeltierType.Undefined = false;
			groupCurrentPeltierType.Value = 0;
			// 
			// radioPeltierRussian127Curr
			// 
			radioPeltierRussian127Curr.AutoCheck = false;
			radioPeltierRussian127Curr.AutoSize = true;
			radioPeltierRussian127Curr.Checked = true;
			radioPeltierRussian127Curr.Location = new System.Drawing.Point(12, 87);
			radioPeltierRussian127Curr.Name = "radioPeltierRussian127Curr";
			radioPeltierRussian127Curr.Readonly = true;
			radioPeltierRussian127Curr.Size = new System.Drawing.Size(138, 17);
			radioPeltierRussian127Curr.TabIndex = 3;
			radioPeltierRussian127Curr.Text = "High sensitive, 127 rods";
			// 
			// radioPeltierRussianCurr
			// 
			radioPeltierRussianCurr.AutoCheck = false;
			radioPeltierRussianCurr.AutoSize = true;
			radioPeltierRussianCurr.Checked = true;
			radioPeltierRussianCurr.Location = new System.Drawing.Point(12, 64);
			radioPeltierRussianCurr.Name = "radioPeltierRussianCurr";
			radioPeltierRussianCurr.Readonly = true;
			radioPeltierRussianCurr.Size = new System.Drawing.Size(138, 17);
			radioPeltierRussianCurr.TabIndex = 2;
			radioPeltierRussianCurr.Text = "High sensitive, 128 rods";
			// 
			// radioPeltierStandardCurr
			// 
			radioPeltierStandardCurr.AutoCheck = false;
			radioPeltierStandardCurr.AutoSize = true;
			radioPeltierStandardCurr.Checked = true;
			radioPeltierStandardCurr.Location = new System.Drawing.Point(12, 42);
			radioPeltierStandardCurr.Name = "radioPeltierStandardCurr";
			radioPeltierStandardCurr.Readonly = true;
			radioPeltierStandardCurr.Size = new System.Drawing.Size(68, 17);
			radioPeltierStandardCurr.TabIndex = 1;
			radioPeltierStandardCurr.Text = "Standard";
			// 
			// radioPeltierUnknownCurr
			// 
			radioPeltierUnknownCurr.AutoCheck = false;
			radioPeltierUnknownCurr.AutoSize = true;
			radioPeltierUnknownCurr.Checked = true;
			radioPeltierUnknownCurr.Location = new System.Drawing.Point(12, 20);
			radioPeltierUnknownCurr.Name = "radioPeltierUnknownCurr";
			radioPeltierUnknownCurr.Readonly = true;
			radioPeltierUnknownCurr.Size = new System.Drawing.Size(71, 17);
			radioPeltierUnknownCurr.TabIndex = 0;
			radioPeltierUnknownCurr.Text = "Unknown";
			// 
			// buttonSetPeltierType
			// 
			buttonSetPeltierType.Location = new System.Drawing.Point(245, 171);
			buttonSetPeltierType.Name = "buttonSetPeltierType";
			buttonSetPeltierType.Size = new System.Drawing.Size(34, 23);
			buttonSetPeltierType.TabIndex = 27;
			buttonSetPeltierType.Text = "->";
			buttonSetPeltierType.Click += new System.EventHandler(buttonSetPeltierType_Click);
			// 
			// groupSetPeltierType
			// 
			groupSetPeltierType.Controls.Add(radioPeltierRussian127);
			groupSetPeltierType.Controls.Add(radioPeltierRussian);
			groupSetPeltierType.Controls.Add(radioPeltierStandard);
			groupSetPeltierType.Controls.Add(radioPeltierUnknown);
			groupSetPeltierType.DataSetKey = "persistentData.publicData.ampoulePeltierType";
			groupSetPeltierType.Location = new System.Drawing.Point(10, 122);
			groupSetPeltierType.Name = "groupSetPeltierType";
			groupSetPeltierType.ReadOnlyDefault = false;
			groupSetPeltierType.Size = new System.Drawing.Size(220, 116);
			groupSetPeltierType.TabIndex = 26;
			groupSetPeltierType.TabStop = false;
			groupSetPeltierType.Text = "Set peltier element type";
			groupSetPeltierType.Undefined = false;
			groupSetPeltierType.Value = 0;
			// 
			// radioPeltierRussian127
			// 
			radioPeltierRussian127.AutoCheck = false;
			radioPeltierRussian127.AutoSize = true;
			radioPeltierRussian127.Checked = true;
			radioPeltierRussian127.Location = new System.Drawing.Point(12, 87);
			radioPeltierRussian127.Name = "radioPeltierRussian127";
			radioPeltierRussian127.Readonly = false;
			radioPeltierRussian127.Size = new System.Drawing.Size(138, 17);
			radioPeltierRussian127.TabIndex = 3;
			radioPeltierRussian127.Text = "High sensitive, 127 rods";
			// 
			// radioPeltierRussian
			// 
			radioPeltierRussian.AutoCheck = false;
			radioPeltierRussian.AutoSize = true;
			radioPeltierRussian.Checked = true;
			radioPeltierRussian.Location = new System.Drawing.Point(12, 64);
			radioPeltierRussian.Name = "radioPeltierRussian";
			radioPeltierRussian.Readonly = false;
			radioPeltierRussian.Size = new System.Drawing.Size(138, 17);
			radioPeltierRussian.TabIndex = 2;
			radioPeltierRussian.Text = "High sensitive, 128 rods";
			// 
			// radioPeltierStandard
			// 
			radioPeltierStandard.AutoCheck = false;
			radioPeltierStandard.AutoSize = true;
			radioPeltierStandard.Checked = true;
			radioPeltierStandard.Location = new System.Drawing.Point(12, 42);
			radioPeltierStandard.Name = "radioPeltierStandard";
			radioPeltierStandard.Readonly = false;
			radioPeltierStandard.Size = new System.Drawing.Size(68, 17);
			radioPeltierStandard.TabIndex = 1;
			radioPeltierStandard.Text = "Standard";
			// 
			// radioPeltierUnknown
			// 
			radioPeltierUnknown.AutoCheck = false;
			radioPeltierUnknown.AutoSize = true;
			radioPeltierUnknown.Checked = true;
			radioPeltierUnknown.Location = new System.Drawing.Point(12, 20);
			radioPeltierUnknown.Name = "radioPeltierUnknown";
			radioPeltierUnknown.Readonly = false;
			radioPeltierUnknown.Size = new System.Drawing.Size(71, 17);
			radioPeltierUnknown.TabIndex = 0;
			radioPeltierUnknown.Text = "Unknown";
			// 
			// CalorimeterTypePage
			// 
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			ClientSize = new System.Drawing.Size(642, 386);
			Controls.Add(groupCurrentPeltierType);
			Controls.Add(buttonSetPeltierType);
			Controls.Add(groupSetPeltierType);
			Controls.Add(groupCalorimeterType);
			Controls.Add(groupSetCalorimeterType);
			Controls.Add(buttonSetCalorimeterType);
			Name = "CalorimeterTypePage";
			Text = "CalorimeterTypePage";
			groupCalorimeterType.ResumeLayout(false);
			groupSetCalorimeterType.ResumeLayout(false);
			groupCurrentPeltierType.ResumeLayout(false);
			groupCurrentPeltierType.PerformLayout();
			groupSetPeltierType.ResumeLayout(false);
			groupSetPeltierType.PerformLayout();
			ResumeLayout(false);

		}
		#endregion


		#region Event Handlers

		/// <summary>
		/// Handles the Click event for the '->' button next to the 'Set calorimeter type' group box and sends the selected calorimeter type to the device.
		/// </summary>
		/// <param name="sender">Source of the event, should be the '->' button.</param>
		/// <param name="e">Non-used parameter
		/// </param>
		private void buttonSetCalorimeterType_Click(object sender, EventArgs e)
		{
			// Does nothing if the 'Set calorimeter type' group box is undefined.
			if (groupSetCalorimeterType.Undefined) 
				return;

			// Both the cast and the device setter run inside the try. Any failure goes to
			// ActionFailed instead of escaping the click handler.
			try 
			{
				// The selected radio's value is the calorimeter type.
				CalorimeterType calType = (CalorimeterType) groupSetCalorimeterType.Value;

				// Sets new calorimeter type...
				device.CalorimeterType = calType;
			} 
			catch( Exception ex ) 
			{
				DeviceExceptionManager.ActionFailed( ex );
			}
		}


		/// <summary>
		/// Handles the Click event for the '->' button next to the 'Set peltier element type' group box and writes the selected type to the data set.
		/// </summary>
		/// <param name="sender">Source of the event, should be the '->' button.</param>
		/// <param name="e">Non-used parameter
		/// </param>
		private void buttonSetPeltierType_Click(object sender, EventArgs e)
		{
			// Copies the value into the data source
			groupSetPeltierType.TransferToDataSet();
		}
		#endregion

	}
}
