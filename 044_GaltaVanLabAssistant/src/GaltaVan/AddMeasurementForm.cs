/*
 * Dialog for picking measurements from a results file. A KineticsSignalSelector is wired to the
 * results-file combo box, the browse button and the checkbox list, and the form only exposes the
 * selector's state. currentSignals and excludeSignals go straight to the selector. Callers read
 * ResultsFile and the signal arrays once the dialog closes, with OK or Cancel set as the dialog
 * result by its buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.Collections;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;


namespace GaltaVan
{
namespace LabAssistant.Analysis.Kinetics
{
	internal class AddMeasurementForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.ListView signalsList;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.ComboBox cbResultsFile;
		private System.Windows.Forms.Button bnBrowse;
		private System.Windows.Forms.Button bnOK;
		private System.Windows.Forms.Button bnCancel;

		private KineticsSignalSelector selector;

		public AddMeasurementForm(AnalysisSignal[] currentSignals, AnalysisSignal[] excludeSignals)
		{
			InitializeComponent();

			// The selector has to be built after InitializeComponent, because it takes the
			// controls created there.
			selector = new KineticsSignalSelector(cbResultsFile, bnBrowse, signalsList, true, currentSignals, excludeSignals);
		}

		internal ResultsDocument ResultsFile 
		{
			get
			{ 
				return selector.ResultsFile;
			}
			set
			{
				selector.ResultsFile = value;
			}
		}
		
		internal AmpouleAnalysisSignal[] GetAllSignals() 
		{
			// Copies the selector's whole collection, checked or not, into a new array.
			AmpouleAnalysisSignal[] signals = new AmpouleAnalysisSignal[selector.SignalCollection.Count];
			selector.SignalCollection.CopyTo(signals, 0);
			return signals;
		}

		internal AmpouleAnalysisSignal[] GetSelectedSignals() 
		{
			AnalysisSignal[] selSignals = selector.GetSelectedSignals();
			AmpouleAnalysisSignal[] res = new AmpouleAnalysisSignal[selSignals.Length];
			// Array.CopyTo checks each element's type, so every selected signal must be an
			// AmpouleAnalysisSignal or the copy throws.
			selSignals.CopyTo(res, 0);
			return res;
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
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.signalsList = new System.Windows.Forms.ListView();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.label4 = new System.Windows.Forms.Label();
			this.bnBrowse = new System.Windows.Forms.Button();
			this.bnOK = new System.Windows.Forms.Button();
			this.bnCancel = new System.Windows.Forms.Button();
			this.cbResultsFile = new System.Windows.Forms.ComboBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.signalsList});
			this.groupBox1.Location = new System.Drawing.Point(14, 66);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(542, 212);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Measurements";
			this.signalsList.CheckBoxes = true;
			this.signalsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						   this.columnHeader2,
																						   this.columnHeader3});
			this.signalsList.FullRowSelect = true;
			this.signalsList.Location = new System.Drawing.Point(10, 22);
			this.signalsList.Name = "signalsList";
			this.signalsList.Size = new System.Drawing.Size(522, 178);
			this.signalsList.TabIndex = 6;
			this.signalsList.View = System.Windows.Forms.View.Details;
			this.columnHeader2.Text = "Signal";
			this.columnHeader2.Width = 195;
			this.columnHeader3.Text = "Reaction start";
			this.columnHeader3.Width = 140;
			this.label4.Location = new System.Drawing.Point(10, 10);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.TabIndex = 3;
			this.label4.Text = "Results file:";
			this.bnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnBrowse.ForeColor = System.Drawing.SystemColors.ControlDark;
			this.bnBrowse.Location = new System.Drawing.Point(480, 28);
			this.bnBrowse.Name = "bnBrowse";
			this.bnBrowse.TabIndex = 5;
			this.bnBrowse.Text = "Browse";
			this.bnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.bnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnOK.Location = new System.Drawing.Point(400, 284);
			this.bnOK.Name = "bnOK";
			this.bnOK.TabIndex = 6;
			this.bnOK.Text = "OK";
			this.bnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.bnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnCancel.Location = new System.Drawing.Point(480, 284);
			this.bnCancel.Name = "bnCancel";
			this.bnCancel.TabIndex = 7;
			this.bnCancel.Text = "Cancel";
			this.cbResultsFile.Location = new System.Drawing.Point(12, 30);
			this.cbResultsFile.Name = "cbResultsFile";
			this.cbResultsFile.Size = new System.Drawing.Size(464, 21);
			this.cbResultsFile.TabIndex = 8;
			this.AcceptButton = this.bnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.bnCancel;
			this.ClientSize = new System.Drawing.Size(562, 314);
			this.Controls.Add(this.cbResultsFile);
			this.Controls.Add(this.bnCancel);
			this.Controls.Add(this.bnOK);
			this.Controls.Add(this.bnBrowse);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddMeasurementForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Tag = "";
			this.Text = "Add Measurement";
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
}
