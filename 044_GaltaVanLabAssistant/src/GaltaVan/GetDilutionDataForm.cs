/*
 * Dialog in which the user picks a results document, either one already open or one found by
 * browsing, then picks one of its integral columns to read energy values from. Every choice of
 * document goes through SelectSource. SelectSource records the document, rebuilds the file list,
 * and refills the integral list from GetBindingDataForm.FindIntegralColumns. m_updateState guards
 * the file list while it is rebuilt, so the selection set by code does not re-enter SelectSource.
 * After the dialog closes, getDilutionEnergies and getSourceFile report the chosen data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;

using GaltaVan.DataSets;

using GaltaVan.LabAssistant.Results;



namespace GaltaVan
{
namespace LabAssistant.Analysis.Ligand
{
	/// <summary>
	/// Summary description for GetDilutionDataForm.
	/// </summary>
public class GetDilutionDataForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Held open while the file list is refilled; fileNameList_SelectedIndexChanged returns
		/// early while it reports updating.
		/// </summary>
		private readonly GaltaVan.LabAssistant.UI.UpdatingState m_updateState = new GaltaVan.LabAssistant.UI.UpdatingState();

		private DataSet currentDataSet;
		/// <summary>
		/// Parallel to the fileNameList items: the item at index i names m_resultsDocuments[i].
		/// </summary>
		private ResultsDocument[] m_resultsDocuments;
		private ResultsDocument m_chosenResultsDoc;

		/// <summary>
		/// Parallel to the integralsList items; SelectSource sets both together.
		/// </summary>
		private TableColumn[] integralColumns;

		private System.Windows.Forms.Button browseButton;
		private System.Windows.Forms.ComboBox fileNameList;
		private System.Windows.Forms.RadioButton getSourceButton;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private System.Windows.Forms.Button helpButton;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ComboBox integralsList;
		private System.Windows.Forms.TextBox edit2;
		private System.Windows.Forms.Label label3;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container();

		public GetDilutionDataForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Fills the file list from the open documents; nothing is selected yet, because no
			// document has been chosen.
			UpdateResultsSources();
		}

		#region Disposing
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.browseButton = new System.Windows.Forms.Button();
			this.fileNameList = new System.Windows.Forms.ComboBox();
			this.getSourceButton = new System.Windows.Forms.RadioButton();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label3 = new System.Windows.Forms.Label();
			this.edit2 = new System.Windows.Forms.TextBox();
			this.integralsList = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.helpButton = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			this.browseButton.Location = new System.Drawing.Point(386, 16);
			this.browseButton.Name = "browseButton";
			this.browseButton.Size = new System.Drawing.Size(104, 23);
			this.browseButton.TabIndex = 2;
			this.browseButton.Text = "Browse...";
			this.browseButton.Click += new System.EventHandler(this.browseButton_click);
			this.fileNameList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.fileNameList.Location = new System.Drawing.Point(130, 16);
			this.fileNameList.Name = "fileNameList";
			this.fileNameList.Size = new System.Drawing.Size(248, 21);
			this.fileNameList.TabIndex = 1;
			this.fileNameList.SelectedIndexChanged += new System.EventHandler(this.fileNameList_SelectedIndexChanged);
			this.getSourceButton.Checked = true;
			this.getSourceButton.Location = new System.Drawing.Point(14, 16);
			this.getSourceButton.Name = "getSourceButton";
			this.getSourceButton.Size = new System.Drawing.Size(106, 23);
			this.getSourceButton.TabIndex = 0;
			this.getSourceButton.TabStop = true;
			this.getSourceButton.Text = "Get source from";
			this.groupBox1.Controls.Add(this.label3);
			this.groupBox1.Controls.Add(this.edit2);
			this.groupBox1.Controls.Add(this.integralsList);
			this.groupBox1.Controls.Add(this.label1);
			this.groupBox1.Location = new System.Drawing.Point(6, 18);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(496, 76);
			this.groupBox1.TabIndex = 3;
			this.groupBox1.TabStop = false;
			this.label3.Location = new System.Drawing.Point(418, 42);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(26, 14);
			this.label3.TabIndex = 3;
			this.label3.Text = "Unit";
			this.edit2.BackColor = System.Drawing.SystemColors.Control;
			this.edit2.Location = new System.Drawing.Point(444, 38);
			this.edit2.Name = "edit2";
			this.edit2.ReadOnly = true;
			this.edit2.Size = new System.Drawing.Size(38, 20);
			this.edit2.TabIndex = 2;
			this.edit2.Text = "J";
			this.integralsList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.integralsList.Location = new System.Drawing.Point(124, 38);
			this.integralsList.Name = "integralsList";
			this.integralsList.Size = new System.Drawing.Size(288, 21);
			this.integralsList.TabIndex = 1;
			this.integralsList.SelectedIndexChanged += new System.EventHandler(this.integralsList_SelectedIndexChanged);
			this.label1.Location = new System.Drawing.Point(14, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(70, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Energy data";
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(268, 104);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 4;
			this.okButton.Text = "OK";
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(348, 104);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 5;
			this.cancelButton.Text = "Cancel";
			this.helpButton.Location = new System.Drawing.Point(426, 104);
			this.helpButton.Name = "helpButton";
			this.helpButton.Size = new System.Drawing.Size(75, 23);
			this.helpButton.TabIndex = 6;
			this.helpButton.Text = "Help";
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(506, 137);
			this.Controls.Add(this.helpButton);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.browseButton);
			this.Controls.Add(this.getSourceButton);
			this.Controls.Add(this.fileNameList);
			this.Controls.Add(this.groupBox1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.HelpButton = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "GetDilutionDataForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Get Dilution Data";
			this.groupBox1.ResumeLayout(false);
			this.groupBox1.PerformLayout();
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Determines whether the current input is valid
		/// </summary>
		private bool IsSelectionValid
		{
			get
			{
				if(m_resultsDocuments == null)
				{
					return false;
				}

				if(integralsList.SelectedIndex < 0)
				{
					return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Updates the state of the OK button
		/// </summary>
		private void UpdateButtons()
		{
			// OK is enabled only when a document list exists and an integral column is selected.
			bool enableOKButton = IsSelectionValid;
			
			okButton.Enabled = enableOKButton;
		}


		/// <summary>
		/// Update the currently available results document sources
		/// </summary>
		private void UpdateResultsSources() 
		{
			using( GaltaVan.LabAssistant.UI.UpdateHandle updater = m_updateState.BeginUpdate() )
			{
				GaltaVan.Documents.IDocument[] allDocs = GaltaVan.Documents.DocumentManager.Documents;

				List<GaltaVan.LabAssistant.Results.ResultsDocument> newResultsDocuments = new List<ResultsDocument>();
				List<string> newResultsDocumentNames = new List<string>();

				// Stays -1 when the chosen document is not among the open ones, which leaves the
				// combo box without a selection.
				int selectedResultsDocument = -1;
				for(int i = 0; i < allDocs.Length; i++) 
				{
					GaltaVan.LabAssistant.Results.ResultsDocument resultsDoc = allDocs[i] as GaltaVan.LabAssistant.Results.ResultsDocument;

					if( resultsDoc != null ) 
					{
						if( resultsDoc == m_chosenResultsDoc ) 
						{
							// The count before Add is the index the document is about to get.
							selectedResultsDocument = newResultsDocuments.Count;
						}

						newResultsDocumentNames.Add( resultsDoc.Name );

						newResultsDocuments.Add( resultsDoc );
					}
				}
				fileNameList.Items.Clear();
				m_resultsDocuments = newResultsDocuments.ToArray();
				fileNameList.Items.AddRange( newResultsDocumentNames.ToArray() );
				// Runs inside the update scope, so the SelectedIndexChanged it raises is ignored.
				fileNameList.SelectedIndex = selectedResultsDocument;

				UpdateButtons();
			}
		}

		private static string combineKeys(String baseKey, String key) 
		{
			// Examples: ("", "b") gives "b", ("a", null) gives "a", and ("a", "b") gives "a.b".
			if(baseKey == null || baseKey.Length == 0) 
			{
				return key;
			} 
			else if(key == null) 
			{
				return baseKey;
			} 
			else {
				return baseKey + '.' + key;
			}
		}
		
		/**
		 * Chooses the data source based on the name of the source file and the alternative
		 * to change the current data set reference.
		 */
		private void SelectSource(ResultsDocument resultsDoc) 
		{
			m_chosenResultsDoc = resultsDoc;

			// Rebuilding after setting m_chosenResultsDoc lets the file list show this document as
			// selected, even one just opened by browsing.
			UpdateResultsSources();

			currentDataSet = resultsDoc.RootData;

			//
			// select top integral column as the data source

			integralColumns = GetBindingDataForm.FindIntegralColumns(currentDataSet);

			integralsList.Items.Clear();
			for(int i = 0; i < integralColumns.Length; i++) 
			{
				// Each item reads as the localized table path followed by the column's localized
				// name in brackets.
				integralsList.Items.Add(
					currentDataSet.getLocalizedPath(integralColumns[i].Path) + " ["
					+ currentDataSet.getTable(integralColumns[i].Path).getLocalizedName(integralColumns[i].ColumnName) + "]");
			}
			// Selects the first integral column, or none when the document has none.
			integralsList.SelectedIndex = integralColumns.Length > 0 ? 0 : -1;
		}

		private void browseButton_click(Object source, EventArgs e) 
		{
			try
			{
				// Show OpenFileDialog.
				GaltaVan.Documents.IDocument chosenDocument = GaltaVan.LabAssistant.UI.BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument( this, new Type[] { typeof(ResultsDocument) }, "ResultsBrowser" );

				// Anything other than a results document, including null from a cancelled browse,
				// clears the current source.
				if(chosenDocument != null && chosenDocument is ResultsDocument) 
				{
					ResultsDocument resultsDoc = (ResultsDocument)chosenDocument;

					SelectSource(resultsDoc);
				} 
				else 
				{
					currentDataSet = null;
					m_chosenResultsDoc = null;
					integralsList.Items.Clear();
				}
	
				// Rebuilds the list so it shows a newly opened document or the cleared choice.
				UpdateResultsSources();
			} 
			catch (GaltaVan.DataSets.DataSetException ex)
			{
				GaltaVan.Util.Unexpected.exception(ex);
			}
		}

		private void fileNameList_SelectedIndexChanged(object sender, EventArgs e)
		{
			if(m_updateState.IsUpdating)
			{
				return;
			}

			int selectedIndex = fileNameList.SelectedIndex;
			// The index maps into m_resultsDocuments because both were filled in the same order.
			ResultsDocument resultsDoc = m_resultsDocuments[selectedIndex];

			SelectSource(resultsDoc);

			UpdateButtons();
		}

		private void integralsList_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateButtons();
		}

		/// <summary>
		/// Get the dilution energies. Returns null if something fails.
		/// </summary>
		/// <returns>The dilution energies. Returns null if something fails.</returns>
		public double[] getDilutionEnergies() 
		{
			if (currentDataSet == null) 
			{
				return null;
			}
			
			// The data set stays locked while the energies are read; the finally block releases it
			// on every path, including the early return.
			AcquiredLock acq = currentDataSet.Lock();
			try
			{
				try
				{
					int selectedIntegral = integralsList.SelectedIndex;

					if(selectedIntegral >= 0)
					{
						IntervalData[] dataArr = GetBindingDataForm.ExtractEnergies(currentDataSet, integralColumns[selectedIntegral]);

						double[] energies = new double[dataArr.Length];
						// One energy per extracted interval, in the order ExtractEnergies returns
						// them.
						for(int i = 0; i < dataArr.Length; i++) 
						{
							energies[i] = dataArr[i].value;
						}

						Debug.Assert(dataArr.Length > 0);

						return energies;
					}
				}
				catch(DataSetException)
				{}
			}
			finally
			{
				acq.Unlock();
			}

			// Reached when no integral is selected or when a DataSetException was swallowed above.
			return null;
		}

		/**
		 * Gets the resource handle for the chosen source.
		 * @return The resource handle.
		 */
		public GaltaVan.Documents.AbstractFile getSourceFile() 
		{
			// Null when no document has been chosen or the last browse cleared the choice.
			if(m_chosenResultsDoc != null) 
			{
				return m_chosenResultsDoc.File;
			} 
			else 
			{
				return null;
			}
		}
	}
}
}
