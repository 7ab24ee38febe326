/*
 * Shows the calorimeter's current heater assignment in two read-only boxes and lets the user pick
 * new regulation and counter heaters to write back. All four combo boxes are bound to the same two
 * heaterData keys and share one list of value/label pairs set in the constructor. The arrow button
 * copies the two picked values into the device's heaterData data set under a write lock, and
 * GetValue answers lookups from the device cache.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

using GaltaVan.UI;
using GaltaVan.Drawing;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter.Commands;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Calorimeter
	{
	/// <summary>
	/// Summary description for RegulationSettingsPage.
	/// </summary>
	public class RegulationSettingsPage : System.Windows.Forms.Form , IValueProvider
		{
		private TAM3CalorimeterDevice device;
		private CalorimeterDeviceCache deviceCache;
		private GroupBox groupBox24;
		private GaltaVan.LabAssistant.UI.SubscriberComboBox comboCurrentCounterHeater;
		private GaltaVan.LabAssistant.UI.SubscriberComboBox comboCurrentRegulationHeater;
		private Label label47;
		private Label label48;
		private Button buttonSetHeaters;
		private GroupBox groupBox23;
		private GaltaVan.LabAssistant.UI.SubscriberComboBox comboCounterHeater;
		private GaltaVan.LabAssistant.UI.SubscriberComboBox comboRegulationHeater;
		private Label label46;
		private Label label45;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public RegulationSettingsPage( TAM3CalorimeterDevice device )
			{
			this.device = device;
			// The cast expects the cache manager to return a CalorimeterDeviceCache for this
			// device; any other type throws InvalidCastException here.
			this.deviceCache = (CalorimeterDeviceCache)
				DeviceCacheManager.GetDeviceCache( device );

			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Maps the stored integers 0, 2 and 3 to the labels A, B and External, and all four
			// combo boxes get this same array.
			EnumConstant[] constants = new EnumConstant[]
				{
				new EnumConstant( 0, "A" ),
				new EnumConstant( 2, "B" ),
				new EnumConstant( 3, "External" ),					
				};
			
			this.comboRegulationHeater.setEnumConstants(constants);
			this.comboCounterHeater.setEnumConstants(constants);
			this.comboCurrentRegulationHeater.setEnumConstants(constants);
			this.comboCurrentCounterHeater.setEnumConstants(constants);


			}

		/// <summary>
		/// Returns null instead of throwing when the cache has no entry for the path, so callers
		/// must check the result.
		/// </summary>
		public Value GetValue( string path )
			{
			if( !deviceCache.HasValue(path) )
				return null;
			return deviceCache.GetValue( path );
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
		private void InitializeComponent() {
            this.groupBox24 = new System.Windows.Forms.GroupBox();
            this.comboCurrentCounterHeater = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.comboCurrentRegulationHeater = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label47 = new System.Windows.Forms.Label();
            this.label48 = new System.Windows.Forms.Label();
            this.buttonSetHeaters = new System.Windows.Forms.Button();
            this.groupBox23 = new System.Windows.Forms.GroupBox();
            this.comboCounterHeater = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.comboRegulationHeater = new GaltaVan.LabAssistant.UI.SubscriberComboBox();
            this.label46 = new System.Windows.Forms.Label();
            this.label45 = new System.Windows.Forms.Label();
            this.groupBox24.SuspendLayout();
            this.groupBox23.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox24
            // 
            this.groupBox24.Controls.Add(this.comboCurrentCounterHeater);
            this.groupBox24.Controls.Add(this.comboCurrentRegulationHeater);
            this.groupBox24.Controls.Add(this.label47);
            this.groupBox24.Controls.Add(this.label48);
            this.groupBox24.Location = new System.Drawing.Point(250, 10);
            this.groupBox24.Name = "groupBox24";
            this.groupBox24.Size = new System.Drawing.Size(180, 72);
            this.groupBox24.TabIndex = 17;
            this.groupBox24.TabStop = false;
            this.groupBox24.Text = "Current heaters";
            // 
            // comboCurrentCounterHeater
            // 
            this.comboCurrentCounterHeater.BackColor = System.Drawing.SystemColors.Control;
            this.comboCurrentCounterHeater.DataSetKey = "persistentData.publicData.heaterData.counterHeater";
            this.comboCurrentCounterHeater.DropDownStyle = System.Windows.Forms.ComboBoxStyle.Simple;
            this.comboCurrentCounterHeater.Enabled = false;
            this.comboCurrentCounterHeater.IntValue = -1;
            this.comboCurrentCounterHeater.Items.AddRange(new object[] {
            "A (internal)",
            "A (external)",
            "B (internal)",
            "B (external)",
            "External"});
            this.comboCurrentCounterHeater.Location = new System.Drawing.Point(98, 42);
            this.comboCurrentCounterHeater.Name = "comboCurrentCounterHeater";
            this.comboCurrentCounterHeater.Size = new System.Drawing.Size(72, 21);
            this.comboCurrentCounterHeater.Subscribe = true;
            this.comboCurrentCounterHeater.TabIndex = 19;
            this.comboCurrentCounterHeater.Text = "-1";
            this.comboCurrentCounterHeater.Undefined = false;
            this.comboCurrentCounterHeater.Value = "-1";
            this.comboCurrentCounterHeater.WantReturn = false;
            // 
            // comboCurrentRegulationHeater
            // 
            this.comboCurrentRegulationHeater.BackColor = System.Drawing.SystemColors.Control;
            this.comboCurrentRegulationHeater.DataSetKey = "persistentData.publicData.heaterData.regulationHeater";
            this.comboCurrentRegulationHeater.DropDownStyle = System.Windows.Forms.ComboBoxStyle.Simple;
            this.comboCurrentRegulationHeater.Enabled = false;
            this.comboCurrentRegulationHeater.IntValue = -1;
            this.comboCurrentRegulationHeater.Items.AddRange(new object[] {
            "A (internal)",
            "A (external)",
            "B (internal)",
            "B (external)",
            "External"});
            this.comboCurrentRegulationHeater.Location = new System.Drawing.Point(98, 16);
            this.comboCurrentRegulationHeater.Name = "comboCurrentRegulationHeater";
            this.comboCurrentRegulationHeater.Size = new System.Drawing.Size(72, 21);
            this.comboCurrentRegulationHeater.Subscribe = true;
            this.comboCurrentRegulationHeater.TabIndex = 18;
            this.comboCurrentRegulationHeater.Text = "-1";
            this.comboCurrentRegulationHeater.Undefined = false;
            this.comboCurrentRegulationHeater.Value = "-1";
            this.comboCurrentRegulationHeater.WantReturn = false;
            // 
            // label47
            // 
            this.label47.Location = new System.Drawing.Point(8, 45);
            this.label47.Name = "label47";
            this.label47.Size = new System.Drawing.Size(74, 16);
            this.label47.TabIndex = 2;
            this.label47.Text = "Counter";
            // 
            // label48
            // 
            this.label48.Location = new System.Drawing.Point(8, 20);
            this.label48.Name = "label48";
            this.label48.Size = new System.Drawing.Size(68, 16);
            this.label48.TabIndex = 1;
            this.label48.Text = "Regulation";
            // 
            // buttonSetHeaters
            // 
            this.buttonSetHeaters.Location = new System.Drawing.Point(202, 34);
            this.buttonSetHeaters.Name = "buttonSetHeaters";
            this.buttonSetHeaters.Size = new System.Drawing.Size(34, 26);
            this.buttonSetHeaters.TabIndex = 16;
            this.buttonSetHeaters.Text = "->";
            this.buttonSetHeaters.Click += new System.EventHandler(this.buttonSetHeaters_Click);
            // 
            // groupBox23
            // 
            this.groupBox23.Controls.Add(this.comboCounterHeater);
            this.groupBox23.Controls.Add(this.comboRegulationHeater);
            this.groupBox23.Controls.Add(this.label46);
            this.groupBox23.Controls.Add(this.label45);
            this.groupBox23.Location = new System.Drawing.Point(10, 10);
            this.groupBox23.Name = "groupBox23";
            this.groupBox23.Size = new System.Drawing.Size(180, 72);
            this.groupBox23.TabIndex = 15;
            this.groupBox23.TabStop = false;
            this.groupBox23.Text = "Set heaters";
            // 
            // comboCounterHeater
            // 
            this.comboCounterHeater.DataSetKey = "persistentData.publicData.heaterData.counterHeater";
            this.comboCounterHeater.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboCounterHeater.IntValue = -1;
            this.comboCounterHeater.Location = new System.Drawing.Point(100, 42);
            this.comboCounterHeater.Name = "comboCounterHeater";
            this.comboCounterHeater.Size = new System.Drawing.Size(72, 21);
            this.comboCounterHeater.TabIndex = 17;
            this.comboCounterHeater.Undefined = false;
            this.comboCounterHeater.Value = "-1";
            this.comboCounterHeater.WantReturn = false;
            // 
            // comboRegulationHeater
            // 
            this.comboRegulationHeater.DataSetKey = "persistentData.publicData.heaterData.regulationHeater";
            this.comboRegulationHeater.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboRegulationHeater.IntValue = -1;
            this.comboRegulationHeater.Location = new System.Drawing.Point(100, 16);
            this.comboRegulationHeater.Name = "comboRegulationHeater";
            this.comboRegulationHeater.Size = new System.Drawing.Size(72, 21);
            this.comboRegulationHeater.TabIndex = 16;
            this.comboRegulationHeater.Undefined = false;
            this.comboRegulationHeater.Value = "-1";
            this.comboRegulationHeater.WantReturn = false;
            // 
            // label46
            // 
            this.label46.Location = new System.Drawing.Point(8, 44);
            this.label46.Name = "label46";
            this.label46.Size = new System.Drawing.Size(74, 16);
            this.label46.TabIndex = 2;
            this.label46.Text = "Counter";
            // 
            // label45
            // 
            this.label45.Location = new System.Drawing.Point(8, 18);
            this.label45.Name = "label45";
            this.label45.Size = new System.Drawing.Size(68, 16);
            this.label45.TabIndex = 1;
            this.label45.Text = "Regulation";
            // 
            // RegulationSettingsPage
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(676, 456);
            this.Controls.Add(this.groupBox24);
            this.Controls.Add(this.buttonSetHeaters);
            this.Controls.Add(this.groupBox23);
            this.Name = "RegulationSettingsPage";
            this.Text = "RegulationSettingsPage";
            this.groupBox24.ResumeLayout(false);
            this.groupBox23.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

		private void buttonSetHeaters_Click( object sender, System.EventArgs e )
			{
			if( comboRegulationHeater.Undefined || comboCounterHeater.Undefined )
				return;
			int regHeater = comboRegulationHeater.IntValue;
			int counterHeater = comboCounterHeater.IntValue;

			// IntValue starts at -1 in InitializeComponent, so a heater that was never chosen
			// stops the click here and nothing is written.
			if( regHeater < 0 || counterHeater < 0 )
				return;

			try
				{
				DataSet heaterData = (DataSet)device.GetValue( "persistentData.publicData.heaterData" );
    
                // Both keys are set while one write lock is held, and the using block releases it
                // even if a set throws.
                using (AcquiredLock value_lock = heaterData.Lock(LockType.WRITE))
                    {
					heaterData.setInteger( "regulationHeater", regHeater );
					heaterData.setInteger( "counterHeater", counterHeater );
					}
				}
			catch( DataSetException ex )
				{
				// A failed lookup or write is reported here instead of escaping the click handler.
				GaltaVan.Util.Unexpected.exception( ex );
				}
			}
		}
	}
