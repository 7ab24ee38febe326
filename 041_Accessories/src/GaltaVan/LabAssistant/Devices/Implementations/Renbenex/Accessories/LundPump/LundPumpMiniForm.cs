/*
 * Shows a borderless window with a "Volume" caption, a picture loaded from resources and a
 * SubscriberLabel bound to the "persistentData.publicData.syringeVolume" dataset key, shown in
 * litres with a default micro prefix. The constructor casts the given Device to LundPumpDevice
 * before building the controls, and GetValue passes each path unchanged to that device to satisfy
 * IValueProvider.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
	/// <summary>
	/// Summary description for LundPumpMiniForm.
	/// </summary>
	public class LundPumpMiniForm : System.Windows.Forms.Form, IValueProvider
	{
		private LundPumpDevice device;
		private System.Windows.Forms.PictureBox pictureBox1;
		private SubscriberLabel signalLabel;
		private System.Windows.Forms.Label label1;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container();

		public LundPumpMiniForm(Device device) 
		{
			// Any other Device type makes this cast throw InvalidCastException, so the form is
			// never built for it.
			this.device = (LundPumpDevice)device;
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if ( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        public Value GetValue(string path)
        {
            return device.GetValue(path);
        }				   

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(LundPumpMiniForm));
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.label1 = new System.Windows.Forms.Label();
			this.signalLabel = new GaltaVan.LabAssistant.UI.SubscriberLabel();
			this.SuspendLayout();
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
			this.pictureBox1.Location = new System.Drawing.Point(4, 18);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(118, 58);
			this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Text = "pictureBox1";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
			this.label1.Location = new System.Drawing.Point(4, 4);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(38, 14);
			this.label1.TabIndex = 1;
			this.label1.Text = "Volume";
			// 
			// signalLabel
			// 
			this.signalLabel.Cursor = System.Windows.Forms.Cursors.Default;
			this.signalLabel.DataSetKey = "persistentData.publicData.syringeVolume";
			this.signalLabel.DefaultPrefix = "µ";
			this.signalLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F);
			this.signalLabel.Format = "000000. p";
			this.signalLabel.Location = new System.Drawing.Point(44, 4);
			this.signalLabel.MaxPrecision = 9;
			this.signalLabel.Name = "signalLabel";
			this.signalLabel.Size = new System.Drawing.Size(74, 14);
			this.signalLabel.Subscribe = true;
			this.signalLabel.TabIndex = 3;
			this.signalLabel.Text = "123.457 µl";
			this.signalLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.signalLabel.Undefined = false;
			this.signalLabel.Value = 0.000123456789D;
			this.signalLabel.ValueTransfer = ((GaltaVan.LabAssistant.UI.ValueTransfer)((((GaltaVan.LabAssistant.UI.ValueTransfer.Subscribe | GaltaVan.LabAssistant.UI.ValueTransfer.CreateServer) 
				| GaltaVan.LabAssistant.UI.ValueTransfer.Publish) 
				| GaltaVan.LabAssistant.UI.ValueTransfer.Offer)));
			this.signalLabel.WantedUnit = "l";
			// 
			// LundPumpMiniForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(128, 80);
			this.Controls.Add(this.signalLabel);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.pictureBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "LundPumpMiniForm";
			this.ShowInTaskbar = false;
			this.Text = "LundPumpMiniForm";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
