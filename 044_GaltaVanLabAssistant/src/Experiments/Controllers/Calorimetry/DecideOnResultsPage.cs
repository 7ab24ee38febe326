/*
 * Builds a small form asking whether one results file serves all calorimeters or each calorimeter
 * gets its own. A bold heading sits above a SubscriberGroup bound to the data set key
 * wizSettings.useSeparateResultsFiles, holding two tagged radio buttons: single-file carries tag 0
 * and starts checked, separate-file carries tag 1. The group starts at Value 0 and transfers
 * values to its controls, so the initial choice matches the checked button.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Documents;
using GaltaVan.UI.Controls;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Devices;

using GaltaVan.LabAssistant.Analysis.HeatCapacityValidation;
using GaltaVan.LabAssistant.Devices.DeviceTypes.Calorimeters;
using GaltaVan.LabAssistant.Reports;
using GaltaVan.LabAssistant.Reports.ReportTypes;
using GaltaVan.LabAssistant.Documents.DocumentTypes;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Preferences;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry;

namespace GaltaVan.LabAssistant.Experiments.Controllers.Calorimetry
{
	public class DecideOnResultsPage : System.Windows.Forms.Form
	{
		private GaltaVan.UI.RichTextLabel richTextLabel9;
		/// <summary>
		/// The separate-file button is drawn above the single-file one yet follows it in tab order.
		/// </summary>
		private GaltaVan.LabAssistant.UI.SubscriberGroup singleSeparateGroup;
		private GaltaVan.UI.TaggedRadioButton useSingleButton;
		private GaltaVan.UI.TaggedRadioButton useSeparateButton;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DecideOnResultsPage()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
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
			// Runs on both the disposing and finalizer paths.
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.richTextLabel9 = new GaltaVan.UI.RichTextLabel();
			this.singleSeparateGroup = new GaltaVan.LabAssistant.UI.SubscriberGroup();
			this.useSingleButton = new GaltaVan.UI.TaggedRadioButton();
			this.useSeparateButton = new GaltaVan.UI.TaggedRadioButton();
			this.singleSeparateGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// richTextLabel9
			// 
			this.richTextLabel9.Font = new System.Drawing.Font("Arial", 10F, System.Drawing.FontStyle.Bold);
			this.richTextLabel9.Location = new System.Drawing.Point(10, 10);
			this.richTextLabel9.Name = "richTextLabel9";
			this.richTextLabel9.RTF = "Decide on results files";
			this.richTextLabel9.Size = new System.Drawing.Size(139, 16);
			this.richTextLabel9.TabIndex = 7;
			this.richTextLabel9.WordWrap = true;
			// 
			// singleSeparateGroup
			// 
			this.singleSeparateGroup.Controls.Add(this.useSingleButton);
			this.singleSeparateGroup.Controls.Add(this.useSeparateButton);
			this.singleSeparateGroup.DataSetKey = "wizSettings.useSeparateResultsFiles";
			this.singleSeparateGroup.Location = new System.Drawing.Point(10, 40);
			this.singleSeparateGroup.Name = "singleSeparateGroup";
			this.singleSeparateGroup.Size = new System.Drawing.Size(292, 82);
			this.singleSeparateGroup.TabIndex = 6;
			this.singleSeparateGroup.TabStop = false;
			this.singleSeparateGroup.Text = "Select how results files will be created";
			this.singleSeparateGroup.Undefined = false;
			this.singleSeparateGroup.Value = 0;
			this.singleSeparateGroup.ValueTransfer = GaltaVan.LabAssistant.UI.ValueTransfer.TransferToControls;
			// 
			// useSingleButton
			// 
			this.useSingleButton.Checked = true;
			this.useSingleButton.Location = new System.Drawing.Point(8, 50);
			this.useSingleButton.Name = "useSingleButton";
			this.useSingleButton.Size = new System.Drawing.Size(272, 16);
			this.useSingleButton.TabIndex = 0;
			this.useSingleButton.TabStop = true;
			this.useSingleButton.Tag = 0;
			this.useSingleButton.Text = "Only use a single results file for all calorimeters";
			// 
			// useSeparateButton
			// 
			this.useSeparateButton.Location = new System.Drawing.Point(8, 24);
			this.useSeparateButton.Name = "useSeparateButton";
			this.useSeparateButton.Size = new System.Drawing.Size(272, 16);
			this.useSeparateButton.TabIndex = 1;
			this.useSeparateButton.Tag = 1;
			this.useSeparateButton.Text = "Use a separate results file for each calorimeter";
			// 
			// DecideOnResultsPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(370, 168);
			this.Controls.Add(this.richTextLabel9);
			this.Controls.Add(this.singleSeparateGroup);
			this.Name = "DecideOnResultsPage";
			this.Text = "DecideOnResultsPage";
			this.singleSeparateGroup.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
