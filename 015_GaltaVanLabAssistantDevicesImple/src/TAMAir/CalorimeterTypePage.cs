/*
 * A page that shows and sets the calorimeter type for the eight channels of a TAMAir device. The
 * constructor gets the device's cache, builds the controls, tags the radio buttons and loads the
 * current values. Loading reads "calorimeterType" under each channel's hardware path in the cache
 * and passes that array to both the read-only group and the editable group. The arrow button
 * writes the chosen type back and then reloads. The editable group stays disabled until every
 * channel's path exists.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.UI;

using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.TAMAir
{
	/// <summary>
	/// Summary description for CalorimeterTypePage.
	/// </summary>
	public class CalorimeterTypePage : System.Windows.Forms.Form
	{
		TAMAirDevice device;
		TAMAirDeviceCache deviceCache;

		private GaltaVan.UI.TaggedRadioButton radio8Channel;
		private GaltaVan.UI.TaggedRadioButton radio3Channel;
		private GaltaVan.UI.TaggedRadioButton radio8ChannelCurr;
		private GaltaVan.UI.TaggedRadioButton radio3ChannelCurr;
		private System.Windows.Forms.Button buttonSetCalorimeterType;
		private GaltaVan.LabAssistant.UI.SubscriberGroup groupSetCalorimeterType;
		private GaltaVan.LabAssistant.UI.SubscriberGroup groupCalorimeterType;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public CalorimeterTypePage(TAMAirDevice device)
		{
			this.device = device;
			// The cast needs the cache registered for TAMAirDevice to be a TAMAirDeviceCache, or
			// it throws InvalidCastException.
			this.deviceCache = (TAMAirDeviceCache)DeviceCacheManager.GetDeviceCache(device);
			InitializeComponent();

			// The tags give each button its type value, 0 for 8 channel and 1 for 3 channel, and
			// both groups use the same values.
			this.radio8Channel.Tag = 0;
			this.radio3Channel.Tag = 1;
			this.radio8ChannelCurr.Tag = 0;
			this.radio3ChannelCurr.Tag = 1;

			// This must come after InitializeComponent and the tag setup, because it fills the
			// controls those steps create.
			UpdateCalorimeterTypeValue();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupCalorimeterType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.radio8ChannelCurr = new GaltaVan.UI.TaggedRadioButton();
			this.radio3ChannelCurr = new GaltaVan.UI.TaggedRadioButton();
			this.buttonSetCalorimeterType = new System.Windows.Forms.Button();
			this.groupSetCalorimeterType = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.radio3Channel = new GaltaVan.UI.TaggedRadioButton();
			this.radio8Channel = new GaltaVan.UI.TaggedRadioButton();
			this.groupCalorimeterType.SuspendLayout();
			this.groupSetCalorimeterType.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupCalorimeterType
			// 
			this.groupCalorimeterType.Controls.Add(this.radio8ChannelCurr);
			this.groupCalorimeterType.Controls.Add(this.radio3ChannelCurr);
			this.groupCalorimeterType.Location = new System.Drawing.Point(293, 10);
			this.groupCalorimeterType.Name = "groupCalorimeterType";
			this.groupCalorimeterType.Readonly = true;
			this.groupCalorimeterType.ReadOnlyDefault = true;
			this.groupCalorimeterType.Size = new System.Drawing.Size(220, 80);
			this.groupCalorimeterType.Subscribe = true;
			this.groupCalorimeterType.TabIndex = 2;
			this.groupCalorimeterType.TabStop = false;
			this.groupCalorimeterType.Text = "Current calorimeter type";
			this.groupCalorimeterType.Undefined = false;
			this.groupCalorimeterType.Value = 0;
			// 
			// radio8ChannelCurr
			// 
			this.radio8ChannelCurr.AutoCheck = false;
			this.radio8ChannelCurr.Checked = true;
			this.radio8ChannelCurr.Location = new System.Drawing.Point(12, 20);
			this.radio8ChannelCurr.Name = "radio8ChannelCurr";
			this.radio8ChannelCurr.Readonly = true;
			this.radio8ChannelCurr.Size = new System.Drawing.Size(184, 20);
			this.radio8ChannelCurr.TabIndex = 0;
			this.radio8ChannelCurr.Text = "8 Channel";
			// 
			// radio3ChannelCurr
			// 
			this.radio3ChannelCurr.AutoCheck = false;
			this.radio3ChannelCurr.Checked = true;
			this.radio3ChannelCurr.Location = new System.Drawing.Point(12, 46);
			this.radio3ChannelCurr.Name = "radio3ChannelCurr";
			this.radio3ChannelCurr.Readonly = true;
			this.radio3ChannelCurr.Size = new System.Drawing.Size(184, 20);
			this.radio3ChannelCurr.TabIndex = 1;
			this.radio3ChannelCurr.Text = "3 Channel";
			// 
			// buttonSetCalorimeterType
			// 
			this.buttonSetCalorimeterType.Location = new System.Drawing.Point(245, 54);
			this.buttonSetCalorimeterType.Name = "buttonSetCalorimeterType";
			this.buttonSetCalorimeterType.Size = new System.Drawing.Size(34, 23);
			this.buttonSetCalorimeterType.TabIndex = 1;
			this.buttonSetCalorimeterType.Text = "->";
			this.buttonSetCalorimeterType.Click += new System.EventHandler(this.buttonSetCalorimeterType_Click);
			// 
			// groupSetCalorimeterType
			// 
			this.groupSetCalorimeterType.Controls.Add(this.radio3Channel);
			this.groupSetCalorimeterType.Controls.Add(this.radio8Channel);
			this.groupSetCalorimeterType.Location = new System.Drawing.Point(10, 10);
			this.groupSetCalorimeterType.Name = "groupSetCalorimeterType";
			this.groupSetCalorimeterType.ReadOnlyDefault = false;
			this.groupSetCalorimeterType.Size = new System.Drawing.Size(220, 80);
			this.groupSetCalorimeterType.TabIndex = 0;
			this.groupSetCalorimeterType.TabStop = false;
			this.groupSetCalorimeterType.Text = "Set calorimeter type";
			this.groupSetCalorimeterType.Undefined = false;
			this.groupSetCalorimeterType.Value = 0;
			// 
			// radio3Channel
			// 
			this.radio3Channel.AutoCheck = false;
			this.radio3Channel.Checked = true;
			this.radio3Channel.Location = new System.Drawing.Point(12, 46);
			this.radio3Channel.Name = "radio3Channel";
			this.radio3Channel.Readonly = false;
			this.radio3Channel.Size = new System.Drawing.Size(184, 20);
			this.radio3Channel.TabIndex = 1;
			this.radio3Channel.Text = "&3 Channel";
			// 
			// radio8Channel
			// 
			this.radio8Channel.AutoCheck = false;
			this.radio8Channel.Checked = true;
			this.radio8Channel.Location = new System.Drawing.Point(12, 20);
			this.radio8Channel.Name = "radio8Channel";
			this.radio8Channel.Readonly = false;
			this.radio8Channel.Size = new System.Drawing.Size(184, 20);
			this.radio8Channel.TabIndex = 0;
			this.radio8Channel.Text = "&8 Channel";
			// 
			// CalorimeterTypePage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(642, 386);
			this.Controls.Add(this.groupCalorimeterType);
			this.Controls.Add(this.groupSetCalorimeterType);
			this.Controls.Add(this.buttonSetCalorimeterType);
			this.Name = "CalorimeterTypePage";
			this.Text = "CalorimeterTypePage";
			this.groupCalorimeterType.ResumeLayout(false);
			this.groupSetCalorimeterType.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void buttonSetCalorimeterType_Click(object sender, System.EventArgs e)
		{
			// Reloading after the write lets the current-type group show what the cache now holds.
			groupSetCalorimeterType.TransferToDataSet();
			UpdateCalorimeterTypeValue();
		}

		/// <summary>
		/// Returns one value for each channel from 0 to 7, or an empty array if any channel has no
		/// base path yet. For example, if channel 3 has no path, the values already read for
		/// channels 0 to 2 are dropped and the result has length 0.
		/// </summary>
		private GaltaVan.DataSets.Value[] GetHardwareValues(string path)
		{
			GaltaVan.DataSets.Value[] values = new GaltaVan.DataSets.Value[8];
			for (int channel=0; channel < values.Length; channel++)
			{
				string basePath = deviceCache.GetPathPublicADHardwareData(channel);
				if (basePath == null)
					return new GaltaVan.DataSets.Value[0]; // Not there yet....
				// A base path "P" and the argument "calorimeterType" give the lookup path
				// "P.calorimeterType".
				GaltaVan.DataSets.Value v = deviceCache.GetValue(basePath +"."+ path);
				values[channel] = v;
			}
			return values;
		}

		private void UpdateCalorimeterTypeValue()
		{
			GaltaVan.DataSets.Value[] values = GetHardwareValues("calorimeterType");
			this.groupSetCalorimeterType.SetDataSetValues(values);
			this.groupCalorimeterType.SetDataSetValues(values);
			// An empty array disables only the editable group, so a type cannot be set before the
			// hardware paths exist.
			bool enabled = values.Length>0;
			UIUtil.setEnabledRecursive(groupSetCalorimeterType,enabled);
		}
	}
}
