/*
 * Displays the seven fuse readings of one board of a multi-calorimeter device, with the board
 * picked from a drop-down of board numbers. The constructor fills the drop-down and selects the
 * first entry, which raises the selection handler. Both the handler and the constructor call
 * UpdateFuseValues, which reads that board's fuse data set from the device into the edit boxes.
 * When running embedded, a selection change also lights the chosen board's green front-panel LED.
 * GetValue answers lookups from the device's cache.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan;
using GaltaVan.DataSets;

using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	/// <summary>
	/// Shows the fuse status of the boards of a multi calorimeter device.
	/// </summary>
	public class StatusPage : System.Windows.Forms.Form, IValueProvider
	{
		private MultiCalorimeterDevice device;
		/// <summary>
		/// Cache of the same device, used only by GetValue.
		/// </summary>
		private MultiCalorimeterDeviceCache deviceCache;

		private System.Windows.Forms.ComboBox comboIndexRPC;
		private System.Windows.Forms.GroupBox groupBox9;
		private SubscriberEdit editFuse7;
		private System.Windows.Forms.Label label22;
		private SubscriberEdit editFuse6;
		private System.Windows.Forms.Label label21;
		private SubscriberEdit editFuse5;
		private System.Windows.Forms.Label label19;
		private SubscriberEdit editFuse4;
		private System.Windows.Forms.Label label16;
		private SubscriberEdit editFuse3;
		private System.Windows.Forms.Label label12;
		private SubscriberEdit editFuse2;
		private System.Windows.Forms.Label label11;
		private SubscriberEdit editFuse1;
		private System.Windows.Forms.Label label10;
		private System.ComponentModel.Container components = null;

		public StatusPage(MultiCalorimeterDevice device)
		{
			this.device = device;

			this.deviceCache = 
				(MultiCalorimeterDeviceCache) DeviceCacheManager.GetDeviceCache(device);

			InitializeComponent();

			try
			{
				int count = device.NumRPCs;

				for( int i = 0; i < count; i++)
				{
					// Entries are one-based labels, so entry "1" sits at index 0, and
					// UpdateFuseValues uses that index as the board index.
					comboIndexRPC.Items.Add((i+1).ToString());
				}

				comboIndexRPC.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				// Access and communication failures are swallowed so the page still opens with
				// whatever was filled, and any other exception propagates.
				if (ex is UnauthorizedAccessException || GaltaVan.Util.ExceptionManager.IsCommunicationException(ex))
				{
				}
				else
					throw;
			}

			// Called again explicitly; if filling failed and nothing is selected, UpdateFuseValues
			// returns at once on index -1.
			UpdateFuseValues();
		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Implementation of IValueProvider

		/// <summary>
		/// Returns null instead of asking the cache for a path it does not hold.
		/// </summary>
		public GaltaVan.DataSets.Value GetValue(string path)
		{
			if(!deviceCache.HasValue(path))
				return null;

			return deviceCache.GetValue(path);
		}

		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.comboIndexRPC = new System.Windows.Forms.ComboBox();
			this.groupBox9 = new System.Windows.Forms.GroupBox();
			this.editFuse7 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label22 = new System.Windows.Forms.Label();
			this.editFuse6 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label21 = new System.Windows.Forms.Label();
			this.editFuse5 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label19 = new System.Windows.Forms.Label();
			this.editFuse4 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label16 = new System.Windows.Forms.Label();
			this.editFuse3 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label12 = new System.Windows.Forms.Label();
			this.editFuse2 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label11 = new System.Windows.Forms.Label();
			this.editFuse1 = new GaltaVan.LabAssistant.UI.SubscriberEdit();
			this.label10 = new System.Windows.Forms.Label();
			this.groupBox9.SuspendLayout();
			this.SuspendLayout();
			// 
			// comboIndexRPC
			// 
			this.comboIndexRPC.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboIndexRPC.Location = new System.Drawing.Point(54, 8);
			this.comboIndexRPC.Name = "comboIndexRPC";
			this.comboIndexRPC.Size = new System.Drawing.Size(66, 21);
			this.comboIndexRPC.TabIndex = 2;
			this.comboIndexRPC.SelectedIndexChanged += new System.EventHandler(this.comboIndexRPC_SelectedIndexChanged);
			// 
			// groupBox9
			// 
			this.groupBox9.Controls.Add(this.editFuse7);
			this.groupBox9.Controls.Add(this.label22);
			this.groupBox9.Controls.Add(this.editFuse6);
			this.groupBox9.Controls.Add(this.label21);
			this.groupBox9.Controls.Add(this.editFuse5);
			this.groupBox9.Controls.Add(this.label19);
			this.groupBox9.Controls.Add(this.editFuse4);
			this.groupBox9.Controls.Add(this.label16);
			this.groupBox9.Controls.Add(this.editFuse3);
			this.groupBox9.Controls.Add(this.label12);
			this.groupBox9.Controls.Add(this.editFuse2);
			this.groupBox9.Controls.Add(this.label11);
			this.groupBox9.Controls.Add(this.editFuse1);
			this.groupBox9.Controls.Add(this.label10);
			this.groupBox9.Location = new System.Drawing.Point(10, 10);
			this.groupBox9.Name = "groupBox9";
			this.groupBox9.Size = new System.Drawing.Size(276, 218);
			this.groupBox9.TabIndex = 1;
			this.groupBox9.TabStop = false;
			this.groupBox9.Text = "Board:";
			// 
			// editFuse7
			// 
			this.editFuse7.EditColor = System.Drawing.SystemColors.Info;
			this.editFuse7.DataSetKey = null;
			this.editFuse7.Format = "0.000";
			this.editFuse7.Location = new System.Drawing.Point(70, 180);
			this.editFuse7.Name = "editFuse7";
			this.editFuse7.ParsePrefix = false;
			this.editFuse7.ReadOnlyDefault = false;
			this.editFuse7.Size = new System.Drawing.Size(70, 20);
			this.editFuse7.TabIndex = 13;
			this.editFuse7.TabStop = false;
			this.editFuse7.WantedUnit = "V";
			// 
			// label22
			// 
			this.label22.Location = new System.Drawing.Point(14, 184);
			this.label22.Name = "label22";
			this.label22.Size = new System.Drawing.Size(46, 12);
			this.label22.TabIndex = 12;
			this.label22.Text = "Fuse 7:";
			// 
			// editFuse6
			// 
			this.editFuse6.EditColor = System.Drawing.SystemColors.Info;
			this.editFuse6.DataSetKey = null;
			this.editFuse6.Format = "0.000";
			this.editFuse6.Location = new System.Drawing.Point(70, 154);
			this.editFuse6.Name = "editFuse6";
			this.editFuse6.ParsePrefix = false;
			this.editFuse6.ReadOnlyDefault = false;
			this.editFuse6.Size = new System.Drawing.Size(70, 20);
			this.editFuse6.TabIndex = 11;
			this.editFuse6.TabStop = false;
			this.editFuse6.WantedUnit = "V";
			// 
			// label21
			// 
			this.label21.Location = new System.Drawing.Point(14, 158);
			this.label21.Name = "label21";
			this.label21.Size = new System.Drawing.Size(46, 12);
			this.label21.TabIndex = 10;
			this.label21.Text = "Fuse 6:";
			// 
			// editFuse5
			// 
			this.editFuse5.EditColor = System.Drawing.SystemColors.Info;
			this.editFuse5.DataSetKey = null;
			this.editFuse5.Format = "0.000";
			this.editFuse5.Location = new System.Drawing.Point(70, 130);
			this.editFuse5.Name = "editFuse5";
			this.editFuse5.ParsePrefix = false;
			this.editFuse5.ReadOnlyDefault = false;
			this.editFuse5.Size = new System.Drawing.Size(70, 20);
			this.editFuse5.TabIndex = 9;
			this.editFuse5.TabStop = false;
			this.editFuse5.WantedUnit = "V";
			// 
			// label19
			// 
			this.label19.Location = new System.Drawing.Point(14, 134);
			this.label19.Name = "label19";
			this.label19.Size = new System.Drawing.Size(46, 12);
			this.label19.TabIndex = 8;
			this.label19.Text = "Fuse 5:";
			// 
			// editFuse4
			// 
			this.editFuse4.EditColor = System.Drawing.SystemColors.Info;
			this.editFuse4.DataSetKey = null;
			this.editFuse4.Format = "0.000";
			this.editFuse4.Location = new System.Drawing.Point(70, 104);
			this.editFuse4.Name = "editFuse4";
			this.editFuse4.ParsePrefix = false;
			this.editFuse4.ReadOnlyDefault = false;
			this.editFuse4.Size = new System.Drawing.Size(70, 20);
			this.editFuse4.TabIndex = 7;
			this.editFuse4.TabStop = false;
			this.editFuse4.WantedUnit = "V";
			// 
			// label16
			// 
			this.label16.Location = new System.Drawing.Point(14, 108);
			this.label16.Name = "label16";
			this.label16.Size = new System.Drawing.Size(46, 12);
			this.label16.TabIndex = 6;
			this.label16.Text = "Fuse 4:";
			// 
			// editFuse3
			// 
			this.editFuse3.EditColor = System.Drawing.SystemColors.Info;
			this.editFuse3.DataSetKey = null;
			this.editFuse3.Format = "0.000";
			this.editFuse3.Location = new System.Drawing.Point(70, 78);
			this.editFuse3.Name = "editFuse3";
			this.editFuse3.ParsePrefix = false;
			this.editFuse3.ReadOnlyDefault = false;
			this.editFuse3.Size = new System.Drawing.Size(70, 20);
			this.editFuse3.TabIndex = 5;
			this.editFuse3.TabStop = false;
			this.editFuse3.WantedUnit = "V";
			// 
			// label12
			// 
			this.label12.Location = new System.Drawing.Point(14, 82);
			this.label12.Name = "label12";
			this.label12.Size = new System.Drawing.Size(46, 12);
			this.label12.TabIndex = 4;
			this.label12.Text = "Fuse 3:";
			// 
			// editFuse2
			// 
			this.editFuse2.EditColor = System.Drawing.SystemColors.Info;
			this.editFuse2.DataSetKey = null;
			this.editFuse2.Format = "0.000";
			this.editFuse2.Location = new System.Drawing.Point(70, 52);
			this.editFuse2.Name = "editFuse2";
			this.editFuse2.ParsePrefix = false;
			this.editFuse2.ReadOnlyDefault = false;
			this.editFuse2.Size = new System.Drawing.Size(70, 20);
			this.editFuse2.TabIndex = 3;
			this.editFuse2.TabStop = false;
			this.editFuse2.WantedUnit = "V";
			// 
			// label11
			// 
			this.label11.Location = new System.Drawing.Point(14, 56);
			this.label11.Name = "label11";
			this.label11.Size = new System.Drawing.Size(46, 12);
			this.label11.TabIndex = 2;
			this.label11.Text = "Fuse 2:";
			// 
			// editFuse1
			// 
			this.editFuse1.EditColor = System.Drawing.SystemColors.Info;
			this.editFuse1.DataSetKey = null;
			this.editFuse1.Format = "0.000";
			this.editFuse1.Location = new System.Drawing.Point(70, 26);
			this.editFuse1.Name = "editFuse1";
			this.editFuse1.ParsePrefix = false;
			this.editFuse1.ReadOnlyDefault = false;
			this.editFuse1.Size = new System.Drawing.Size(70, 20);
			this.editFuse1.TabIndex = 1;
			this.editFuse1.TabStop = false;
			this.editFuse1.WantedUnit = "V";
			// 
			// label10
			// 
			this.label10.Location = new System.Drawing.Point(14, 30);
			this.label10.Name = "label10";
			this.label10.Size = new System.Drawing.Size(46, 12);
			this.label10.TabIndex = 0;
			this.label10.Text = "Fuse 1:";
			// 
			// StatusPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(666, 488);
			this.Controls.Add(this.comboIndexRPC);
			this.Controls.Add(this.groupBox9);
			this.Name = "StatusPage";
			this.Text = "StatusPage";
			this.groupBox9.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void comboIndexRPC_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			UpdateFuseValues();

			// Set front panel LED
			if (Core.LabAssistantCore.IsEmbedded)
			{
				int activeRPC = comboIndexRPC.SelectedIndex;
				// Only the selected board's LED stays on: index 2 turns LED 2 on and LEDs 0, 1 and
				// 3 off.
				for (int i = 0; i < 4; i++)
				{
					device.SetGreenFrontpanelLed(i, i == activeRPC);
				}
			}
		}

		private void UpdateFuseValues()
		{
			int device = comboIndexRPC.SelectedIndex;
			if (device < 0) return;

			// The index is zero-based, so selecting entry "3" reads unitHardware[2].fuseData.
			DataSet ds = (DataSet) this.device.GetValue("volatileData.publicData.stateData.unitHardware[" + device + "].fuseData");

			editFuse1.SetDataSetValue(ds.getValue("fuse1"));
			editFuse2.SetDataSetValue(ds.getValue("fuse2"));
			editFuse3.SetDataSetValue(ds.getValue("fuse3"));
			editFuse4.SetDataSetValue(ds.getValue("fuse4"));
			editFuse5.SetDataSetValue(ds.getValue("fuse5"));
			editFuse6.SetDataSetValue(ds.getValue("fuse6"));
			editFuse7.SetDataSetValue(ds.getValue("fuse7"));
		}

	}
}
