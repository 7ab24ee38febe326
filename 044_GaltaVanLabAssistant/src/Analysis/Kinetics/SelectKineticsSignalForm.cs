/*
 * Kinetics variant of the signal selection form. It passes a KineticsSignalSelector, the current
 * signals and no exclusion list to the base form. It then adjusts the inherited designer controls:
 * it adds "Signal" and "Reaction start" columns to the signal list and hides the filter checkbox,
 * so every signal is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Analysis.Kinetics
{
	internal class SelectKineticsSignalForm : SelectSignalForm
	{
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// The base constructor runs first with the selector, so the inherited controls exist
		/// before InitializeComponent changes them.
		/// </summary>
		public SelectKineticsSignalForm(AnalysisSignal[] currentSignals)
			: base (new KineticsSignalSelector(), currentSignals, null)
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
				if (components != null) 
				{
					components.Dispose();
				}
			}
			
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support.
		/// </summary>
		private void InitializeComponent()
		{
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.label4.Name = "label4";
			this.groupBox1.Name = "groupBox1";
			this.groupBox2.Name = "groupBox2";
			this.signalsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.columnHeader1,
																						  this.columnHeader2});
			this.signalsList.Location = new System.Drawing.Point(10, 18);
			this.signalsList.Name = "signalsList";
			this.signalsList.Size = new System.Drawing.Size(496, 102);
			this.bnBrowse.Name = "bnBrowse";
			this.cbResults.Name = "cbResults";
			this.bnCancel.Name = "bnCancel";
			this.bnOK.Name = "bnOK";
			this.plotPanel.Name = "plotPanel";
			this.label1.Name = "label1";
			this.label2.Name = "label2";
			this.label3.Name = "label3";
			this.dtRangeEnd.Name = "dtRangeEnd";
			this.dtRangeStart.Name = "dtRangeStart";
			this.dtRangeStart.Value = new System.DateTime(2003, 4, 28, 14, 32, 15, 906);
			this.dtReactionStart.Name = "dtReactionStart";
			this.cbFilter.Name = "cbFilter";
			this.cbFilter.Visible = false;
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
			// SelectKineticsSignalForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(538, 534);
			this.Name = "SelectKineticsSignalForm";

		}
		#endregion
	}
}
