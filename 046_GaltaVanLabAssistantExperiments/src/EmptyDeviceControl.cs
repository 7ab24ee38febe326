using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;

namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Placeholder shown when no viewer is registered for the selected devices.
	/// </summary>
	public class EmptyDeviceControl : UserControl
	{
        /// <summary>
        /// The designer creates the label, so Message can only be read or set after
        /// InitializeComponent has run in the constructor.
        /// </summary>
        private System.Windows.Forms.Label messageLabel;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public EmptyDeviceControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Read/write the displayed message.
		/// </summary>
		public string Message
		{
			get
			{
				return messageLabel.Text; 
			}
			set
			{
                messageLabel.Text = value;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Only the designer components container is disposed here; child controls such as the
			// label are disposed by the base class.
			if( disposing )
			{
				if(components != null)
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
		private void InitializeComponent()
		{
            this.messageLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.messageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
            this.messageLabel.Location = new System.Drawing.Point(10, 10);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(666, 228);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "No viewer for the selected device(s) has been registered.";
            // 
            // EmptyDeviceControl
            // 
            this.Controls.AddRange(new System.Windows.Forms.Control[] {this.messageLabel});
            this.Name = "EmptyDeviceControl";
            this.Size = new System.Drawing.Size(690, 252);
            this.ResumeLayout(false);

		}
		#endregion

    }
}
