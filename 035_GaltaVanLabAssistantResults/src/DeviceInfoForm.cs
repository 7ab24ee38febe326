/*
 * Shows a rooted value's "devInfo" sub data set read-only, with DataSetLayout building the display
 * in panelDeviceInfo, above two radio groups whose DataSetKey is "lockType" and "userControlled".
 * SetDataSet stops any running layout before it builds a new one, and Dispose stops the active
 * layout. getDataSet returns the current data set through IDataSetProvider.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.DataSets;

namespace GaltaVan.LabAssistant.Results
{
	public class DeviceInfoForm : System.Windows.Forms.Form,
	GaltaVan.DataSets.IDataSetProvider, GaltaVan.UI.IDisplayStateListener
	{
		DataSet dataSet;
		private System.ComponentModel.Container components;
		private System.Windows.Forms.Panel panelDeviceInfo;
		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.GroupBox groupBox1;
		private SubscriberGroup subscriberGroup1;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton1;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton2;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton3;
		private SubscriberGroup subscriberGroup2;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton5;
		private GaltaVan.UI.TaggedRadioButton taggedRadioButton6;
		/// <summary>
		/// At most one layout runs at a time; it is stopped whenever it is replaced or the form is
		/// disposed.
		/// </summary>
		DataSetLayout layout;

		public DeviceInfoForm(GaltaVan.DataSets.RootedValue rv) {
			InitializeComponent();
			SetDataSet(rv);
		}

		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if (layout != null) {
					layout.Stop();
				}
				layout = null;

				if(components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// A null value or a value that is not a DataSet leaves dataSet null and no layout. A
		/// missing "devInfo" leaves dataSet set but no layout. The layout shows keys as names and
		/// is read-only.
		/// </summary>
		public void SetDataSet(RootedValue rv) {
			if (layout != null) {
				layout.Stop();
				layout = null;
			}
			dataSet = (rv == null ? null : rv.Value as DataSet);
			if (dataSet != null) {
				DataSet di = dataSet.getValueWeak("devInfo") as DataSet;
				if (di != null) {
					try {
						layout = new DataSetLayout(di, panelDeviceInfo);
						layout.UseKeysForNames = true;
						layout.IsReadonly = true;
						layout.Start();
					} catch (DataSetException) {
						// This is not expected to happen, but we check for it anyway. Not much
						// to do anyway.
					}
				}
			}
		}

		public DataSet getDataSet() {
			return dataSet;
		}

		void IDisplayStateListener.OnShow() {
		}

		void IDisplayStateListener.OnHide() {
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.panelDeviceInfo = new System.Windows.Forms.Panel();
			this.panel1 = new System.Windows.Forms.Panel();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.subscriberGroup1 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton3 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton2 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton1 = new GaltaVan.UI.TaggedRadioButton();
			this.subscriberGroup2 = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.taggedRadioButton5 = new GaltaVan.UI.TaggedRadioButton();
			this.taggedRadioButton6 = new GaltaVan.UI.TaggedRadioButton();
			this.panel1.SuspendLayout();
			this.subscriberGroup1.SuspendLayout();
			this.subscriberGroup2.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelDeviceInfo
			// 
			this.panelDeviceInfo.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelDeviceInfo.Location = new System.Drawing.Point(0, 118);
			this.panelDeviceInfo.Name = "panelDeviceInfo";
			this.panelDeviceInfo.Size = new System.Drawing.Size(696, 370);
			this.panelDeviceInfo.TabIndex = 0;
			// 
			// panel1
			// 
			this.panel1.Controls.Add(this.groupBox1);
			this.panel1.Controls.Add(this.subscriberGroup1);
			this.panel1.Controls.Add(this.subscriberGroup2);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel1.Location = new System.Drawing.Point(0, 0);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(696, 118);
			this.panel1.TabIndex = 1;
			// 
			// groupBox1
			// 
			this.groupBox1.Location = new System.Drawing.Point(-4, 110);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(698, 8);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			// 
			// subscriberGroup1
			// 
			this.subscriberGroup1.Controls.Add(this.taggedRadioButton3);
			this.subscriberGroup1.Controls.Add(this.taggedRadioButton2);
			this.subscriberGroup1.Controls.Add(this.taggedRadioButton1);
			this.subscriberGroup1.DataSetKey = "lockType";
			this.subscriberGroup1.Location = new System.Drawing.Point(10, 10);
			this.subscriberGroup1.Name = "subscriberGroup1";
			this.subscriberGroup1.ReadOnlyDefault = false;
			this.subscriberGroup1.Size = new System.Drawing.Size(320, 46);
			this.subscriberGroup1.TabIndex = 5;
			this.subscriberGroup1.TabStop = false;
			this.subscriberGroup1.Text = "Lock type";
			this.subscriberGroup1.Undefined = false;
			this.subscriberGroup1.Value = 0;
			// 
			// taggedRadioButton3
			// 
			this.taggedRadioButton3.AutoCheck = false;
			this.taggedRadioButton3.Location = new System.Drawing.Point(178, 18);
			this.taggedRadioButton3.Name = "taggedRadioButton3";
			this.taggedRadioButton3.Readonly = true;
			this.taggedRadioButton3.Size = new System.Drawing.Size(78, 20);
			this.taggedRadioButton3.TabIndex = 2;
			this.taggedRadioButton3.Tag = 2;
			this.taggedRadioButton3.Text = "Write lock";
			// 
			// taggedRadioButton2
			// 
			this.taggedRadioButton2.AutoCheck = false;
			this.taggedRadioButton2.Location = new System.Drawing.Point(90, 18);
			this.taggedRadioButton2.Name = "taggedRadioButton2";
			this.taggedRadioButton2.Readonly = true;
			this.taggedRadioButton2.Size = new System.Drawing.Size(72, 20);
			this.taggedRadioButton2.TabIndex = 1;
			this.taggedRadioButton2.Tag = 1;
			this.taggedRadioButton2.Text = "Read lock";
			// 
			// taggedRadioButton1
			// 
			this.taggedRadioButton1.AutoCheck = false;
			this.taggedRadioButton1.Checked = true;
			this.taggedRadioButton1.Location = new System.Drawing.Point(14, 18);
			this.taggedRadioButton1.Name = "taggedRadioButton1";
			this.taggedRadioButton1.Readonly = true;
			this.taggedRadioButton1.Size = new System.Drawing.Size(60, 20);
			this.taggedRadioButton1.TabIndex = 0;
			this.taggedRadioButton1.TabStop = true;
			this.taggedRadioButton1.Tag = 0;
			this.taggedRadioButton1.Text = "None";
			this.taggedRadioButton1.CheckedChanged += new System.EventHandler(this.taggedRadioButton1_CheckedChanged);
			// 
			// subscriberGroup2
			// 
			this.subscriberGroup2.Controls.Add(this.taggedRadioButton5);
			this.subscriberGroup2.Controls.Add(this.taggedRadioButton6);
			this.subscriberGroup2.DataSetKey = "userControlled";
			this.subscriberGroup2.Location = new System.Drawing.Point(10, 60);
			this.subscriberGroup2.Name = "subscriberGroup2";
			this.subscriberGroup2.ReadOnlyDefault = false;
			this.subscriberGroup2.Size = new System.Drawing.Size(320, 46);
			this.subscriberGroup2.TabIndex = 6;
			this.subscriberGroup2.TabStop = false;
			this.subscriberGroup2.Text = "Controller";
			this.subscriberGroup2.Undefined = false;
			this.subscriberGroup2.Value = 0;
			// 
			// taggedRadioButton5
			// 
			this.taggedRadioButton5.AutoCheck = false;
			this.taggedRadioButton5.Location = new System.Drawing.Point(156, 18);
			this.taggedRadioButton5.Name = "taggedRadioButton5";
			this.taggedRadioButton5.Readonly = true;
			this.taggedRadioButton5.Size = new System.Drawing.Size(132, 20);
			this.taggedRadioButton5.TabIndex = 1;
			this.taggedRadioButton5.Tag = 1;
			this.taggedRadioButton5.Text = "Controlled by user";
			// 
			// taggedRadioButton6
			// 
			this.taggedRadioButton6.AutoCheck = false;
			this.taggedRadioButton6.Checked = true;
			this.taggedRadioButton6.Location = new System.Drawing.Point(14, 18);
			this.taggedRadioButton6.Name = "taggedRadioButton6";
			this.taggedRadioButton6.Readonly = true;
			this.taggedRadioButton6.Size = new System.Drawing.Size(150, 20);
			this.taggedRadioButton6.TabIndex = 0;
			this.taggedRadioButton6.TabStop = true;
			this.taggedRadioButton6.Tag = 0;
			this.taggedRadioButton6.Text = "Controlled by wizard";
			// 
			// DeviceInfoForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(696, 488);
			this.Controls.Add(this.panelDeviceInfo);
			this.Controls.Add(this.panel1);
			this.Name = "DeviceInfoForm";
			this.Text = "DeviceInfoForm";
			this.panel1.ResumeLayout(false);
			this.subscriberGroup1.ResumeLayout(false);
			this.subscriberGroup2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void taggedRadioButton1_CheckedChanged(object sender, System.EventArgs e) {
		}
	}
}
