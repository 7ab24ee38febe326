/*
 * Dialog that lets the user pick measurements from a results file and turns each checked one into
 * a compatibility mixture. The constructor hands the form's controls to a
 * CompatibilitySignalSelector, which loads and lists the signals, and the form reads samples,
 * signals and indices back from it. GetSelectedMixtures builds one mixture per selected index,
 * reusing a matching single-component entry when the match check box is on and otherwise creating
 * a new component.
 */
#region Using Directives

using System;
using GaltaVan.Util;
using GaltaVan.UI;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using GaltaVan.LabAssistant.DevicesClient;
using GaltaVan.LabAssistant.Results;

#endregion
	
namespace GaltaVan.LabAssistant.Analysis.Compatibility 
{
	internal class AddMixtureForm : GaltaVan.UI.TopLevelForm
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label label4;
		private System.Windows.Forms.ColumnHeader columnHeader1;
		private System.Windows.Forms.ColumnHeader columnHeader2;
		private System.Windows.Forms.ColumnHeader columnHeader3;
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.ListView signalsList;
		private System.Windows.Forms.ComboBox cbResultsFile;
		private System.Windows.Forms.CheckBox cbOnlyMixtures;
		private System.Windows.Forms.CheckBox cbMatchSingle;
		private System.Windows.Forms.Button bnBrowse;
		private System.Windows.Forms.Button bnOK;
		private System.Windows.Forms.Button bnCancel;

		/// <summary>
		/// Searched before the selector's single components when matching; while null, only the
		/// selector's list is searched.
		/// </summary>
		private CompatibilityComponent[] currentComponents;

		private CompatibilitySignalSelector selector;

		public AddMixtureForm(AnalysisSignal[] currentSignals, AnalysisSignal[] excludeSignals)
		{
			// Must run first, because the selector below is handed the controls this call creates.
			InitializeComponent();

			GaltaVan.UI.DisplayStateTracker.TrackForm(this);

			selector = new CompatibilitySignalSelector(cbResultsFile, bnBrowse, cbOnlyMixtures, signalsList, true, true, currentSignals, excludeSignals);
		}

		internal ResultsDocument ResultsFile { get { return selector.ResultsFile; } set { selector.ResultsFile = value; } }

		/// <summary>
		/// Returns the first entry whose name is non-empty and equal to cmpComponent's and whose
		/// amount unit symbol string equals cmpComponent's; both units must be non-null. A null
		/// array or no match yields null, so the caller falls back to another source.
		/// </summary>
		private CompatibilityComponent MatchSingle(CompatibilityComponent[] components, CompatibilityComponent cmpComponent)
		{
			if (components == null)
				return null;

			for (int j = 0; j < components.Length; j++)
			{
				CompatibilityComponent component = components[j];

				if ((component.Name != null) && (component.Name.Length > 0) && (component.Name == cmpComponent.Name) && (component.AmountUnit != null) && (cmpComponent.AmountUnit != null) && (component.AmountUnit.Unit.GetSymbolString(true) == cmpComponent.AmountUnit.Unit.GetSymbolString(true)))
					return component;
			}
			return null;
		}

		internal CompatibilityMixture[] GetSelectedMixtures()
		{
			bool matchSingle = cbMatchSingle.Checked;
			CompatibilityMixture[] result = new CompatibilityMixture[signalsList.CheckedIndices.Count];
			int index = 0;

			CompatibilitySample[] samples = selector.GetSignalSamples();
			AnalysisSignalCollection signals = selector.SignalCollection;

			CompatibilityComponent[] singleComponents = selector.GetSingleComponents();

			// Each selected index addresses samples and signals in parallel, so sample i belongs
			// to signal i; index counts the filled slots of result.
			foreach (int i in selector.GetSelectedIndices())
			{
				CompatibilitySample sample = samples[i];
				CompatibilityMixture mix = new CompatibilityMixture(selector.CreateSampleName(sample), (AmpouleAnalysisSignal)signals[i]);
				mix.Components = new CompatibilityComponent[sample.Components.Length];
				mix.ComponentAmounts = new DoubleEx[sample.Components.Length];
				for (int j=0; j<sample.Components.Length; j++)
				{
					CompatibilityComponent cmpComponent = sample.Components[j];
					CompatibilityComponent component = null;
					// Lookup order is currentComponents first, then the selector's single
					// components, so an existing entry wins over one from the file.
					if (matchSingle)
					{
						if (currentComponents != null)
							component = MatchSingle(currentComponents, cmpComponent);
						if (component == null)
							component = MatchSingle(singleComponents, cmpComponent);
					}
					// With matching off or nothing found, a new component copies the name and
					// amount unit of the sample's component.
					if (component == null)
					{
						component = new CompatibilityComponent(cmpComponent.Name);
						component.AmountUnit = cmpComponent.AmountUnit;
					}
					mix.Components[j] = component;
					// Amounts are copied only for components that have a unit; others keep the
					// array's default value.
					if (cmpComponent.AmountUnit != null)
						mix.ComponentAmounts[j] = cmpComponent.Amount;
				}
				result[index++] = mix;
			}

			return result;
		}

		internal CompatibilityComponent[] GetSingleComponents()
		{
			return selector.GetSingleComponents();
		}

