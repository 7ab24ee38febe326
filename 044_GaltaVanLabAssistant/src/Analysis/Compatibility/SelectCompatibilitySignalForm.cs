/*
 * Specializes the signal-selection dialog for compatibility analysis. It hands the base form a
 * CompatibilitySignalSelector built from the mixture flag, with no excluded signals. It then adds
 * three list columns, registers the form with DisplayStateTracker and captions the filter checkbox
 * from a resource string chosen by that flag.
 */
using System;
using GaltaVan;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.AnalysisCore;
using GaltaVan.LabAssistant.Core;
using GaltaVan.UI;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.Compatibility
{
	/// <summary>
	/// Summary description for SelectCompatibilitySignalForm.
	/// </summary>
	internal class SelectCompatibilitySignalForm : SelectSignalForm
	{
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.ComponentModel.IContainer components = null;

		public SelectCompatibilitySignalForm(bool mixture, AnalysisSignal[] currentSignals) : 
			base(new CompatibilitySignalSelector(mixture), currentSignals, null)
		{
			// The base constructor has already run its own InitializeComponent and selector.Init,
			// so this only adds columns to the existing list, in the order Signal, Sample name,
			// Reaction start.
			InitializeComponent();
			
			//
			// Track position
			//
			DisplayStateTracker.TrackForm(this);

			// Only the caption of the checkbox changes here; the selector received the same
			// control in the base constructor.
			if (!mixture)
            cbFilter.Text = LabAssistantResources.GetDefaultString("ca_onlyIncludeComponents"); 
			else
				cbFilter.Text = LabAssistantResources.GetDefaultString("ca_onlyIncludeMixtures");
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
         this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
         this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
         this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
         this.groupBox1.SuspendLayout();
         this.groupBox2.SuspendLayout();
         this.SuspendLayout();
         // 
         // label4
         // 
         this.label4.Name = "label4";
         // 
         // groupBox1
         // 
         this.groupBox1.Name = "groupBox1";
         // 
         // groupBox2
         // 
         this.groupBox2.Name = "groupBox2";
         // 
         // signalsList
         // 
         this.signalsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader3,
            this.columnHeader2});
         this.signalsList.Name = "signalsList";
         // 
         // bnBrowse
         // 
         this.bnBrowse.Name = "bnBrowse";
         // 
         // cbResults
         // 
         this.cbResults.Name = "cbResults";
         // 
         // bnCancel
         // 
         this.bnCancel.Name = "bnCancel";
         // 
         // bnOK
         // 
         this.bnOK.Name = "bnOK";
         // 
         // plotPanel
         // 
         this.plotPanel.Name = "plotPanel";
         // 
         // label1
         // 
         this.label1.Name = "label1";
         // 
         // label2
         // 
         this.label2.Name = "label2";
         // 
         // label3
         // 
         this.label3.Name = "label3";
         // 
         // dtRangeEnd
         // 
         this.dtRangeEnd.Name = "dtRangeEnd";
         // 
         // dtRangeStart
         // 
         this.dtRangeStart.Name = "dtRangeStart";
         this.dtRangeStart.Value = new System.DateTime(2003, 4, 28, 14, 32, 15, 906);
         // 
         // dtReactionStart
         // 
         this.dtReactionStart.Name = "dtReactionStart";
         // 
         // cbFilter
         // 
         this.cbFilter.Name = "cbFilter";
         // 
         // columnHeader1
         // 
         this.columnHeader1.Text = "Signal";
         this.columnHeader1.Width = 234;
         // 
         // columnHeader2
         // 
         this.columnHeader2.Text = "Reaction start";
         this.columnHeader2.Width = 130;
         // 
         // columnHeader3
         // 
         this.columnHeader3.Text = "Sample name";
         this.columnHeader3.Width = 98;
         // 
         // SelectCompatibilitySignalForm
         // 
         this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
         this.ClientSize = new System.Drawing.Size(538, 534);
         this.Name = "SelectCompatibilitySignalForm";
         this.groupBox1.ResumeLayout(false);
         this.groupBox2.ResumeLayout(false);
         this.ResumeLayout(false);

		}
		#endregion
	}
}
