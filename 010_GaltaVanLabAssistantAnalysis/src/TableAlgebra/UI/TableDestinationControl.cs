/*
 * Lets the user pick which open results document, or a new one, receives a calculated table, and
 * under what display name, then adds the table to that document. The default document, the New
 * button and each OnShow rebuild the combo from DocumentManager.Documents. Each rebuild or combo
 * pick re-proposes a table name that is unique in the chosen document, unless the user has typed
 * their own. Commit then stores the table under the "dataSeries" data set with a fresh
 * "calculatedN" key, creating a results document when the New entry was chosen.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
    public class TableDestinationControl : UserControl, IDisplayStateListener
    {
        private static readonly string DefaultSuggestedName = "Calculated table";

        // Default results doc (selected initially)
        private ResultsDocument       m_defaultResultsDocument;

        // Destination results doc
        private ResultsDocument[]     m_destinationResultsDocuments;
        /// <summary>
        /// Chosen destination; null while the New entry is selected, in which case Commit creates a
        /// document.
        /// </summary>
        private ResultsDocument       m_chosenDestinationResultsDoc;
        /// <summary>
        /// When set, the rebuilt combo gets a trailing "New" entry, and that entry is selected.
        /// </summary>
        private bool                  m_chosenResultsNew;
        /// <summary>
        /// Once the user has picked a destination, rebuilds select m_chosenDestinationResultsDoc
        /// instead of the default document.
        /// </summary>
        private bool                  m_selectedDocManually;

        // Suggested name
        private string                m_suggestedTableName = DefaultSuggestedName;
        /// <summary>
        /// Last name this control proposed; text in the box that still equals it is treated as
        /// untouched and may be replaced.
        /// </summary>
        private string                m_prevSuggestedTableName;

        // Updating
        private readonly UpdatingState m_updateState = new UpdatingState();

        // Designer
        private IContainer            components;
        private Button                buttonNewResult;
        private TextBox               textBoxTableName;
        private Label                 labelTableName;
        private ComboBox              comboBoxDestinationResults;
        private Label                 label1;

        //
        // Construction
        //

        public TableDestinationControl()
        {
            InitializeComponent();
            // Runs before any default document is set, so no existing document is selected at
            // first.
            UpdateDestinationResultsCombo();
        }

        //
        // Public properties
        //

        public ResultsDocument DefaultResultsDocument
        {
            get { return m_defaultResultsDocument; }
            set
            {
                m_defaultResultsDocument = value;
                // Setting the default also makes it the current choice and cancels a pending New
                // selection.
                m_chosenDestinationResultsDoc = value;
                m_chosenResultsNew = false;
                UpdateDestinationResultsCombo();
            }
        }

        public string SuggestedTableName
        {
            get { return m_suggestedTableName; }
            set
            {
                if (value == null)
                {
                    // Null is rejected because the name is used as the base string for
                    // FindUniqueTableName.
                    throw new ArgumentException();
                }

                m_suggestedTableName = value;
                UpdateDestinationTableName();
            }
        }

        public string LocalizedTableName
        {
            get { return textBoxTableName.Text; }
        }

        public ResultsDocument DestinationDocument
        {
            get { return m_chosenDestinationResultsDoc; }
        }

        /// <summary>
        /// Builds a set of the localized names of all tables under "dataSeries"; the bool values
        /// are unused and only the keys matter.
        /// </summary>
        private Dictionary<string,bool> GetOccupiedTableNames(ResultsDocument resultsDoc)
        {
            Dictionary<string,bool> names = new Dictionary<string,bool>();

            if (resultsDoc != null)
            {
                DataSet doc = resultsDoc.RootData;

                try
                {
                    DataSet dataSeriesParent = doc.getDataSet( "dataSeries" );
                    string[] tablesKeys = dataSeriesParent.getKeys();
                    
                    for (int i=0; i<tablesKeys.Length; i++)
                    {
                        string localizedName = dataSeriesParent.getLocalizedName( tablesKeys[i] );
                        names[localizedName] = true;
                    }
                }
                catch (DataSetException) {}
            }

            return names;
        }

        /// <summary>
        /// The first try is the bare suggestion and later tries append a number starting at 2. With
        /// "Calculated table" and "Calculated table 2" taken, counter 0 and 1 fail and counter 2
        /// returns "Calculated table 3".
        /// </summary>
        private string FindUniqueTableName(ResultsDocument resultsDoc)
        {
            Dictionary<string,bool> occupiedNames = GetOccupiedTableNames(resultsDoc);

            int counter = 0;
            while (true)
            {
                string tryName = m_suggestedTableName;
                if (counter > 0)
                {
                    tryName = tryName + " " + (counter+1);
                }

                if (!occupiedNames.ContainsKey(tryName))
                {
                    return tryName;
                }

                counter++;
            }
        }

        private void UpdateDestinationTableName()
        {
            string newName          = FindUniqueTableName(m_chosenDestinationResultsDoc);
            bool   updateActualName = true;

            // On the very first call there is no previous proposal, so the box is always filled.
            if (m_prevSuggestedTableName != null)
            {
                string lastText = textBoxTableName.Text;
                // Any non-empty text that differs from the last proposal is a user edit and is
                // kept. For example, if the user typed "Ratios", switching documents leaves
                // "Ratios" in the box. An emptied box is refilled.
                if (lastText.Length > 0 && lastText != m_prevSuggestedTableName)
                {
                    updateActualName = false;
                }
            }

            // Recorded even when the box is not updated, so a later match is compared with the
            // newest proposal.
            m_prevSuggestedTableName = newName;

            if (updateActualName)
            {
                textBoxTableName.Text = newName;
            }
        }
        
        private void UpdateDestinationResultsCombo()
        {
            // The selection handler returns early while m_updateState.IsUpdating, and the combo is
            // changed inside this BeginUpdate block for that check.
            using (UpdateHandle handle = m_updateState.BeginUpdate())
            {
                // Collect all the destination documents
                ResultsDocument   chosenDoc = m_chosenDestinationResultsDoc;
                if (!m_selectedDocManually) chosenDoc = m_defaultResultsDocument;

                IDocument[]      docs     = DocumentManager.Documents;
                List<ResultsDocument> destDocs = new List<ResultsDocument>();
                List<string>     destNames   = new List<string>();
                // Stays -1 when the chosen document is not among the open results documents, which
                // leaves the combo with no selection.
                int              chosenIdx   = -1;

                for (int i=0; i<docs.Length; i++)
                {
                    // Only ResultsDocument instances are offered; other document types are
                    // skipped.
                    ResultsDocument scaleDoc = docs[i] as ResultsDocument;
                    if (scaleDoc != null)
                    {
                        if (scaleDoc == chosenDoc)
                        {
                            chosenIdx = destDocs.Count;
                        }

                        destNames.Add( scaleDoc.Name );
                        destDocs.Add( scaleDoc );
                    }
                }

                if (m_chosenResultsNew)
                {
                    // "New" always sits one past the last document, matching the handler's test of
                    // selIndex against the array length.
                    chosenIdx = destDocs.Count;
                    destNames.Add("New");
                }

                // Update the combo
                comboBoxDestinationResults.Items.Clear();
                // Kept parallel to the combo items, so combo index i maps to
                // m_destinationResultsDocuments[i] for all but the trailing "New".
                m_destinationResultsDocuments = destDocs.ToArray();
                comboBoxDestinationResults.Items.AddRange(destNames.ToArray());
                comboBoxDestinationResults.SelectedIndex = chosenIdx;
            }

            // Called after the update block, so the proposed name reflects the document now
            // selected.
            UpdateDestinationTableName();
        }

        private ResultsDocument CreateNewResultsDoc()
        {
            DataSet dataSeriesParent = new DataSet();
            // A new document is given an empty "dataSeries" set, the same layout Commit expects.
            dataSeriesParent.addDataSet(null, "dataSeries", "Data series");

            HeadedValue    resultsDocValue = new HeadedValue(dataSeriesParent);
            ResultsDocument resultsDoc      = new ResultsDocument(resultsDocValue);
            return resultsDoc;
        }

        /// <summary>
        /// Same walk as GetOccupiedTableNames, but this collects the internal keys instead of the
        /// displayed names.
        /// </summary>
        private Dictionary<string,bool> GetOccupiedTableKeys(ResultsDocument resultsDoc)
        {
            Dictionary<string,bool> keys = new Dictionary<string,bool>();

            if (resultsDoc != null)
            {
                DataSet doc = resultsDoc.RootData;

                try
                {
                    DataSet dataSeriesParent = doc.getDataSet( "dataSeries" );
                    string[] tablesKeys = dataSeriesParent.getKeys();
                    
                    for (int i=0; i<tablesKeys.Length; i++)
                    {
                        keys[tablesKeys[i]] = true;
                    }
                }
                catch (DataSetException) {}
            }

            return keys;
        }

        private string FindUniqueTableKey(ResultsDocument resultsDoc)
        {
            Dictionary<string,bool> occupiedkeys = GetOccupiedTableKeys(resultsDoc);

            int counter = 0;
            while (true)
            {
                // Keys run "calculated0", "calculated1", and so on, and the first one absent from
                // "dataSeries" is returned.
                string tryKey = "calculated" + counter;

                if (!occupiedkeys.ContainsKey(tryKey))
                {
                    return tryKey;
                }

                counter++;
            }            
        }

        public ResultsDocument Commit(TableValue table)
        {
            // Uses the text box contents as the table's display name.
            string           tableName = LocalizedTableName;
            ResultsDocument  resultsDoc = DestinationDocument;

            if (resultsDoc == null)
            {
                // A null destination means New was chosen. The created document reaches the caller
                // only as the return value.
                resultsDoc = CreateNewResultsDoc();
            }


            DataSet doc       = resultsDoc.RootData;
            // Existing documents may lack the "dataSeries" set, so it is added before tables are
            // looked up under it.
            if (!doc.exists("dataSeries"))
            {
                doc.addDataSet(null, "dataSeries", "Data series");
            }

            DataSet tablesParent     = doc.getDataSet("dataSeries");
            string  keyName          = FindUniqueTableKey(resultsDoc);            

            // Ensure plots have the proper localized name
            DataSet tableInfo = table.getInfo();
            if (tableInfo != null)
            {
                using (tableInfo.Lock(3))
                {
                    DataSet plotsSet = (DataSet)tableInfo.getValueWeak("plots");
                    if (plotsSet != null)
                    {
                        foreach (string plotKey in plotsSet.getKeys())
                        {
                            DataSet plotDataSet = plotsSet.getDataSet(plotKey);
                            // Each plot under the table's "plots" info is relabelled with the
                            // chosen table name.
                            plotsSet.setLocalizedName(plotKey, LocalizedTableName);
                            plotDataSet.HasDefinedString("localizedName");
                        }
                    }
                }
            }

            // The table is stored under the generated key with the chosen name as its localized
            // name.
            tablesParent.addValue(table, keyName, tableName);
            return resultsDoc;
        }

        #region event handlers

        private void comboBoxDestinationResults_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores selection changes caused by UpdateDestinationResultsCombo itself.
            if (m_updateState.IsUpdating) return;

            int selIndex = comboBoxDestinationResults.SelectedIndex;
            m_selectedDocManually = true;

            // An index past the document array can only be the trailing "New" entry.
            if (selIndex < m_destinationResultsDocuments.Length)
            {
                m_chosenDestinationResultsDoc = m_destinationResultsDocuments[selIndex];
                m_chosenResultsNew = false;
            }
            else
            {
                m_chosenDestinationResultsDoc = null;
                m_chosenResultsNew = true;
            }

            UpdateDestinationTableName();

        }


        private void buttonNewResult_Click(object sender, EventArgs e)
        {
            m_selectedDocManually = true;
            
            // Only sets the New choice; the rebuild below then adds and selects the "New" entry.
            m_chosenResultsNew = true;
            m_chosenDestinationResultsDoc  = null;

            UpdateDestinationResultsCombo();
        }


        #endregion

        #region IDisplayStateListener Members

        public void OnShow ()
        {
            // Rebuilds the list so it matches the documents open when the control is shown.
            UpdateDestinationResultsCombo();
        }

        public void OnHide ()
        {
        }

        #endregion

        #region Designer

        /// <summary>
        /// Standard designer disposal of the components container before the base class dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The combo is a DropDownList, so only listed entries can be chosen, and
        /// this is where both event handlers are attached.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonNewResult = new Button();
            this.textBoxTableName = new TextBox();
            this.labelTableName = new Label();
            this.comboBoxDestinationResults = new ComboBox();
            this.label1 = new Label();
            this.SuspendLayout();
            // 
            // buttonNewResult
            // 
            this.buttonNewResult.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.buttonNewResult.Location = new Point(609, 5);
            this.buttonNewResult.Name = "buttonNewResult";
            this.buttonNewResult.Size = new Size(75, 23);
            this.buttonNewResult.TabIndex = 9;
            this.buttonNewResult.Text = "New";
            this.buttonNewResult.UseVisualStyleBackColor = true;
            this.buttonNewResult.Click += new EventHandler(this.buttonNewResult_Click);
            // 
            // textBoxTableName
            // 
            this.textBoxTableName.Location = new Point(131, 33);
            this.textBoxTableName.Name = "textBoxTableName";
            this.textBoxTableName.Size = new Size(150, 20);
            this.textBoxTableName.TabIndex = 8;
            // 
            // labelTableName
            // 
            this.labelTableName.AutoSize = true;
            this.labelTableName.Location = new Point(12, 36);
            this.labelTableName.Name = "labelTableName";
            this.labelTableName.Size = new Size(66, 13);
            this.labelTableName.TabIndex = 7;
            this.labelTableName.Text = "Table name:";
            // 
            // comboBoxDestinationResults
            // 
            this.comboBoxDestinationResults.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.comboBoxDestinationResults.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboBoxDestinationResults.FormattingEnabled = true;
            this.comboBoxDestinationResults.Location = new Point(131, 6);
            this.comboBoxDestinationResults.Name = "comboBoxDestinationResults";
            this.comboBoxDestinationResults.Size = new Size(472, 21);
            this.comboBoxDestinationResults.TabIndex = 6;
            this.comboBoxDestinationResults.SelectedIndexChanged += new EventHandler(this.comboBoxDestinationResults_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new Size(96, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Destination results:";
            // 
            // TableDestinationControl
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.buttonNewResult);
            this.Controls.Add(this.textBoxTableName);
            this.Controls.Add(this.labelTableName);
            this.Controls.Add(this.comboBoxDestinationResults);
            this.Controls.Add(this.label1);
            this.Name = "TableDestinationControl";
            this.Size = new Size(694, 138);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
