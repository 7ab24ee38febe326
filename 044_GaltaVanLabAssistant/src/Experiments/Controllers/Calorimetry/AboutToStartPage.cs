/*
 * Form shown just before an experiment starts. It displays a caller-supplied RTF message under a
 * fixed bold heading. When a sample-lowered flag is passed, it also shows a three-state checkbox
 * bound to data set key wizSettings.sampleLowered.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.LabAssistant.UI;
using GaltaVan.DataSets;


namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	public class AboutToStartPage : System.Windows.Forms.Form
	{
		private SubscriberCheckbox sampleLoweredCheckbox;
		private GaltaVan.UI.RichTextLabel aboutToStartMessageLabel;
		private GaltaVan.UI.RichTextLabel richTextLabel30;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public AboutToStartPage(string rtfAboutToStartMessage, BooleanValue sampleLoweredValue)
		{
			// required for Windows Form Designer support

			InitializeComponent();
			// The designer gives this label zero height and vertical auto-trim, so its final
			// height comes from the message text, and the checkbox below depends on that.
			aboutToStartMessageLabel.RTF = rtfAboutToStartMessage;

			if (sampleLoweredValue != null)
			{
				sampleLoweredCheckbox.SetDataSetValue(sampleLoweredValue);
				// Overrides the designer position so the checkbox sits directly under the message,
				// however tall the message became.
				sampleLoweredCheckbox.Top = aboutToStartMessageLabel.Bottom;
				sampleLoweredCheckbox.Visible = true;
			}
			else
			{
				// A null value leaves the checkbox hidden, so nothing is ever bound to the data
				// set key.
				sampleLoweredCheckbox.Visible = false;
			}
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
			this.sampleLoweredCheckbox = new SubscriberCheckbox();
			this.aboutToStartMessageLabel = new GaltaVan.UI.RichTextLabel();
			this.richTextLabel30 = new GaltaVan.UI.RichTextLabel();
			this.SuspendLayout();
			// 
			// sampleLoweredCheckbox
			// 
			this.sampleLoweredCheckbox.DataSetKey = "wizSettings.sampleLowered";
			this.sampleLoweredCheckbox.Location = new System.Drawing.Point(10, 108);
			this.sampleLoweredCheckbox.Name = "sampleLoweredCheckbox";
			this.sampleLoweredCheckbox.Size = new System.Drawing.Size(260, 28);
			this.sampleLoweredCheckbox.Subscribe = true;
			this.sampleLoweredCheckbox.TabIndex = 11;
			this.sampleLoweredCheckbox.Text = "Sample(s) already inserted into calorimeter(s)";
			this.sampleLoweredCheckbox.ThreeState = true;
			this.sampleLoweredCheckbox.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.SetToDataSet;
			this.sampleLoweredCheckbox.Visible = false;
			// 
			// aboutToStartMessageLabel
			// 
			this.aboutToStartMessageLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.aboutToStartMessageLabel.AutoTrimDirection = GaltaVan.UI.TrimDirection.Vertical;
			this.aboutToStartMessageLabel.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.aboutToStartMessageLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.Never;
			this.aboutToStartMessageLabel.Location = new System.Drawing.Point(10, 48);
			this.aboutToStartMessageLabel.Name = "aboutToStartMessageLabel";
			this.aboutToStartMessageLabel.Size = new System.Drawing.Size(448, 0);
			this.aboutToStartMessageLabel.TabIndex = 10;
			this.aboutToStartMessageLabel.WordWrap = true;
			// 
			// richTextLabel30
			// 
			this.richTextLabel30.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel30.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel30.Name = "richTextLabel30";
			this.richTextLabel30.RTF = "About to start the experiment";
			this.richTextLabel30.Size = new System.Drawing.Size(272, 16);
			this.richTextLabel30.TabIndex = 9;
			this.richTextLabel30.WordWrap = true;
			// 
			// AboutToStartPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(414, 230);
			this.Controls.Add(this.sampleLoweredCheckbox);
			this.Controls.Add(this.aboutToStartMessageLabel);
			this.Controls.Add(this.richTextLabel30);
			this.Name = "AboutToStartPage";
			this.Text = "AboutToStartPage";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