		internal AmpouleAnalysisSignal[] GetSignals()
		{
			// Sized to the collection count so CopyTo fills it from index 0 with every signal.
			AmpouleAnalysisSignal[] result = new AmpouleAnalysisSignal[selector.SignalCollection.Count];
			((ICollection)selector.SignalCollection).CopyTo(result, 0);
			return result;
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
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.cbOnlyMixtures = new System.Windows.Forms.CheckBox();
			this.signalsList = new System.Windows.Forms.ListView();
			this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
			this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
			this.cbMatchSingle = new System.Windows.Forms.CheckBox();
			this.label4 = new System.Windows.Forms.Label();
			this.bnBrowse = new System.Windows.Forms.Button();
			this.bnOK = new System.Windows.Forms.Button();
			this.bnCancel = new System.Windows.Forms.Button();
			this.cbResultsFile = new System.Windows.Forms.ComboBox();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.cbOnlyMixtures,
																					this.signalsList});
			this.groupBox1.Location = new System.Drawing.Point(14, 66);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(542, 212);
			this.groupBox1.TabIndex = 2;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Measurements";
			// 
			// cbOnlyMixtures
			// 
			this.cbOnlyMixtures.Checked = true;
			this.cbOnlyMixtures.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbOnlyMixtures.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbOnlyMixtures.Location = new System.Drawing.Point(14, 22);
			this.cbOnlyMixtures.Name = "cbOnlyMixtures";
			this.cbOnlyMixtures.Size = new System.Drawing.Size(272, 16);
			this.cbOnlyMixtures.TabIndex = 7;
			this.cbOnlyMixtures.Text = "Only include apparent mixture measurements";
			// 
			// signalsList
			// 
			this.signalsList.CheckBoxes = true;
			this.signalsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
																						  this.columnHeader2,
																						  this.columnHeader1,
																						  this.columnHeader3});
			this.signalsList.FullRowSelect = true;
			this.signalsList.Location = new System.Drawing.Point(10, 48);
			this.signalsList.Name = "signalsList";
			this.signalsList.Size = new System.Drawing.Size(522, 152);
			this.signalsList.TabIndex = 6;
			this.signalsList.View = System.Windows.Forms.View.Details;
			this.signalsList.SelectedIndexChanged += new System.EventHandler(this.listView1_SelectedIndexChanged);
			// 
			// columnHeader2
			// 
			this.columnHeader2.Text = "Signal";
			this.columnHeader2.Width = 150;
			// 
			// columnHeader1
			// 
			this.columnHeader1.Text = "Sample (Components)";
			this.columnHeader1.Width = 200;
			// 
			// columnHeader3
			// 
			this.columnHeader3.Text = "Reaction start";
			this.columnHeader3.Width = 140;
			// 
			// cbMatchSingle
			// 
			this.cbMatchSingle.Checked = true;
			this.cbMatchSingle.CheckState = System.Windows.Forms.CheckState.Checked;
			this.cbMatchSingle.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.cbMatchSingle.Location = new System.Drawing.Point(24, 284);
			this.cbMatchSingle.Name = "cbMatchSingle";
			this.cbMatchSingle.Size = new System.Drawing.Size(328, 24);
			this.cbMatchSingle.TabIndex = 7;
			this.cbMatchSingle.Text = "Automatically match single component measurements";
			// 
			// label4
			// 
			this.label4.Location = new System.Drawing.Point(10, 10);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(100, 16);
			this.label4.TabIndex = 3;
			this.label4.Text = "Results file:";
			// 
			// bnBrowse
			// 
			this.bnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnBrowse.ForeColor = System.Drawing.SystemColors.ControlDark;
			this.bnBrowse.Location = new System.Drawing.Point(480, 28);
			this.bnBrowse.Name = "bnBrowse";
			this.bnBrowse.TabIndex = 5;
			this.bnBrowse.Text = "Browse";
			// 
			// bnOK
			// 
			this.bnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.bnOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnOK.Location = new System.Drawing.Point(400, 284);
			this.bnOK.Name = "bnOK";
			this.bnOK.TabIndex = 6;
			this.bnOK.Text = "OK";
			// 
			// bnCancel
			// 
			this.bnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.bnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.bnCancel.Location = new System.Drawing.Point(480, 284);
			this.bnCancel.Name = "bnCancel";
			this.bnCancel.TabIndex = 7;
			this.bnCancel.Text = "Cancel";
			// 
			// cbResultsFile
			// 
			this.cbResultsFile.Location = new System.Drawing.Point(12, 30);
			this.cbResultsFile.Name = "cbResultsFile";
			this.cbResultsFile.Size = new System.Drawing.Size(464, 21);
			this.cbResultsFile.TabIndex = 8;
			// 
			// AddMixtureForm
			// 
			this.AcceptButton = this.bnOK;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.bnCancel;
			this.ClientSize = new System.Drawing.Size(562, 314);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.cbResultsFile,
																		  this.bnCancel,
																		  this.bnOK,
																		  this.bnBrowse,
																		  this.label4,
																		  this.groupBox1,
																		  this.cbMatchSingle});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddMixtureForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Tag = "R";
			this.Text = "Add Mixture";
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void listView1_SelectedIndexChanged(object sender, System.EventArgs e)
		{

		}
	}
}
