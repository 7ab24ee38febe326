/*
 * Runs a modal dialog for choosing where a table of data goes: an open results document or a new
 * one, and an existing table in its "dataSeries" data set or a new named one. The choice lives in
 * the m_chosen* and m_nameNewTable fields. Each user action sets those fields and then calls
 * UpdateResultsCombo, which rebuilds the results list and then calls UpdateTableCombo to rebuild
 * the table list from the same state. Nothing is created while the dialog is open. Reading
 * DestinationTable or GetDestinationTable afterwards calls AcquireChosenTable, which creates any
 * new document or table and caches the result in m_finalTable.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Documents;

namespace GaltaVan.LabAssistant.Results {
	public class AddToTableForm : Form {
		private System.ComponentModel.IContainer components;
		private ComboBox resultsCombo;
		private Label label1;
		private Button buttonNewResults;
		private Label label2;
		private ComboBox tableCombo;
		private Button buttonNewTable;
		private Button cancelButton;
		private Button okButton;

		/// <summary>
		/// Optional filter on candidate tables; when null, every named table under "dataSeries"
		/// qualifies.
		/// </summary>
		readonly GaltaVan.LabAssistant.DataSets.TableAcceptor m_tableAcceptor;
		readonly GaltaVan.DataSets.TableValue defaultDestination;
		ResultsDocument m_chosenResultsDoc;
		/// <summary>
		/// True when the trailing "New" results entry is chosen; m_chosenResultsDoc is then null.
		/// </summary>
		bool m_chosenResultsNew;
		/// <summary>
		/// Matches the leading resultsCombo items one for one; an index equal to its Length is the
		/// "New" entry.
		/// </summary>
		ResultsDocument[] m_resultsDocuments;
		GaltaVan.DataSets.TableValue m_chosenTable;
		/// <summary>
		/// Localized name of a table still to be created, or null when an existing table or nothing
		/// is chosen.
		/// </summary>
		string m_nameNewTable;
		/// <summary>
		/// Matches the leading tableCombo items; an index past its end is the pending new table.
		/// </summary>
		GaltaVan.DataSets.TableValue[] m_candidateTables;
		
		/// <summary>
		/// Set once by AcquireChosenTable; later reads return this same instance.
		/// </summary>
		GaltaVan.DataSets.TableValue m_finalTable;

		protected override void Dispose(bool disposing) {
			if(disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.resultsCombo = new ComboBox();
			this.label1 = new Label();
			this.buttonNewResults = new Button();
			this.label2 = new Label();
			this.tableCombo = new ComboBox();
			this.buttonNewTable = new Button();
			this.cancelButton = new Button();
			this.okButton = new Button();
			this.SuspendLayout();
			//
			// resultsCombo
			//
			this.resultsCombo.DropDownStyle = ComboBoxStyle.DropDownList;
			this.resultsCombo.Location = new System.Drawing.Point(127, 12);
			this.resultsCombo.Name = "resultsCombo";
			this.resultsCombo.Size = new System.Drawing.Size(248, 21);
			this.resultsCombo.TabIndex = 3;
			this.resultsCombo.SelectedIndexChanged += new System.EventHandler(this.resultsCombo_SelectedIndexChanged);
			//
			// label1
			//
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(12, 15);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(95, 13);
			this.label1.TabIndex = 4;
			this.label1.Text = "Results document:";
			//
			// buttonNewResults
			//
			this.buttonNewResults.Location = new System.Drawing.Point(381, 10);
			this.buttonNewResults.Name = "buttonNewResults";
			this.buttonNewResults.Size = new System.Drawing.Size(75, 23);
			this.buttonNewResults.TabIndex = 5;
			this.buttonNewResults.Text = "New";
			this.buttonNewResults.UseVisualStyleBackColor = true;
			this.buttonNewResults.Click += new System.EventHandler(this.buttonNewResults_Click);
			//
			// label2
			//
			this.label2.AutoSize = true;
			this.label2.Location = new System.Drawing.Point(12, 48);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(37, 13);
			this.label2.TabIndex = 6;
			this.label2.Text = "Table:";
			//
			// tableCombo
			//
			this.tableCombo.DropDownStyle = ComboBoxStyle.DropDownList;
			this.tableCombo.Location = new System.Drawing.Point(127, 45);
			this.tableCombo.Name = "tableCombo";
			this.tableCombo.Size = new System.Drawing.Size(248, 21);
			this.tableCombo.TabIndex = 7;
			this.tableCombo.SelectedIndexChanged += new System.EventHandler(this.tableCombo_SelectedIndexChanged);
			//
			// buttonNewTable
			//
			this.buttonNewTable.Location = new System.Drawing.Point(381, 43);
			this.buttonNewTable.Name = "buttonNewTable";
			this.buttonNewTable.Size = new System.Drawing.Size(75, 23);
			this.buttonNewTable.TabIndex = 8;
			this.buttonNewTable.Text = "New...";
			this.buttonNewTable.UseVisualStyleBackColor = true;
			this.buttonNewTable.Click += new System.EventHandler(this.buttonNewTable_Click);
			//
			// cancelButton
			//
			this.cancelButton.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(381, 87);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			this.cancelButton.TabIndex = 10;
			this.cancelButton.Text = "Cancel";
			//
			// okButton
			//
			this.okButton.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(301, 87);
			this.okButton.Name = "okButton";
			this.okButton.Size = new System.Drawing.Size(75, 23);
			this.okButton.TabIndex = 9;
			this.okButton.Text = "OK";
			//
			// AddToTableForm
			//
			this.AcceptButton = this.okButton;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(468, 122);
			this.Controls.Add(this.cancelButton);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.buttonNewTable);
			this.Controls.Add(this.tableCombo);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.buttonNewResults);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.resultsCombo);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AddToTableForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Add to table";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// The selection handlers do nothing while IsUpdating holds, so the SelectedIndex
		/// assignments made inside a BeginUpdate block do not re-enter them.
		/// </summary>
		UpdatingState m_updateState = new UpdatingState();

		/// <summary>
		/// UpdateResultsCombo must run before SelectTable, because SelectTable searches
		/// m_resultsDocuments, which that call fills.
		/// </summary>
		public AddToTableForm(GaltaVan.LabAssistant.DataSets.TableAcceptor tableAcceptor, GaltaVan.DataSets.TableValue defaultDestination) {
			m_tableAcceptor = tableAcceptor;
			InitializeComponent();
			UpdateResultsCombo();
			if (defaultDestination != null)
				SelectTable(defaultDestination);
		}

		private void UpdateButtons() {
			// OK needs both a results entry and a table entry, and the table list stays disabled
			// until a results entry is chosen.
			okButton.Enabled = resultsCombo.SelectedIndex >= 0 && tableCombo.SelectedIndex >= 0;
			tableCombo.Enabled = resultsCombo.SelectedIndex >= 0;
		}

		/// <summary>
		/// Returns keys rather than tables: named TableValues directly under RootData's
		/// "dataSeries" that pass the acceptor, or an empty array when either level is missing.
		/// </summary>
		private string[] GetCandidateDestinationTables(ResultsDocument resDoc) {
			GaltaVan.DataSets.DataSet rd = resDoc.RootData;
			if (rd == null) {
				return new string[0];
			}
			GaltaVan.DataSets.DataSet ds = rd.getValueWeak("dataSeries") as GaltaVan.DataSets.DataSet;
			if (ds == null) {
				return new string[0];
			}
			List<string> keys = new List<string>();
			foreach(string key in ds.getKeys()) {
				GaltaVan.DataSets.TableValue table = ds.getValueWeak(key) as GaltaVan.DataSets.TableValue;
				if (table != null && ds.getLocalizedName(key) != null) {
					if (m_tableAcceptor == null || m_tableAcceptor(table)) {
						keys.Add(key);
					}
				}
			}
			return keys.ToArray();
		}

		private void UpdateTableCombo() {
			using (UpdateHandle uh = m_updateState.BeginUpdate()) {
				List<GaltaVan.DataSets.TableValue> cand = new List<GaltaVan.DataSets.TableValue>();
				List<string> items = new List<string>();
				int selIndex = -1;

				// A new document has no tables yet, so the list offers one preselected entry: the
				// entered name or "New table", the same fallback that AcquireChosenTable uses.
				if (m_chosenResultsNew) {
					if (m_nameNewTable == null) {
						items.Add("New table");
					} else {
						items.Add(m_nameNewTable);
					}
					selIndex = 0;
				} else if (m_chosenResultsDoc != null) {
					string[] dests = GetCandidateDestinationTables(m_chosenResultsDoc);
					if (dests.Length > 0) {
						GaltaVan.DataSets.DataSet ds = m_chosenResultsDoc.RootData.getDataSet("dataSeries");
						for (int di = 0; di < dests.Length; ++di) {
							string dest = dests[di];
							GaltaVan.DataSets.TableValue table = ds.getTable(dest);
							string locName = ds.getLocalizedName(dest);
							if (locName != null) {
								// The reference comparison keeps the earlier selection when the
								// list is rebuilt.
								if (table == m_chosenTable) {
									selIndex = cand.Count;
								}
								items.Add(locName);
								cand.Add(table);
							}
						}
					}
					// A pending new table goes after the existing ones and takes the selection, so
					// its index equals m_candidateTables.Length, which the handler reads as "new".
					if (m_nameNewTable != null) {
						selIndex = items.Count;
						items.Add(m_nameNewTable);
					}
				}

				tableCombo.Items.Clear();
				m_candidateTables = cand.ToArray();
				tableCombo.Items.AddRange(items.ToArray());
				// When nothing matched, selIndex stays -1 and the combo shows no selection.
				tableCombo.SelectedIndex = selIndex;

				UpdateButtons();
			}
		}

		private void UpdateResultsCombo() {
			using (UpdateHandle uh = m_updateState.BeginUpdate()) {
				GaltaVan.Documents.IDocument[] docs = DocumentManager.Documents;
				List<ResultsDocument> resultsDocList = new List<ResultsDocument>();
				List<string> items = new List<string>();
				int selIndex = -1;
				for (int di = 0; di < docs.Length; ++di) {
					ResultsDocument doc = docs[di] as ResultsDocument;
					if (doc != null) {
						List<string> cols = new List<string>();
						// A document is offered only if no named table anywhere in it has a
						// "temperature" column; for example, a dataSeries table keyed
						// "temperature" makes cols.Count 1 and the document is skipped.
						FindColumns(doc.RootData, null, cols, "temperature");
						if (cols.Count == 0) {
							if (doc == m_chosenResultsDoc) {
								selIndex = resultsDocList.Count;
							}
							items.Add(doc.Name);
							resultsDocList.Add(doc);
						}
					}
				}
				if (m_chosenResultsNew) {
					// The "New" entry is always last, at index resultsDocList.Count.
					selIndex = resultsDocList.Count;
					items.Add("New");
				}

				resultsCombo.Items.Clear();
				m_resultsDocuments = resultsDocList.ToArray();
				resultsCombo.Items.AddRange(items.ToArray());
				resultsCombo.SelectedIndex = selIndex;

				// The table list is rebuilt inside the same update block, so it follows the new
				// results selection.
				UpdateTableCombo();
			}
		}

		/// <summary>
		/// Walks named values recursively and adds each column key of a table that equals
		/// colNameSearch. A DataSetException ends the walk silently, keeping whatever was found
		/// before it.
		/// </summary>
		private void FindColumns(GaltaVan.DataSets.DataSet dataSet, string baseKey, List<string> columns, string colNameSearch) {
			try {
				GaltaVan.DataSets.KeyEnumerator ke = dataSet.enumerateKeys();
				while (ke.hasMoreKeys()) {
					string key = ke.nextKey();
					// Only search among "public" values, i.e. those having a localized name
					if (dataSet.getLocalizedName(key) != null) {
						GaltaVan.DataSets.Value val = dataSet.getValue(key);

						if (val.getType().Type == GaltaVan.DataSets.DataType.TABLE) {
							GaltaVan.DataSets.TableValue tv = (GaltaVan.DataSets.TableValue)val;
							GaltaVan.LabAssistant.DataSets.TableSectionsValue.tableHasSections(tv);
							GaltaVan.DataSets.KeyEnumerator tke = tv.enumerateKeys();
							while (tke.hasMoreKeys()) {
								string tkey = tke.nextKey();
								if (tkey == colNameSearch) {
									columns.Add(tkey);
								}
							}
						} else if (val.getType().Type == GaltaVan.DataSets.DataType.DATASET) {
							FindColumns((GaltaVan.DataSets.DataSet)val, CombineKeys(baseKey, key), columns, colNameSearch);
						}
					}
				}
			} catch (GaltaVan.DataSets.DataSetException) {
			}
		}

		/// <summary>
		/// For example, ("a","b") gives "a.b", (null,"b") gives "b" and ("a",null) gives "a".
		/// </summary>
		private static string CombineKeys(string baseKey, string key) {
			if (baseKey == null || baseKey.Length == 0) {
				return key;
			}
			if (key == null) {
				return baseKey;
			}
			return baseKey + '.' + key;
		}

		/// <summary>
		/// Looks for the document whose "dataSeries" holds this exact table instance, records both
		/// and rebuilds the lists; returns false with the state unchanged when no document holds
		/// it.
		/// </summary>
		bool SelectTable(GaltaVan.DataSets.TableValue table) {
			for (int rdi = 0; rdi < m_resultsDocuments.Length; ++rdi) {
				ResultsDocument resDoc = m_resultsDocuments[rdi];
				GaltaVan.DataSets.DataSet ds = resDoc.RootData.getDataSet("dataSeries");
				string[] dests = GetCandidateDestinationTables(resDoc);
				foreach (string dest in dests) {
					GaltaVan.DataSets.Value item = ds.getValueWeak(dest);
					if (item == table) {
						// Found it!
						m_chosenResultsDoc = resDoc;
						m_chosenTable = table;
						UpdateResultsCombo();
						return true;
					}
				}
			}
			return false;
		}

		private void tableCombo_SelectedIndexChanged(object sender, System.EventArgs e) {
			if (m_updateState.IsUpdating) {
				return;
			}
			try {
				int selIndex = tableCombo.SelectedIndex;
				// Index -1 clears both choices. An index past the candidates is the pending new
				// table, so m_nameNewTable is kept.
				if (selIndex < 0) {
					m_chosenTable = null;
					m_nameNewTable = null;
				} else if (selIndex >= m_candidateTables.Length) {
					m_chosenTable = null;
				} else {
					m_chosenTable = m_candidateTables[selIndex];
					m_nameNewTable = null;
				}
			} finally {
				// Rebuilding in finally keeps the combo in step with the state even if the branch
				// above throws.
				UpdateTableCombo();
			}
		}

		private void resultsCombo_SelectedIndexChanged(object sender, System.EventArgs e) {
			if (m_updateState.IsUpdating) {
				return;
			}
			try {
				int selIndex = resultsCombo.SelectedIndex;
				// Any change of the results entry drops the table choice and the pending table
				// name.
				m_chosenTable = null;
				m_nameNewTable = null;
				if (selIndex < 0) {
					m_chosenResultsDoc = null;
					m_chosenResultsNew = false;
				} else if (selIndex >= m_resultsDocuments.Length) {
					m_chosenResultsDoc = null;
					m_chosenResultsNew = true;
				} else {
					ResultsDocument resDoc = m_resultsDocuments[selIndex];
					m_chosenResultsDoc = resDoc;
					m_chosenResultsNew = false;
				}
			} finally {
				UpdateResultsCombo();
			}
		}

		private void buttonNewResults_Click(object sender, System.EventArgs e) {
			try {
				m_chosenResultsDoc = null;
				m_chosenResultsNew = true;
				m_chosenTable = null;
				m_nameNewTable = null;
			} finally {
				UpdateResultsCombo();
			}
		}

		/// <summary>
		/// Appends " 2", " 3" and so on until the name is unused; if "My named table" and "My named
		/// table 2" exist, it returns "My named table 3". With no existing document chosen, the
		/// base name is returned as is.
		/// </summary>
		private string GetUniqueLocalizedName(string baseName) {
			if (m_chosenResultsDoc == null) {
				return baseName;
			}
			GaltaVan.DataSets.DataSet ds = m_chosenResultsDoc.RootData.getDataSet("dataSeries");
			string[] keys = GetCandidateDestinationTables(m_chosenResultsDoc);
			Dictionary<string, bool> locNames = new Dictionary<string, bool>();
			for (int i = 0; i < keys.Length; ++i) {
				string locName = ds.getLocalizedName(keys[i]);
				if (locName != null) {
					locNames[locName] = true;
				}
			}
			int c = 1;
			while (true) {
				string name = c > 1 ? baseName + " " + c : baseName;
				if (!locNames.ContainsKey(name)) {
					return name;
				}
				++c;
			}
		}

		private void buttonNewTable_Click(object sender, System.EventArgs e) {
			string locName;
			using (TableNameForm f = new TableNameForm()) {
				f.LocalizedName = GetUniqueLocalizedName("My named table");
				// Cancel leaves the state untouched; OK records the name as a pending new table
				// and clears any existing table choice.
				if (f.ShowDialog(this) != DialogResult.OK) {
					return;
				}
				locName = f.LocalizedName;
			}
			m_chosenTable = null;
			m_nameNewTable = locName;
			UpdateResultsCombo();
		}

		/// <summary>
		/// Does nothing when a table is already resolved or no results entry was chosen. A time
		/// origin of 0 uses the ResultsDocument constructor without one. A new table gets a fresh
		/// key from the "table{0}" pattern, and a new document's form is shown only after the table
		/// has been added.
		/// </summary>
		private void AcquireChosenTable(double timeOrigin) {
			if (m_finalTable != null) {
				return;
			}
			ResultsDocument resDoc;
			bool newDoc = false;
			if (m_chosenResultsNew) {
				GaltaVan.DataSets.DataSet myRootData = new GaltaVan.DataSets.DataSet();
				myRootData.addDataSet(null,"dataSeries", LabAssistant.Core.LabAssistantResources.GetDefaultString("dataSeries"));
				if (timeOrigin == 0.0d) {
					resDoc = new ResultsDocument(myRootData);
				} else {
					resDoc = new ResultsDocument(myRootData, timeOrigin);
				}
				newDoc = true;
			} else if (m_chosenResultsDoc == null) {
				return;
			} else {
				resDoc = m_chosenResultsDoc;
			}
			GaltaVan.DataSets.DataSet rd = resDoc.RootData;
			GaltaVan.DataSets.DataSet ds = rd.getDataSet("dataSeries");
			if (m_chosenTable != null) {
				m_finalTable = m_chosenTable;
			} else {
				string locName = m_nameNewTable != null ? m_nameNewTable : "New table";
				string newKey = GaltaVan.LabAssistant.DataSets.DataSetUtil.FindUniqueKey("table{0}", ds);
				GaltaVan.DataSets.TableValue newTable = new GaltaVan.DataSets.TableValue();
				ds.addValue(newTable, newKey, locName);
				m_finalTable = newTable;
			}
			if (newDoc) {
				ResultsForm resForm = new ResultsForm(resDoc);
				BaseUIProvider.DocumentFormShower.ShowDocumentForm(resForm);
			}
		}

		/// <summary>
		/// Uses a time origin of 0 and yields null when no results entry was chosen.
		/// </summary>
		public GaltaVan.DataSets.TableValue DestinationTable {
			get {
				AcquireChosenTable(0.0d);
				return m_finalTable;
			}
		}

		public GaltaVan.DataSets.TableValue GetDestinationTable(double timeOrigin) {
			AcquireChosenTable(timeOrigin);
			return m_finalTable;
		}
	}

	public class StandardTableAcceptor {
		public StandardTableAcceptor(string[] keyRequiredColumns, bool allowColumnLessTables) {
		}
	}
}
