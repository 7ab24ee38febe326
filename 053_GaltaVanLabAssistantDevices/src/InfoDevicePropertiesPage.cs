using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Summary description for InfoDevicePropertiesPage.
	/// </summary>
	public class InfoDevicePropertiesPage : System.Windows.Forms.UserControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;
		/// <summary>
		/// The page holds a single read-only, multiline text box that fills the whole control, so
		/// any text shown is set on textBoxInfo.
		/// </summary>
		private System.Windows.Forms.TextBox textBoxInfo;

		public InfoDevicePropertiesPage()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Owned components are released only on an explicit Dispose, not during finalization.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.textBoxInfo = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // textBoxInfo
            // 
            this.textBoxInfo.Dock = System.Windows.Forms.DockStyle.Fill;
            this.textBoxInfo.Location = new System.Drawing.Point(0, 0);
            this.textBoxInfo.Multiline = true;
            this.textBoxInfo.Name = "textBoxInfo";
            this.textBoxInfo.ReadOnly = true;
            this.textBoxInfo.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxInfo.Size = new System.Drawing.Size(555, 359);
            this.textBoxInfo.TabIndex = 2;
            // 
            // InfoDevicePropertiesPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.textBoxInfo);
            this.Name = "InfoDevicePropertiesPage";
            this.Size = new System.Drawing.Size(555, 359);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
	}
}
