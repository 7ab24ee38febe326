/*
 * Lets the user pick two results documents, choose a heatflow table column and a reference-side
 * column from each, enter each sample's mass, volume or amount, and run a balance calculation on a
 * worker thread. Each source has a SourceControls/Source pair at the same index (0 or 1); the
 * combo box items are kept parallel to the column arrays in Source, so a selected index maps
 * straight to a TableColumn. Selection-changed handlers update the matched reference, the sample
 * amount and the source-1-to-source-2 sync, then re-check the Calculate button and clear any shown
 * result. Calculate snapshots the inputs on the UI thread, runs Calculator on a background thread
 * behind a modal progress form, and posts the result back with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.UI;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.DataSets;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.DataSets;

namespace GaltaVan.LabAssistant.Analysis.Balance
{
	public class BalanceForm : Form
    {
        /// <summary>
        /// Sample quantity read from a results document, holding the number and its unit string as
        /// stored on the FloatValue ("g", "l" or "mol" for the fields this form creates).
        /// </summary>
        private struct QuantityAndUnit
        {
            internal readonly double Value;
            internal readonly string Unit;

            internal QuantityAndUnit(double value, string unit)
            {
                this.Value = value;
                this.Unit = unit;
            }
        }

        /// <summary>
        /// The controls belonging to one source; m_sourceControls[i] pairs with m_sources[i].
        /// </summary>
        class SourceControls
        {
            internal ComboBox fileNameList;
            internal ComboBox heatflowList;
            internal ComboBox referenceList;
            internal CheckBox showUnmatched;
        }

        /// <summary>
        /// Per-source state; the column arrays here are indexed by the matching combo box's
        /// SelectedIndex, so they must be replaced together with a SetList call.
        /// </summary>
        class Source
        {
            /// <summary>
            /// Editable volume/mass/amount fields shown in the source's sample-amount panel;
            /// exactly one of them carries the "active" info flag.
            /// </summary>
            internal DataSet m_dataAmount;

            /// <summary>
            /// Documents in the file combo, in item order: the source document first if it is not
            /// among the open documents, then every open results document.
            /// </summary>
            internal ResultsDocument[] m_extendedResultsDocuments;

            internal ResultsDocument m_sourceDocument;

            internal GaltaVan.Documents.AbstractFile m_sourceFile;

            /// <summary>
            /// Root data of the source document, or null when no document is set; null makes
            /// UpdateDataSeriesList empty all column lists.
            /// </summary>
            internal DataSet m_currentDataSet;

            /// <summary>Differential heatflow (also side A or B heatflow) columns.</summary>
            internal TableColumn[] m_heatflowColumns;

            /// <summary>
            /// Items of the heatflow combo: the differential columns of all matches, or every
            /// heatflow column when "show unmatched" is checked.
            /// </summary>
            internal TableColumn[] m_differentialColumns;

            /// <summary>
            /// Items of the reference combo: one reference column per match, or every heatflow
            /// column when "show unmatched" is checked.
            /// </summary>
            internal TableColumn[] m_referenceColumns;

            /// <summary>
            /// Reference/differential pairings found in the current dataset; null only while no
            /// dataset is loaded.
            /// </summary>
            internal TableMatch[] m_matches;

            /// <summary>
            /// True when the selected reference is the one matched to the selected differential
            /// column, or when neither list has a selection; lets DifferentialIndexChanged move the
            /// reference along with the heatflow selection.
            /// </summary>
            internal bool m_currentlyMatched;
        }

        /// <summary>
        /// A reference-side column and the differential columns whose table paths end with the same
        /// suffix as the reference's "SideB" suffix.
        /// </summary>
        class TableMatch
        {
            public readonly TableColumn ReferenceTable;
            public readonly TableColumn[] DifferentialTables;

            internal TableMatch(TableColumn referenceTable, TableColumn[] diffTables)
            {
                this.ReferenceTable = referenceTable;
                this.DifferentialTables = diffTables;
            }
        }

        /// <summary>
        /// Runs one calculation off the UI thread and serves as its abort flag; the progress form's
        /// cancel handler sets the flag, and the balance calculator reads it through ShouldAbort.
        /// </summary>
        class Calculator : IAbortQuerier
        {
            private readonly BalanceForm m_owner;
            private readonly SourceData m_sourceData;

            /// <summary>
            /// Written from the UI thread by Abort, read by the worker through ShouldAbort and by
            /// SetResults on the UI thread.
            /// </summary>
            private bool m_aborted;
            private BalanceCalculationResult m_result;

            internal Calculator(BalanceForm owner, SourceData sourceData)
            {
                this.m_owner = owner;
                this.m_sourceData = sourceData;
            }


            /// <summary>
            /// Runs on the UI thread through BeginInvoke; an aborted run leaves the form's result
            /// and the progress form untouched.
            /// </summary>
            private void SetResults()
            {
                if (!m_aborted)
                {
                    m_owner.SetCurrentResult(m_sourceData, m_result);
                    m_owner.m_optimizerForm.ForceClose();
                }
            }

            /// <summary>
            /// Worker-thread entry point: the calculation runs to completion or until it honours
            /// ShouldAbort, and only the result hand-off is marshalled back, because controls may
            /// only be touched from the UI thread.
            /// </summary>
            internal void Run()
            {
                m_result = m_owner.CalculateBalance(m_sourceData, this);

                m_owner.BeginInvoke(new ThreadStart(SetResults));
            }

            /// <summary>
            /// Event handler given to the progress form; it only raises the flag, so the worker
            /// keeps running until the calculation checks ShouldAbort.
            /// </summary>
            internal void Abort(object sender, EventArgs e)
            {
                m_aborted = true;
            }

            #region IAbortQuerier Members

            public bool ShouldAbort
            {
                get { return m_aborted; }
            }

            #endregion
        }

        /// <summary>
        /// Scopes programmatic combo updates; BeginUpdate returns a handle that is disposed at the
        /// end of each using block.
        /// </summary>
        private readonly UpdatingState m_updateState = new UpdatingState();
        /// <summary>
        /// Snapshot of open results documents taken in UpdateResultsCombos; starts empty so
        /// UpdateResultsCombo can run before any snapshot exists.
        /// </summary>
        private ResultsDocument[] m_resultsDocuments = new ResultsDocument[0];

		/// <summary>
		/// Binds the designer controls to the two per-source slots, builds the sample-amount
		/// editors, fills the file combos and puts the result area in its cleared state.
		/// </summary>
		public BalanceForm()
		{
            // Must run first because every following line reads controls it creates.
            InitializeComponent();

            m_sourceControls = new SourceControls[]
            {
                new SourceControls(),
                new SourceControls()
            };
            // Sources start with no document, so the column arrays stay null until
            // UpdateDataSeriesList first runs.
            m_sources = new Source[] { new Source(), new Source() };

            m_sourceControls[0].fileNameList = this.fileNameList1;
            m_sourceControls[0].heatflowList = this.heatflowList1;
            m_sourceControls[0].referenceList = this.referenceList1;
            m_sourceControls[0].showUnmatched = this.checkBoxShowUnmatched1;

            m_sourceControls[1].fileNameList = this.fileNameList2;
            m_sourceControls[1].heatflowList = this.heatflowList2;
            m_sourceControls[1].referenceList = this.referenceList2;
            m_sourceControls[1].showUnmatched = this.checkBoxShowUnmatched2;
            int labelWidth = heatflowList1.Left - heatflowLabel1.Left;

            m_sources[0].m_dataAmount = CreateSampleAmountEdit(panelSampleAmount1, labelWidth);
            m_sources[1].m_dataAmount = CreateSampleAmountEdit(panelSampleAmount2, labelWidth);

            // Both sources have no document here, so each file combo is filled with the open
            // results documents and left unselected.
            UpdateResultsCombos();

            UpdateCalculateButton();
            ClearCurrentResult();

            DisplayStateTracker.TrackForm(this);
		}

        #region DataSet stuff
        /// <summary>
        /// Records valueKeys as a group in the dataset's info under "mutuallyExclusiveValues" and
        /// flags only the value at indexActiveValue as active. Example: keys {volume, mass, amount}
        /// with index 1 give mass an "active" = true flag, and any "active" entry on volume or
        /// amount is removed.
        /// </summary>
        protected void AddMutuallyExclusiveValues(DataSet dataset,
            string[] valueKeys, int indexActiveValue)
        {
            DataSet infoDataset = dataset.createInfo();

            // Several groups can be registered on one dataset, so an existing vector is appended
            // to rather than replaced.
            VectorValue mutuallyExclusiveValues = (VectorValue)infoDataset.getValueWeak("mutuallyExclusiveValues");
            if (mutuallyExclusiveValues == null)
            {
                mutuallyExclusiveValues = new VectorValue();
                infoDataset.addValue(mutuallyExclusiveValues, "mutuallyExclusiveValues");
            }

            StringVectorValue valueKeyVector = new StringVectorValue(valueKeys);
            mutuallyExclusiveValues.Add(valueKeyVector);

            // Each key must already exist in the dataset, because getValue is called on every
            // entry.
            for (int i = 0; i < valueKeys.Length; i++)
            {
                Value valueToCheck = dataset.getValue(valueKeys[i]);

                if (i == indexActiveValue)
                {
                    DataSet infoDS = valueToCheck.createInfo();
                    infoDS.setBoolean("active", true);
                }
                else
                {
                    DataSet infoDS = valueToCheck.getInfo();
                    if (infoDS != null && infoDS.exists("active"))
                    {
                        infoDS.setBoolean("active", false);
                        infoDS.removeValue("active");
                    }
                }
            }
        }

        /// <summary>
        /// Adds an undefined float field and creates its info set only when there is something to
        /// store. Example: "amount" with Prefix.NONE and a null format gets no info set, while
        /// "mass" with Prefix.MILLI stores the prefix exponent under "defaultPrefix".
        /// </summary>
        private void AddLocalFloat(DataSet dataset, string key, string localizedName, string unit, Prefix defaultPrefix, string format)
        {
            FloatValue floatValue = dataset.setFloat(key, localizedName, DoubleEx.Undefined, unit);
            
            // Prefix.NONE is treated like an invalid prefix and writes nothing.
            if ((defaultPrefix.Valid && defaultPrefix != Prefix.NONE) || format != null)
            {
                DataSet infoSet = floatValue.createInfo();

                if (format != null)
                {
                    infoSet.setString("format", format);
                }

                if (defaultPrefix.Valid && defaultPrefix != Prefix.NONE)
                {
                    infoSet.setInteger("defaultPrefix", defaultPrefix.Exponent);
                }
            }
        }

        /// <summary>
        /// Builds a source's volume (l), mass (g) and amount (mol) fields, with mass active by
        /// default, and lays them out as editable controls in the given panel; the returned dataset
        /// is stored as Source.m_dataAmount.
        /// </summary>
        private DataSet CreateSampleAmountEdit(Panel panel, int widthLabel)
        {
            DataSet fields = new DataSet();
            AddLocalFloat(fields, "volume", "Volume", "l", Prefix.MILLI, null);
            AddLocalFloat(fields, "mass", "Mass", "g", Prefix.MILLI, null);
            AddLocalFloat(fields, "amount", "Amount", "mol", Prefix.NONE, null);
            // Any edit can change whether the source has a defined amount, so the Calculate button
            // is re-checked and any shown result is cleared.
            fields.ValueChanged.AddMainThread(new ValueChangedEventHandler(totalAmount_ValueChanged));
            // Index 1 selects "mass", so a new editor starts in mass mode and reports grams.
            AddMutuallyExclusiveValues(fields, new string[] { "volume", "mass", "amount" }, 1);

            // The layout object is not kept; Start builds the edit controls in the panel.
            new DataSetLayout(fields, panel)
            {
                ValueTransfer = ValueTransfer.EditAll,
                UseKeysForNames = true,
                LayoutAction = LayoutAction.OverwritePosition,
                IsReadonly = false,
                ZeroMargins = true,
            }.Start();

            return fields;
        }

        /// <summary>
        /// Finds the experiment's sample entry for the device a table belongs to: the device key is
        /// the longest key under "devices" that ends the table path, and the sample is
        /// experimentInfo.samples["sample" + deviceKey]. Any missing step, or any exception, yields
        /// null.
        /// </summary>
        private DataSet GetSampleInfo(Source source, TableColumn table)
        {
            try
            {
                string path = table.Path;
                ResultsDocument results = source.m_sourceDocument;

                DataSet root = results.RootData;

                DataSet devices = root.getValueWeak("devices") as DataSet;
                if (devices == null)
                {
                    return null;
                }

                string[] deviceKeys = devices.getKeys();
                string deviceKey = null;
                // Longest match wins so that a device key which ends another key is not chosen
                // when the longer key also fits. Example: path "x.Cal12" with keys "2" and "12"
                // picks "12".
                foreach (string deviceKeyToTest in deviceKeys)
                {
                    if (path.EndsWith(deviceKeyToTest))
                    {
                        if (deviceKey == null || deviceKeyToTest.Length > deviceKey.Length)
                        {
                            deviceKey = deviceKeyToTest;
                        }
                    }
                }

                if (deviceKey == null)
                {
                    return null;
                }

                DataSet experimentInfo = root.getValueWeak("experimentInfo") as DataSet;
                if (experimentInfo == null)
                {
                    return null;
                }

                DataSet samples = experimentInfo.getValueWeak("samples") as DataSet;
                if (samples == null)
                {
                    return null;
                }

                // Example: device key "A" is looked up as sample key "sampleA".
                string sampleKey = "sample" + deviceKey;
                if (!samples.exists(sampleKey))
                {
                    return null;
                }

                DataSet sample = samples.getDataSet(sampleKey);

                return sample;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the field's number and unit only if the field exists as a FloatValue, carries an
        /// "active" flag set to true and holds a defined value; any other case gives null.
        /// </summary>
        private QuantityAndUnit? GetIfActive(DataSet dataset, string path)
        {
            FloatValue floatValue = dataset.getValueWeak(path) as FloatValue;

            if (floatValue == null)
            {
                return null;
            }

            DataSet infoSet = floatValue.getInfo();

            if (infoSet == null)
            {
                return null;
            }

            if (!infoSet.exists("active"))
            {
                return null;
            }

            if (!infoSet.getRawBoolean("active"))
            {
                return null;
            }

            DoubleEx value = floatValue.Get();

            if (!value.Valid)
            {
                return null;
            }

            string unit = floatValue.Unit;
            return new QuantityAndUnit(value.Value, unit);
        }

        /// <summary>
        /// Reads the sample quantity stored in the results document for the device of the given
        /// table. Fields are tried in the order mass, volume, amount, and the first active one with
        /// a defined value is returned.
        /// </summary>
        private QuantityAndUnit? GetSourceAmount(Source source, TableColumn table)
        {
            DataSet sample = GetSampleInfo(source, table);

            if (sample == null)
            {
                return null;
            }

            QuantityAndUnit? value;
            value = null;

            value = GetIfActive(sample, "mass");
            if (value != null)
            {
                return value;
            }

            value = GetIfActive(sample, "volume");
            if (value != null)
            {
                return value;
            }

            value = GetIfActive(sample, "amount");
            if (value != null)
            {
                return value;
            }

            return null;
        }

        /// <summary>
        /// Depth-first walk that appends a TableColumn for each float column of each table
        /// reachable through keys with a localized name. A column qualifies when it has no unit
        /// string, when Unit.Create gives null for it, or when its unit derives from watts. baseKey
        /// builds the dotted path, e.g. "results" + "cal1" gives "results.cal1".
        /// </summary>
        private void FindHeatflowColumns(DataSet dataSet, string baseKey, List<TableColumn> columns)
        {
            try
            {
                KeyEnumerator iter = dataSet.enumerateKeys();
                while (iter.hasMoreKeys())
                {
                    string key = iter.nextKey();

                    // Keys without a localized name are skipped along with everything beneath
                    // them.
                    if (dataSet.getLocalizedName(key) != null)
                    {
                        Value value = dataSet.getValue(key);

                        if (value.getType().Type == DataType.TABLE)
                        {
                            TableValue table = (TableValue)value;
							TableSectionsValue.tableHasSections(table);
                            KeyEnumerator columnIter = table.enumerateKeys();
                            while (columnIter.hasMoreKeys())
                            {
                                string column = columnIter.nextKey();
                                if (table.getColumnType(column).Type == DataType.FLOAT)
                                {
                                    string unitName = table.getColumnUnit(column);
                                    Unit testValue = null;
                                    if (unitName != null)
                                    {
                                        testValue = Unit.Create(unitName);
                                    }
                                    // Columns whose unit cannot be identified are kept rather than
                                    // dropped.
                                    if (testValue == null || testValue.DerivedFrom(Unit.WATT))
                                    {
                                        columns.Add(new TableColumn(CombineKeys(baseKey, key), column));
                                    }
                                }
                            }
                        }
                        else if (value.getType().Type == DataType.DATASET)
                        {
                            // Nested datasets extend the path so that TableColumn.Path can later
                            // be resolved from the root dataset.
                            FindHeatflowColumns((DataSet)value, CombineKeys(baseKey, key), columns);
                        }
                    }
                }
            }
            catch (DataSetException e)
            {
                // The catch sits inside each recursive call, so a failure in one nested dataset
                // ends only that level; the caller's loop continues with its remaining keys.
                Unexpected.exception(e);
            }
        }

        /// <summary>
        /// Collects heatflow columns from the whole dataset under a read lock, keeping the tree
        /// stable during the walk; the result is in enumeration order.
        /// </summary>
        private TableColumn[] FindHeatflowColumns(DataSet dataSet)
        {
            List<TableColumn> columns = new List<TableColumn>();

            using (dataSet.Lock(LockType.READ))
            {
                FindHeatflowColumns(dataSet, "", columns);
            }

            return columns.ToArray();
        }

        /// <summary>
        /// Returns the last dotted segment, e.g. "a.b.HeatSideB1" gives "HeatSideB1"; a path
        /// without a dot is returned whole.
        /// </summary>
        private static string GetKeyFromPath(string path)
        {
            int dotIndex = path.LastIndexOf('.');
            if (dotIndex < 0)
            {
                return path;
            }

            return path.Substring(dotIndex + 1);
        }

        /// <summary>
        /// Gathers, for each column whose path contains "SideB", the text after the first "SideB".
        /// Example: "results.HeatflowSideB_1" gives "_1". A table with several qualifying columns
        /// contributes the same suffix more than once.
        /// </summary>
        private string[] FindReferenceSuffices(DataSet dataSet, TableColumn[] columns)
        {
            List<string> suffices = new List<string>();

            for (int i = 0; i < columns.Length; i++)
            {
                TableColumn column = columns[i];

                string path = column.Path;

                int indexSideB = path.IndexOf("SideB");

                if (indexSideB >= 0)
                {
                    // An empty string is added when "SideB" ends the path, and an empty suffix
                    // matches every path in FindSuffix.
                    suffices.Add(path.Substring(indexSideB + "SideB".Length));
                }
            }

            return suffices.ToArray();
        }

        /// <summary>
        /// Returns the index of the first suffix in list order that ends the path, not the longest
        /// one.
        /// </summary>
        private int? FindSuffix(string path, string[] suffices)
        {
            for (int i = 0; i < suffices.Length; i++)
            {
                if (path.EndsWith(suffices[i]))
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Pairs reference-side tables with differential tables that share a suffix. Example: paths
        /// "d.HeatSideB_1", "d.HeatSideA_1" and "d.Heat_1" share suffix "_1"; the first becomes the
        /// reference, the SideA table is ignored, and "d.Heat_1" becomes its differential. A suffix
        /// reached by more than one SideB column is recorded as a duplicate and gets no match.
        /// </summary>
        private TableMatch[] FindDiffAndRef(DataSet dataset, TableColumn[] columns)
        {
            Dictionary<string,TableColumn> referenceTables = new Dictionary<string,TableColumn>();
            Dictionary<string,List<TableColumn>> differentialTables = new Dictionary<string,List<TableColumn>>();

            Dictionary<string, bool> duplicateRefs = new Dictionary<string, bool>();

            string[] refSuffices = FindReferenceSuffices(dataset, columns);

            for (int i = 0; i < columns.Length; i++)
            {
                TableColumn column = columns[i];

                int? refSuffix = FindSuffix(column.Path, refSuffices);

                if (refSuffix != null)
                {
                    string refSuffixName = refSuffices[refSuffix.Value];

                    string key = GetKeyFromPath(column.Path);

                    // Only the last path segment decides the role, so "SideB" higher up in the
                    // path does not make a table a reference.
                    if (key.Contains("SideB"))
                    {
                        if (referenceTables.ContainsKey(refSuffixName))
                        {
                            duplicateRefs[refSuffixName] = true;
                        }
                        else
                        {
                            referenceTables[refSuffixName] = column;
                        }
                    }
                    else if (!key.Contains("SideA"))
                    {
                        if (!differentialTables.ContainsKey(refSuffixName))
                        {
                            differentialTables[refSuffixName] = new List<TableColumn>();
                        }
                        differentialTables[refSuffixName].Add(column);
                    }
                }
            }

            // The second pass walks the columns again so matches come out in the order their
            // suffixes first appear; processedDiffs keeps one match per suffix.
            Dictionary<string, bool> processedDiffs = new Dictionary<string, bool>();
            List<TableMatch> matches = new List<TableMatch>();
            for (int i = 0; i < columns.Length; i++)
            {
                TableColumn column = columns[i];

                int? refSuffix = FindSuffix(column.Path, refSuffices);

                if (refSuffix != null)
                {
                    string refSuffixName = refSuffices[refSuffix.Value];
                    
                    // A match needs exactly one reference and at least one differential column for
                    // the suffix.
                    if (!processedDiffs.ContainsKey(refSuffixName)
                        && !duplicateRefs.ContainsKey(refSuffixName)
                        && referenceTables.ContainsKey(refSuffixName)
                        && differentialTables.ContainsKey(refSuffixName))
                    {
                        TableColumn refTable = referenceTables[refSuffixName];
                        List<TableColumn> diffs = differentialTables[refSuffixName];
                        TableMatch match = new TableMatch(refTable, diffs.ToArray());
                        matches.Add(match);
                        processedDiffs[refSuffixName] = true;
                    }
                }
            }

            return matches.ToArray();
        }

        /// <summary>
        /// Returns the reference column of each match, in match order, giving one reference-list
        /// item per match.
        /// </summary>
        private TableColumn[] GetReferenceColumns(TableMatch[] matches)
        {
            List<TableColumn> columns = new List<TableColumn>();

            for (int i = 0; i < matches.Length; i++)
            {
                columns.Add(matches[i].ReferenceTable);
            }

            return columns.ToArray();
        }

        /// <summary>
        /// Flattens the differential columns of all matches, in match order, into the heatflow-list
        /// items.
        /// </summary>
        private TableColumn[] GetDifferentialColumns(TableMatch[] matches)
        {
            List<TableColumn> columns = new List<TableColumn>();

            for (int i = 0; i < matches.Length; i++)
            {
                TableColumn[] cols = matches[i].DifferentialTables;

                for (int j = 0; j < cols.Length; j++)
                {
                    columns.Add(cols[j]);
                }
            }

            return columns.ToArray();
        }

		/// <summary>
		/// Refills a combo with one item per column, shown as "localized table path [localized
		/// column name]", and restores the selection. A single item is always selected; otherwise
		/// the item equivalent to oldSelectedColumn is reselected, or nothing is. The combo is
		/// disabled when the list is empty.
		/// </summary>
		private void SetList(ComboBox box, DataSet dataSet, TableColumn[] columns, TableColumn oldSelectedColumn)
        {
            using (UpdateHandle handle = m_updateState.BeginUpdate())
            {
                box.Items.Clear();

                int newSelectedIndex = -1;
                for (int i = 0; i < columns.Length; i++)
                {
                    TableColumn column = columns[i];

                    // Item i must describe columns[i], because selections are mapped back through
                    // the Source arrays by index.
                    box.Items.Add(
                        dataSet.getLocalizedPath(column.Path)
                        + " ["
                        + dataSet.getTable(columns[i].Path).getLocalizedName(column.KeyColumn)
                        + "]"
                        );

                    if (oldSelectedColumn != null && AreColumnsEquivalent(column, oldSelectedColumn))
                    {
                        newSelectedIndex = i;
                    }
                }

                if (columns.Length == 1)
                {
                    box.SelectedIndex = 0;
                }
                else if (newSelectedIndex >= 0)
                {
                    box.SelectedIndex = newSelectedIndex;
                }
                else
                {
                    box.SelectedIndex = -1;
                }

                // An empty list leaves the combo disabled, so the user cannot select an index with
                // no column behind it.
                box.Enabled = columns.Length > 0;
            }
        }
        #endregion

        private SourceControls[] m_sourceControls;
        private Source[] m_sources;

        /// <summary>
        /// Rebuilds a source's column lists from its current dataset and refreshes both combos,
        /// trying to keep the previous selections, then recomputes the per-source and cross-source
        /// match flags.
        /// </summary>
        void UpdateDataSeriesList(int index)
        {
            SourceControls controls = m_sourceControls[index];
            Source source = m_sources[index];

            // The old selections must be read before the arrays are replaced, since they are
            // looked up by index in the current arrays.
            TableColumn oldSelectedDiffColumn = GetSelectedDifferentialColumn(index);
            TableColumn oldSelectedRefColumn = GetSelectedReferenceColumn(index);

            if (source.m_currentDataSet == null)
            {
                source.m_matches = null;
                source.m_heatflowColumns = new TableColumn[0];
                source.m_differentialColumns = new TableColumn[0];
                source.m_referenceColumns = new TableColumn[0];
            }
            else
            {
                source.m_heatflowColumns = FindHeatflowColumns(source.m_currentDataSet);
                source.m_matches = FindDiffAndRef(source.m_currentDataSet, source.m_heatflowColumns);
                // Unchecked shows only matched pairs; checked lets any heatflow column be picked
                // as either differential or reference.
                if (!controls.showUnmatched.Checked)
                {
                    source.m_differentialColumns = GetDifferentialColumns(source.m_matches);
                    source.m_referenceColumns = GetReferenceColumns(source.m_matches);
                }
                else
                {
                    source.m_differentialColumns = source.m_heatflowColumns;
                    source.m_referenceColumns = source.m_heatflowColumns;
                }
            }

            // The reference list is filled before the heatflow list, so handlers triggered by the
            // heatflow selection already see the new reference column array.
            SetList(controls.referenceList, source.m_currentDataSet, source.m_referenceColumns, oldSelectedRefColumn);
            SetList(controls.heatflowList, source.m_currentDataSet, source.m_differentialColumns, oldSelectedDiffColumn);

            UpdateMatch(index);
            UpdateSourceMatch();
        }

        /// <summary>
        /// Compares columns by path and key column, so columns of different documents with the same
        /// layout count as equivalent; two nulls are equivalent, one null is not.
        /// </summary>
        private static bool AreColumnsEquivalent(TableColumn op1, TableColumn op2)
        {
            if (op1 == null || op2 == null)
            {
                return (op1 == op2);
            }
            return op1.KeyColumn == op2.KeyColumn && op1.Path == op2.Path;
        }

        /// <summary>
        /// Makes doc the source at index, rebuilding its combos and column lists, and returns true
        /// only when a ResultsDocument was set. Passing the current document is a no-op returning
        /// false; null or any other document type clears the source and also returns false. With
        /// dontReplace, a source whose file combo already shows text is left alone.
        /// </summary>
        bool SetSourceDoc(int index, GaltaVan.Documents.IDocument doc, bool dontReplace)
        {
            SourceControls controls = m_sourceControls[index];
            Source source = m_sources[index];

            if (dontReplace && controls.fileNameList.Text.Length != 0)
            {
                return false;
            }
            // Setting the file combo's SelectedIndex inside UpdateResultsCombo fires
            // FileNameListSelectedIndexChanged with this same document; this check ends that
            // re-entry.
            if (source.m_sourceDocument == doc)
            {
                return false;
            }
            if (doc != null && doc is ResultsDocument)
            {
                ResultsDocument resultsDoc = (ResultsDocument)doc;
                source.m_sourceDocument = resultsDoc;
                source.m_sourceFile = resultsDoc.File;
                source.m_currentDataSet = resultsDoc.RootData;

                UpdateResultsCombo(index);
                UpdateDataSeriesList(index);

                // When source 2's selection was following source 1's, the newly loaded document
                // gets the column equivalent to source 1's heatflow selection, if it has one.
                if (index == 1 && m_currentInterSourceMatch)
                {
                    TableColumn source1Diff = GetSelectedDifferentialColumn(0);
                    TableColumn equivalentColumn = GetEquivalentColumn(source1Diff, source.m_differentialColumns);
                    if (equivalentColumn != null)
                    {
                        SetSelectedDifferentialColumn(1, equivalentColumn);
                    }
                }

                return true;
            }
            else
            {
                // m_sourceFile is left as it was.
                source.m_sourceDocument = null;
                source.m_currentDataSet = null;

                UpdateDataSeriesList(index);
                return false;
            }
        }

        /// <summary>
        /// Joins with a dot, e.g. ("a", "b") gives "a.b"; an empty or null base returns key, and a
        /// null key returns the base.
        /// </summary>
        private static string CombineKeys(string baseKey, string key)
        {
            if (baseKey == null || baseKey.Length == 0)
            {
                return key;
            }
            if (key == null)
            {
                return baseKey;
            }
            return baseKey + '.' + key;
        }

        /// <summary>
        /// Finds a document by reference equality and returns its position, or null when absent.
        /// </summary>
        private static int? GetIndexDocument(ResultsDocument resultsDoc, ResultsDocument[] documents)
        {
            for (int i = 0; i < documents.Length; i++)
            {
                if (documents[i] == resultsDoc)
                {
                    return i;
                }
            }
            return null;
        }

        private int? GetIndexDocument(ResultsDocument resultsDoc)
        {
            return GetIndexDocument(resultsDoc, m_resultsDocuments);
        }

        /// <summary>
        /// Refills one source's file combo and selects the source document. Example: open documents
        /// [A, B] with source document C not among them give items [C, A, B] with index 0 selected;
        /// with source document B they give [A, B] with index 1.
        /// </summary>
        private void UpdateResultsCombo(int index)
        {
            Source source = m_sources[index];
            SourceControls controls = m_sourceControls[index];

            ResultsDocument sourceDoc = source.m_sourceDocument;

            int? indexDoc = GetIndexDocument(sourceDoc);

            List<ResultsDocument> resultDocs = new List<ResultsDocument>();
            // A document opened through Browse but not in the open-documents snapshot is put
            // first, so the current selection stays listed.
            if (indexDoc == null && sourceDoc != null)
            {
                resultDocs.Add(sourceDoc);
            }
            resultDocs.AddRange(m_resultsDocuments);

            List<string> resultNames = new List<string>();
            for (int i = 0; i < resultDocs.Count; i++)
            {
                resultNames.Add(resultDocs[i].Name);
            }

            // The array is assigned before the items change, because the SelectedIndexChanged
            // handler fired below indexes into it.
            source.m_extendedResultsDocuments = resultDocs.ToArray();
            controls.fileNameList.Items.Clear();
            controls.fileNameList.Items.AddRange(resultNames.ToArray());

            int? i1 = GetIndexDocument(sourceDoc, resultDocs.ToArray());
            // No source document leaves the combo with no selection.
            controls.fileNameList.SelectedIndex = i1 != null ? i1.Value : -1;
        }

		/// <summary>
		/// Takes a fresh snapshot of the open ResultsDocuments from DocumentManager and rebuilds
		/// both file combos from it.
		/// </summary>
		void UpdateResultsCombos()
		{
            using (UpdateHandle handle = m_updateState.BeginUpdate())
            {

                GaltaVan.Documents.IDocument[] openDocuments = GaltaVan.Documents.DocumentManager.Documents;

                List<ResultsDocument> resultDocs = new List<ResultsDocument>();

                for (int i = 0; i < openDocuments.Length; i++)
                {
                    ResultsDocument resultDoc = openDocuments[i] as ResultsDocument;

                    if (resultDoc != null)
                    {
                        resultDocs.Add(resultDoc);
                    }
                }

                m_resultsDocuments = resultDocs.ToArray();

                for (int i = 0; i < 2; i++)
                {
                    UpdateResultsCombo(i);
                }
            }
		}

        /// <summary>
        /// Returns the sample-amount field whose "active" info flag is defined and true, or null if
        /// none is flagged.
        /// </summary>
        private FloatValue GetSampleAmountValue(int indexSource)
        {
            Source source = m_sources[indexSource];

            DataSet fields = source.m_dataAmount;
            string[] keys = fields.getKeys();

            for (int i = 0; i < keys.Length; i++)
            {
                FloatValue valueToCheck = (FloatValue)fields.getValue(keys[i]);
                DataSet infoDS = valueToCheck.getInfo();
                if (infoDS != null && infoDS.isDefined("active") && infoDS.getBoolean("active").Value)
                {
                    return valueToCheck;
                }
            }

            return null;
        }

        /// <summary>
        /// Null when no field is active or the active field holds no defined value.
        /// </summary>
        private double? GetSampleAmount(int indexSource)
        {
            FloatValue valueToCheck = GetSampleAmountValue(indexSource);

            if (valueToCheck == null)
            {
                return null;
            }
            return valueToCheck.Get().ToNullable();
        }

        private string GetSampleAmountUnit(int indexSource)
        {
            FloatValue valueToCheck = GetSampleAmountValue(indexSource);

            if (valueToCheck == null)
            {
                return null;
            }
            return valueToCheck.Unit;
        }

        /// <summary>
        /// Enables Calculate only when both sources have a document, a heatflow selection, a
        /// reference selection and a defined sample amount; any missing item on either source
        /// disables it.
        /// </summary>
        void UpdateCalculateButton()
        {
            bool enabled = true;

            for (int i = 0; i < 2; i++)
            {
                Source source = m_sources[i];
                SourceControls controls = m_sourceControls[i];

                if (source.m_sourceDocument == null)
                {
                    enabled = false;
                }
                if (controls.heatflowList.SelectedIndex < 0)
                {
                    enabled = false;
                }
                if (controls.referenceList.SelectedIndex < 0)
                {
                    enabled = false;
                }
                if (GetSampleAmount(i) == null)
                {
                    enabled = false;
                }
            }

            this.buttonCalculate.Enabled = enabled;
        }

        /// <summary>
        /// Runs on the main thread because the handler is registered with AddMainThread.
        /// </summary>
        private void totalAmount_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            UpdateCalculateButton();
            ClearCurrentResult();
        }

        private void BalanceForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Opens a results document through the browser dialog and makes it the source, replacing
        /// any current one; a null or non-results return clears the source.
        /// </summary>
        private void Browse(int indexSource)
        {
            try
            {
                GaltaVan.Documents.IDocument doc = BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(this, new Type[] { typeof(ResultsDocument) }, "ResultsBrowser");
                SetSourceDoc(indexSource, doc, false);
            }
            catch (DataSetException e)
            {
                Unexpected.exception(e);
            }
            UpdateCalculateButton();
        }

        private void buttonBrowse1_Click(object sender, EventArgs e)
        {
            Browse(0);
        }

        private void buttonBrowse2_Click(object sender, EventArgs e)
        {
            Browse(1);
        }

        /// <summary>
        /// Sets the source to the document at the selected combo position, or clears it when
        /// nothing is selected, then refreshes the button and clears the result.
        /// </summary>
        private void FileNameListSelectedIndexChanged(int indexSource)
        {
            Source source = m_sources[indexSource];
            SourceControls controls = m_sourceControls[indexSource];

            int selIndex = controls.fileNameList.SelectedIndex;
            ResultsDocument selDoc = null;

            if (selIndex >= 0)
            {
                // m_extendedResultsDocuments has the same order as the combo items, so the index
                // maps directly.
                selDoc = source.m_extendedResultsDocuments[selIndex];
            }

            SetSourceDoc(indexSource, selDoc, false);
            UpdateCalculateButton();
            ClearCurrentResult();
        }

        private void fileNameList1_SelectedIndexChanged(object sender, EventArgs e)
        {
            FileNameListSelectedIndexChanged(0);
        }

        private void fileNameList2_SelectedIndexChanged(object sender, EventArgs e)
        {
            FileNameListSelectedIndexChanged(1);
        }

        /// <summary>
        /// Toggling switches between matched-only and all heatflow columns, so both lists are
        /// rebuilt.
        /// </summary>
        private void ShowUnmatchedChanged(int indexSource)
        {
            UpdateDataSeriesList(indexSource);
            ClearCurrentResult();
        }

        private void checkBoxShowUnmatched1_CheckedChanged(object sender, EventArgs e)
        {
            ShowUnmatchedChanged(0);
        }

        private void checkBoxShowUnmatched2_CheckedChanged(object sender, EventArgs e)
        {
            ShowUnmatchedChanged(1);
        }

        /// <summary>
        /// Looks the column up with == in the given array and returns its index, or null if it is
        /// not there.
        /// </summary>
        private int? GetIndexColumn(TableColumn column, TableColumn[] columnList)
        {
            for (int i = 0; i < columnList.Length; i++)
            {
                if (columnList[i] == column)
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Selects the given column in the source's heatflow combo; a column not in
        /// m_differentialColumns, or null, clears the selection. Changing SelectedIndex fires that
        /// combo's handler.
        /// </summary>
        private void SetSelectedDifferentialColumn(int indexSource, TableColumn column)
        {
            Source source = m_sources[indexSource];

            int? selectedIndex = GetIndexColumn(column, source.m_differentialColumns);

            int index = selectedIndex != null ? selectedIndex.Value : -1;
            m_sourceControls[indexSource].heatflowList.SelectedIndex = index;
        }

        /// <summary>
        /// Maps the heatflow combo's selection back to its column; null when nothing is selected.
        /// </summary>
        private TableColumn GetSelectedDifferentialColumn(int indexSource)
        {
            int selectedIndex = m_sourceControls[indexSource].heatflowList.SelectedIndex;

            if (selectedIndex < 0)
            {
                return null;
            }

            return m_sources[indexSource].m_differentialColumns[selectedIndex];
        }

        private void SetSelectedReferenceColumn(int indexSource, TableColumn column)
        {
            Source source = m_sources[indexSource];

            int? selectedIndex = GetIndexColumn(column, source.m_referenceColumns);

            int index = selectedIndex != null ? selectedIndex.Value : -1;
            m_sourceControls[indexSource].referenceList.SelectedIndex = index;
        }

        private TableColumn GetSelectedReferenceColumn(int indexSource)
        {
            int selectedIndex = m_sourceControls[indexSource].referenceList.SelectedIndex;

            if (selectedIndex < 0)
            {
                return null;
            }

            return m_sources[indexSource].m_referenceColumns[selectedIndex];
        }

        /// <summary>
        /// Returns the entry of columns equivalent to column by path and key column, so the result
        /// is an object from the target array and can be passed to SetSelectedDifferentialColumn.
        /// </summary>
        private TableColumn GetEquivalentColumn(TableColumn column, TableColumn[] columns)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                if (AreColumnsEquivalent(columns[i], column))
                {
                    return columns[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the reference of the match that lists differentialColumn, compared with ==, or
        /// null when there are no matches or the column belongs to none.
        /// </summary>
        private TableColumn GetMatchedReference(int indexSource, TableColumn differentialColumn)
        {
            Source source = m_sources[indexSource];

            if (source.m_matches == null)
            {
                return null;
            }

            for (int i = 0; i < source.m_matches.Length; i++)
            {
                TableMatch match = source.m_matches[i];
                for (int j = 0; j < match.DifferentialTables.Length; j++)
                {
                    if (match.DifferentialTables[j] == differentialColumn)
                    {
                        return match.ReferenceTable;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Copies the sample quantity stored in the document for the selected heatflow column's
        /// device into the editable amount fields and makes the field with the same unit active.
        /// Example: a stored mass in "g" activates the "mass" field. Nothing changes if the
        /// document has no such quantity or no field uses its unit.
        /// </summary>
        private void UpdateAmount(int indexSource)
        {
            Source source = m_sources[indexSource];
            TableColumn diffColumn = GetSelectedDifferentialColumn(indexSource);

            QuantityAndUnit? paramValue = GetSourceAmount(source, diffColumn);

            if (paramValue == null)
            {
                return;
            }

            DataSet fields = source.m_dataAmount;
            string[] keys = fields.getKeys();
            string activeKey = null;

            // Fields are chosen by unit string, so the stored unit must match "l", "g" or "mol"
            // exactly.
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i];
                FloatValue valueToCheck = (FloatValue)fields.getValue(key);
                string unit = valueToCheck.Unit;
                if (unit == paramValue.Value.Unit)
                {
                    activeKey = key;
                    break;
                }
            }

            if (activeKey == null)
            {
                return;
            }

            // Flags and values are changed under one write lock so that a reader does not see the
            // flags half switched.
            using (AcquiredLock l = fields.Lock(LockType.WRITE))
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    string key = keys[i];
                    bool active = key == activeKey;

                    FloatValue valueToCheck = (FloatValue)fields.getValue(key);

                    if (active)
                    {
                        DataSet infoDS = valueToCheck.createInfo();
                        infoDS.setBoolean("active", true);
                    }
                    else
                    {
                        DataSet infoDS = valueToCheck.getInfo();
                        if (infoDS != null)
                        {
                            infoDS.removeValue("active");
                        }
                    }

                    valueToCheck.Set(paramValue.Value.Value);
                }
            }
        }

        /// <summary>
        /// Sets m_currentlyMatched for a source. Example: heatflow "d.Heat_1" with reference
        /// "d.HeatSideB_1" from the same match gives true; the same heatflow with another reference
        /// gives false.
        /// </summary>
        private void UpdateMatch(int indexSource)
        {
            Source source = m_sources[indexSource];
            SourceControls controls = m_sourceControls[indexSource];

            bool currentlyMatched = false;

            int selectedDiffIndex = controls.heatflowList.SelectedIndex;
            int selectedRefIndex = controls.referenceList.SelectedIndex;

            if (selectedDiffIndex >= 0 && selectedRefIndex >= 0)
            {
                TableColumn diffTable = source.m_differentialColumns[selectedDiffIndex];
                TableColumn refTable = source.m_referenceColumns[selectedRefIndex];

                TableColumn matchedRef = GetMatchedReference(indexSource, diffTable);

                // In show-unmatched mode a heatflow column outside every match gives a null
                // matched reference, so any selected reference makes this false.
                currentlyMatched = refTable == matchedRef;
            }
            else
            {
                // With only one of the two lists selected the source is not matched.
                currentlyMatched = (selectedDiffIndex < 0 && selectedRefIndex < 0);
            }
            source.m_currentlyMatched = currentlyMatched;
        }

        private bool m_currentInterSourceMatch;
        /// <summary>
        /// True when source 2 has no heatflow selection or has the column equivalent to source 1's;
        /// while true, source 1's heatflow changes are copied to source 2.
        /// </summary>
        private void UpdateSourceMatch()
        {
            TableColumn column1 = GetSelectedDifferentialColumn(0);
            TableColumn column2 = GetSelectedDifferentialColumn(1);

            bool match = false;

            if (column2 == null)
            {
                match = true;
            }
            else
            {
                match = AreColumnsEquivalent(column1, column2);
            }

            m_currentInterSourceMatch = match;
        }

        /// <summary>
        /// Handles a heatflow selection change: a matched source moves its reference to the one
        /// paired with the new column, the sample amount is loaded from the document, and source
        /// 1's change is copied to source 2 while they were in step.
        /// </summary>
        private void DifferentialIndexChanged(int indexSource)
        {
            Source source = m_sources[indexSource];

            if (source.m_matches != null)
            {
                // The flag still describes the previous pair at this point, so a reference the
                // user chose by hand is kept.
                if (source.m_currentlyMatched)
                {
                    TableColumn diffColumn = GetSelectedDifferentialColumn(indexSource);
                    TableColumn refColumn = GetMatchedReference(indexSource, diffColumn);

                    using (UpdateHandle handle = m_updateState.BeginUpdate())
                    {
                        SetSelectedReferenceColumn(indexSource, refColumn);
                    }
                }
            }

            UpdateAmount(indexSource);

            UpdateMatch(indexSource);

            // m_currentInterSourceMatch still reflects the state before this change, because
            // UpdateSourceMatch runs only afterwards.
            if (indexSource == 0 && m_currentInterSourceMatch)
            {
                for (int i = 1; i < m_sources.Length; i++)
                {
                    Source targetSource = m_sources[i];
                    if (targetSource.m_heatflowColumns != null)
                    {
                        TableColumn column = GetSelectedDifferentialColumn(indexSource);
                        TableColumn equivalentColumn = GetEquivalentColumn(column, targetSource.m_differentialColumns);
                        // A null result clears source 2's heatflow selection; the change fires
                        // source 2's handler, which runs this method for index 1.
                        SetSelectedDifferentialColumn(i, equivalentColumn);
                    }
                }
            }
            // Recomputed after propagation so it reflects the new selections of both sources.
            UpdateSourceMatch();

            UpdateCalculateButton();
            ClearCurrentResult();
        }

        private void heatflowList1_SelectedIndexChanged(object sender, EventArgs e)
        {
            DifferentialIndexChanged(0);
        }

        private void heatflowList2_SelectedIndexChanged(object sender, EventArgs e)
        {
            DifferentialIndexChanged(1);
        }

        /// <summary>
        /// A manual reference change only updates the matched flag; the heatflow selection is left
        /// as is.
        /// </summary>
        private void ReferenceIndexChanged(int indexSource)
        {
            UpdateMatch(indexSource);

            UpdateCalculateButton();
            ClearCurrentResult();
        }

        private void referenceList1_SelectedIndexChanged(object sender, EventArgs e)
        {
            ReferenceIndexChanged(0);
        }

        private void referenceList2_SelectedIndexChanged(object sender, EventArgs e)
        {
            ReferenceIndexChanged(1);
        }

        /// <summary>
        /// Both sources' active sample-amount fields must report the same unit string. Example:
        /// mass ("g") against volume ("l") shows the message and blocks the calculation.
        /// </summary>
        private bool ValidateInput()
        {
            if (GetSampleAmountUnit(0) != GetSampleAmountUnit(1))
            {
                MessageBox.Show("Units must match");
                return false;
            }

            return true;
        }

		/// <summary>
		/// Accepts the dialog; the caller can read the calculation through Result, and this button
		/// is enabled only while a result is shown.
		/// </summary>
		private void doneButton_Click(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
		}

        /// <summary>
        /// Builds one source's inputs from its current selections; an undefined sample amount
        /// becomes NaN.
        /// </summary>
        private SingleSourceData GetSingleSourceData(int index)
        {
            Source ress = m_sources[index];
            TableColumn diffCol = GetSelectedDifferentialColumn(index);
            TableColumn refCol = GetSelectedReferenceColumn(index);
            double? amount = GetSampleAmount(index);
            double am = amount != null ? amount.Value : Double.NaN;
            return new SingleSourceData(ress.m_sourceDocument, diffCol, refCol, am);
        }

        /// <summary>
        /// Snapshot of both sources' inputs. Only source 1's unit is taken, which relies on
        /// ValidateInput having checked that both units match.
        /// </summary>
        internal SourceData SourceData
        {
            get
            {
                SingleSourceData s1 = GetSingleSourceData(0);
                SingleSourceData s2 = GetSingleSourceData(1);
                string unit = GetSampleAmountUnit(0);

                return new SourceData(s1, s2, unit);
            }
        }

        static CurveRef CreateCurveRef(DataSet rootData, TableColumn tableColumn)
        {
            return new CurveRef(rootData, tableColumn.Path, null, tableColumn.KeyColumn);
        }

        /// <summary>
        /// Builds curve references for the differential and reference tables, resolved against the
        /// source document's root data.
        /// </summary>
        static CalorimeterBalanceSourceData CreateCalorimeterBalanceSourceData(SingleSourceData singleSourceData)
        {
            DataSet rootData = singleSourceData.ResultsDocument.RootData;
            CurveRef diffTable = CreateCurveRef(rootData, singleSourceData.DifferentialTable);
            CurveRef refTable = CreateCurveRef(rootData, singleSourceData.ReferenceSideTable);
            CalorimeterBalanceSourceData sourceData = new CalorimeterBalanceSourceData(diffTable, refTable);
            return sourceData;
        }

        BalanceCalculationResult CalculateBalance_(SourceData sourceData, IAbortQuerier abortQuerier)
        {
            CalorimeterBalanceSourceData data1 = CreateCalorimeterBalanceSourceData(sourceData.Source1);
            CalorimeterBalanceSourceData data2 = CreateCalorimeterBalanceSourceData(sourceData.Source2);

            double? totalDuration = 1800.0;

            DualBalanceCalculator calculator = new DualBalanceCalculator(data1, data2, totalDuration);

            int splits = 8;
            double accuracy = 2;
            double optimumBalance = calculator.CalculateIdealBalance(splits, accuracy, abortQuerier);

            double balancedMass = DualBalanceCalculator.CalculateMass(optimumBalance, sourceData.Source1.Amount, sourceData.Source2.Amount);
            
            BalanceCalculationResult result = new BalanceCalculationResult(new UncertainValue(balancedMass));
            return result;
        }

        /// <summary>
        /// Runs the calculation for both sources, each with its sample amount, and wraps the
        /// optimum amount returned by the calculator in the result. abortQuerier is passed so the
        /// calculation can stop early when ShouldAbort is true. Runs on the worker thread and
        /// touches no controls.
        /// </summary>
        BalanceCalculationResult CalculateBalance(SourceData sourceData, IAbortQuerier abortQuerier)
        {
            CalorimeterBalanceSourceData data1 = CreateCalorimeterBalanceSourceData(sourceData.Source1);
            CalorimeterBalanceSourceData data2 = CreateCalorimeterBalanceSourceData(sourceData.Source2);

            QuantifiedCalorimeterBalanceSourceData quantData1 = new QuantifiedCalorimeterBalanceSourceData(data1, sourceData.Source1.Amount);
            QuantifiedCalorimeterBalanceSourceData quantData2 = new QuantifiedCalorimeterBalanceSourceData(data2, sourceData.Source2.Amount);

            // Fixed inputs passed to the calculator as they are: the total duration, the split
            // count, the accuracy and the flag below.
            double? totalDuration = 1800.0;

            MultiBalanceCalculator calculator = new MultiBalanceCalculator(
                new QuantifiedCalorimeterBalanceSourceData[] { quantData1, quantData2 }, totalDuration);

            int splits = 8;
            double accuracy = 2;
            double optimumAmount = calculator.CalculateIdealAmount(splits, accuracy, true, abortQuerier);

            BalanceCalculationResult result = new BalanceCalculationResult(new UncertainValue(optimumAmount));
            return result;
        }

        /// <summary>
        /// Chooses the result label from the unit: "g" gives mass, "l" gives volume, and anything
        /// else, including "mol" and null, gives amount.
        /// </summary>
        static string GetBalanceQuantity(string unit)
        {
            string balanceQuantity = "Estimated balanced amount";
            if (unit == "g")
            {
                balanceQuantity = "Estimated balanced mass";
            }
            if (unit == "l")
            {
                balanceQuantity = "Estimated balanced volume";
            }
            return balanceQuantity;
        }

        private void SetResultUnit(string unit)
        {
            string balanceAmount = GetBalanceQuantity(unit);
            this.labelBalanceAmount.Text = balanceAmount + ":";
            this.editBalancedAmount.ValueUnit = unit;
        }

        BalanceCalculationResult m_currentResult;
        /// <summary>
        /// Shows a result in the given unit and enables the report button, or, when either argument
        /// is null, clears the value, shows source 1's current unit and disables the button.
        /// </summary>
        void SetCurrentResult(SourceData sourceData, BalanceCalculationResult result)
        {
            if (sourceData != null && result != null)
            {
                m_currentResult = result;
                this.editBalancedAmount.ValueEx = result.Amount.Value;
                SetResultUnit(sourceData.Unit);
                this.doneButton.Enabled = true;
            }
            else
            {
                // Source 1's active field supplies the unit, so the label follows the user's
                // current choice even with no result.
                m_currentResult = null;
                this.editBalancedAmount.ValueEx = DoubleEx.Undefined;
                string unit = GetSampleAmountUnit(0);
                SetResultUnit(unit);
                this.doneButton.Enabled = false;
            }
        }

        /// <summary>
        /// The last calculated result, or null whenever inputs have changed since.
        /// </summary>
        internal BalanceCalculationResult Result
        {
            get { return m_currentResult; }
        }

        void ClearCurrentResult()
        {
            SetCurrentResult(null, null);
        }

        SimpleProgressForm m_optimizerForm;
        /// <summary>
        /// Validates units, snapshots the inputs, starts the calculation on a lowest-priority
        /// thread and shows a modal progress form whose cancel sets the calculator's abort flag.
        /// </summary>
        private void buttonCalculate_Click(object sender, EventArgs e)
        {
            if (!ValidateInput())
            {
                return;
            }

            // Read on the UI thread before the worker starts, because the snapshot reads combo
            // boxes and edit fields.
            SourceData sourceData = SourceData;
            Calculator calculator = new Calculator(this, sourceData);

            // The Calculator holds the form and the input snapshot; its Run is the thread body.
            ThreadEx thread = new ThreadEx(new ThreadStart(calculator.Run));
            thread.Priority = ThreadPriority.Lowest;
            m_optimizerForm = new SimpleProgressForm("Performing balance calculation", new EventHandler(calculator.Abort));
            m_optimizerForm.Owner = this;
            m_optimizerForm.setContinuousProgress(true);
            // The thread starts before ShowDialog, which blocks here until the progress form
            // closes; the result is delivered through BeginInvoke and SetResults, which closes the
            // form.
            thread.Start();
            BaseUIProvider.ShowDialog(m_optimizerForm);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        private GroupBox sourceDataGroup;
        private ComboBox heatflowList1;
        private Label heatflowLabel1;
        private Button buttonBrowse1;
        private ComboBox fileNameList1;
        private ComboBox referenceList1;
        private Label label2;
        private Button doneButton;
        private Button cancelButton;
        private Panel panelSampleAmount1;
        private ComboBox fileNameList2;
        private Button buttonBrowse2;
        private GroupBox groupBox1;
        private Panel panelSampleAmount2;
        private ComboBox referenceList2;
        private Label label3;
        private ComboBox heatflowList2;
        private Label label4;
        private CheckBox checkBoxShowUnmatched1;
        private CheckBox checkBoxShowUnmatched2;
        private Label labelBalanceAmount;
        private FormattedEdit editBalancedAmount;
        private Button buttonCalculate;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and positions the controls and wires every combo, checkbox and button handler;
        /// the Close button's DialogResult Cancel closes the dialog without a result.
        /// </summary>
        private void InitializeComponent()
        {
            this.sourceDataGroup = new System.Windows.Forms.GroupBox();
            this.panelSampleAmount1 = new System.Windows.Forms.Panel();
            this.referenceList1 = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.heatflowList1 = new System.Windows.Forms.ComboBox();
            this.heatflowLabel1 = new System.Windows.Forms.Label();
            this.buttonBrowse1 = new System.Windows.Forms.Button();
            this.fileNameList1 = new System.Windows.Forms.ComboBox();
            this.doneButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.fileNameList2 = new System.Windows.Forms.ComboBox();
            this.buttonBrowse2 = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.panelSampleAmount2 = new System.Windows.Forms.Panel();
            this.referenceList2 = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.heatflowList2 = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.checkBoxShowUnmatched1 = new System.Windows.Forms.CheckBox();
            this.checkBoxShowUnmatched2 = new System.Windows.Forms.CheckBox();
            this.labelBalanceAmount = new System.Windows.Forms.Label();
            this.editBalancedAmount = new GaltaVan.UI.FormattedEdit();
            this.buttonCalculate = new System.Windows.Forms.Button();
            this.sourceDataGroup.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // sourceDataGroup
            // 
            this.sourceDataGroup.Controls.Add(this.checkBoxShowUnmatched1);
            this.sourceDataGroup.Controls.Add(this.panelSampleAmount1);
            this.sourceDataGroup.Controls.Add(this.referenceList1);
            this.sourceDataGroup.Controls.Add(this.label2);
            this.sourceDataGroup.Controls.Add(this.heatflowList1);
            this.sourceDataGroup.Controls.Add(this.heatflowLabel1);
            this.sourceDataGroup.Location = new System.Drawing.Point(12, 12);
            this.sourceDataGroup.Name = "sourceDataGroup";
            this.sourceDataGroup.Size = new System.Drawing.Size(640, 138);
            this.sourceDataGroup.TabIndex = 6;
            this.sourceDataGroup.TabStop = false;
            this.sourceDataGroup.Text = "Source 1";
            // 
            // panelSampleAmount1
            // 
            this.panelSampleAmount1.Location = new System.Drawing.Point(13, 103);
            this.panelSampleAmount1.Name = "panelSampleAmount1";
            this.panelSampleAmount1.Size = new System.Drawing.Size(611, 27);
            this.panelSampleAmount1.TabIndex = 16;
            // 
            // referenceList1
            // 
            this.referenceList1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.referenceList1.Location = new System.Drawing.Point(118, 76);
            this.referenceList1.Name = "referenceList1";
            this.referenceList1.Size = new System.Drawing.Size(506, 21);
            this.referenceList1.TabIndex = 15;
            this.referenceList1.SelectedIndexChanged += new System.EventHandler(this.referenceList1_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(10, 79);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(106, 13);
            this.label2.TabIndex = 14;
            this.label2.Text = "Reference side data:";
            // 
            // heatflowList1
            // 
            this.heatflowList1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.heatflowList1.Location = new System.Drawing.Point(118, 49);
            this.heatflowList1.Name = "heatflowList1";
            this.heatflowList1.Size = new System.Drawing.Size(506, 21);
            this.heatflowList1.TabIndex = 2;
            this.heatflowList1.SelectedIndexChanged += new System.EventHandler(this.heatflowList1_SelectedIndexChanged);
            // 
            // heatflowLabel1
            // 
            this.heatflowLabel1.AutoSize = true;
            this.heatflowLabel1.Location = new System.Drawing.Point(10, 52);
            this.heatflowLabel1.Name = "heatflowLabel1";
            this.heatflowLabel1.Size = new System.Drawing.Size(76, 13);
            this.heatflowLabel1.TabIndex = 0;
            this.heatflowLabel1.Text = "Heatflow data:";
            // 
            // buttonBrowse1
            // 
            this.buttonBrowse1.Location = new System.Drawing.Point(532, 7);
            this.buttonBrowse1.Name = "buttonBrowse1";
            this.buttonBrowse1.Size = new System.Drawing.Size(104, 23);
            this.buttonBrowse1.TabIndex = 8;
            this.buttonBrowse1.Text = "Browse...";
            this.buttonBrowse1.Click += new System.EventHandler(this.buttonBrowse1_Click);
            // 
            // fileNameList1
            // 
            this.fileNameList1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.fileNameList1.Location = new System.Drawing.Point(130, 8);
            this.fileNameList1.Name = "fileNameList1";
            this.fileNameList1.Size = new System.Drawing.Size(390, 21);
            this.fileNameList1.TabIndex = 9;
            this.fileNameList1.SelectedIndexChanged += new System.EventHandler(this.fileNameList1_SelectedIndexChanged);
            // 
            // doneButton
            // 
            this.doneButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.doneButton.Location = new System.Drawing.Point(461, 353);
            this.doneButton.Name = "doneButton";
            this.doneButton.Size = new System.Drawing.Size(110, 23);
            this.doneButton.TabIndex = 17;
            this.doneButton.Text = "Generate report";
            this.doneButton.Click += new System.EventHandler(this.doneButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(577, 353);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 16;
            this.cancelButton.Text = "Close";
            // 
            // fileNameList2
            // 
            this.fileNameList2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.fileNameList2.Location = new System.Drawing.Point(130, 161);
            this.fileNameList2.Name = "fileNameList2";
            this.fileNameList2.Size = new System.Drawing.Size(390, 21);
            this.fileNameList2.TabIndex = 20;
            this.fileNameList2.SelectedIndexChanged += new System.EventHandler(this.fileNameList2_SelectedIndexChanged);
            // 
            // buttonBrowse2
            // 
            this.buttonBrowse2.Location = new System.Drawing.Point(532, 160);
            this.buttonBrowse2.Name = "buttonBrowse2";
            this.buttonBrowse2.Size = new System.Drawing.Size(104, 23);
            this.buttonBrowse2.TabIndex = 19;
            this.buttonBrowse2.Text = "Browse...";
            this.buttonBrowse2.Click += new System.EventHandler(this.buttonBrowse2_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.checkBoxShowUnmatched2);
            this.groupBox1.Controls.Add(this.panelSampleAmount2);
            this.groupBox1.Controls.Add(this.referenceList2);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.heatflowList2);
            this.groupBox1.Controls.Add(this.label4);
            this.groupBox1.Location = new System.Drawing.Point(12, 165);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(640, 138);
            this.groupBox1.TabIndex = 18;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Source 2";
            // 
            // panelSampleAmount2
            // 
            this.panelSampleAmount2.Location = new System.Drawing.Point(13, 103);
            this.panelSampleAmount2.Name = "panelSampleAmount2";
            this.panelSampleAmount2.Size = new System.Drawing.Size(611, 27);
            this.panelSampleAmount2.TabIndex = 16;
            // 
            // referenceList2
            // 
            this.referenceList2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.referenceList2.Location = new System.Drawing.Point(118, 76);
            this.referenceList2.Name = "referenceList2";
            this.referenceList2.Size = new System.Drawing.Size(506, 21);
            this.referenceList2.TabIndex = 15;
            this.referenceList2.SelectedIndexChanged += new System.EventHandler(this.referenceList2_SelectedIndexChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(10, 79);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(106, 13);
            this.label3.TabIndex = 14;
            this.label3.Text = "Reference side data:";
            // 
            // heatflowList2
            // 
            this.heatflowList2.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.heatflowList2.Location = new System.Drawing.Point(118, 49);
            this.heatflowList2.Name = "heatflowList2";
            this.heatflowList2.Size = new System.Drawing.Size(506, 21);
            this.heatflowList2.TabIndex = 2;
            this.heatflowList2.SelectedIndexChanged += new System.EventHandler(this.heatflowList2_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(10, 52);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(76, 13);
            this.label4.TabIndex = 0;
            this.label4.Text = "Heatflow data:";
            // 
            // checkBoxShowUnmatched1
            // 
            this.checkBoxShowUnmatched1.AutoSize = true;
            this.checkBoxShowUnmatched1.Location = new System.Drawing.Point(13, 27);
            this.checkBoxShowUnmatched1.Name = "checkBoxShowUnmatched1";
            this.checkBoxShowUnmatched1.Size = new System.Drawing.Size(163, 17);
            this.checkBoxShowUnmatched1.TabIndex = 17;
            this.checkBoxShowUnmatched1.Text = "Show unmatched data series";
            this.checkBoxShowUnmatched1.UseVisualStyleBackColor = true;
            this.checkBoxShowUnmatched1.CheckedChanged += new System.EventHandler(this.checkBoxShowUnmatched1_CheckedChanged);
            // 
            // checkBoxShowUnmatched2
            // 
            this.checkBoxShowUnmatched2.AutoSize = true;
            this.checkBoxShowUnmatched2.Location = new System.Drawing.Point(13, 27);
            this.checkBoxShowUnmatched2.Name = "checkBoxShowUnmatched2";
            this.checkBoxShowUnmatched2.Size = new System.Drawing.Size(163, 17);
            this.checkBoxShowUnmatched2.TabIndex = 18;
            this.checkBoxShowUnmatched2.Text = "Show unmatched data series";
            this.checkBoxShowUnmatched2.UseVisualStyleBackColor = true;
            this.checkBoxShowUnmatched2.CheckedChanged += new System.EventHandler(this.checkBoxShowUnmatched2_CheckedChanged);
            // 
            // labelBalanceAmount
            // 
            this.labelBalanceAmount.AutoSize = true;
            this.labelBalanceAmount.Location = new System.Drawing.Point(12, 317);
            this.labelBalanceAmount.Name = "labelBalanceAmount";
            this.labelBalanceAmount.Size = new System.Drawing.Size(130, 13);
            this.labelBalanceAmount.TabIndex = 21;
            this.labelBalanceAmount.Text = "Estimated balanced mass:";
            // 
            // editBalancedAmount
            // 
            this.editBalancedAmount.BackColor = System.Drawing.Color.Transparent;
            this.editBalancedAmount.EditColor = System.Drawing.SystemColors.Control;
            this.editBalancedAmount.Format = "0.000";
            this.editBalancedAmount.Location = new System.Drawing.Point(158, 314);
            this.editBalancedAmount.Name = "editBalancedAmount";
            this.editBalancedAmount.ReadOnly = true;
            this.editBalancedAmount.Size = new System.Drawing.Size(56, 20);
            this.editBalancedAmount.TabIndex = 22;
            this.editBalancedAmount.UsePrefix = true;
            this.editBalancedAmount.ValueUnit = "g";
            // 
            // buttonCalculate
            // 
            this.buttonCalculate.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCalculate.Location = new System.Drawing.Point(365, 353);
            this.buttonCalculate.Name = "buttonCalculate";
            this.buttonCalculate.Size = new System.Drawing.Size(90, 23);
            this.buttonCalculate.TabIndex = 23;
            this.buttonCalculate.Text = "Calculate";
            this.buttonCalculate.Click += new System.EventHandler(this.buttonCalculate_Click);
            // 
            // BalanceForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(664, 388);
            this.Controls.Add(this.buttonCalculate);
            this.Controls.Add(this.editBalancedAmount);
            this.Controls.Add(this.labelBalanceAmount);
            this.Controls.Add(this.fileNameList2);
            this.Controls.Add(this.buttonBrowse2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.doneButton);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.fileNameList1);
            this.Controls.Add(this.buttonBrowse1);
            this.Controls.Add(this.sourceDataGroup);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BalanceForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Calorimeter Balance Calculator";
            this.Load += new System.EventHandler(this.BalanceForm_Load);
            this.sourceDataGroup.ResumeLayout(false);
            this.sourceDataGroup.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
