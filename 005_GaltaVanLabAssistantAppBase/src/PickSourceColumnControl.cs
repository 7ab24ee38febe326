/*
 * Lets the user pick a table and one or two of its columns from an open results document, an
 * experiment or a device, and reports the choice as a SourceColumnSelector.SourceColumn. Control
 * flows downward: a source radio button and its combo box fix the chosen source, UpdateTables
 * lists that source's tables, UpdateColumns lists candidate columns and preselects defaults, and
 * UpdateEnables publishes whether the input is complete through ValidInput. Each refill runs
 * inside an UpdatingState block so that the SelectedIndexChanged handlers it triggers return early
 * instead of starting another refill. The ChosenSource setter runs the same chain in order to
 * restore an earlier choice.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.DataSets;
using GaltaVan.Documents;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Results;

namespace GaltaVan.LabAssistant.AppBase
{
    public partial class PickSourceColumnControl : UserControl
    {
        /// <summary>
        /// A table that can be chosen, named by its root reference and its value path; the display
        /// name shown in the combo box plays no part in equality.
        /// </summary>
        private class SelectableTable
        {
            private readonly RootReference m_rootRef;
            private readonly string m_path;
            private readonly string m_name;

            internal SelectableTable(RootReference rootRef, string path, string name)
            {
                m_rootRef = rootRef;
                m_path = path;
                m_name = name;
            }

            internal RootReference RootReference
            {
                get { return m_rootRef; }
            }

            internal string Path
            {
                get { return m_path; }
            }

            public override string ToString()
            {
                return m_name;
            }

            /// <summary>
            /// Two entries are equal when both path and root reference match, so entries built in
            /// separate refills still compare equal by Equals.
            /// </summary>
            public override bool Equals(object obj)
            {
                SelectableTable other = obj as SelectableTable;
                if (other == null)
                    return false;

                if(m_path!=other.m_path)
                    return false;

                if(!m_rootRef.Equals(other.m_rootRef))
                    return false;

                return true;
            }

            /// <summary>
            /// Sums the two hash codes, consistent with Equals because equal entries share both
            /// root reference and path.
            /// </summary>
            public override int GetHashCode()
            {
                return m_rootRef.GetHashCode() + m_path.GetHashCode();
            }
        }

        /// <summary>
        /// A candidate column shown in a column combo box; Key identifies the column inside its
        /// table and the name is only the displayed text.
        /// </summary>
        private class SelectableColumn
        {
            internal readonly string Key;
            private readonly string m_name;

            internal SelectableColumn(string key, string name)
            {
                Key = key;
                m_name = name;
            }

            public override string ToString()
            {
                return m_name;
            }

            /// <summary>
            /// Equality rests on Key alone, which UpdateColumnComboBox and the
            /// coordinate-versus-data checks depend on.
            /// </summary>
            public override bool Equals(object obj)
            {
                SelectableColumn other = obj as SelectableColumn;
                if (other == null)
                    return false;

                return other.Key == Key;
            }

            public override int GetHashCode()
            {
                return Key.GetHashCode();
            }
        }

        enum SourceType
        {
            Results,
            Experiment,
            Device
        }

        /// <summary>
        /// Nesting guard around programmatic refills; handlers test IsUpdating so that filling
        /// combo boxes does not feed back into the refresh chain.
        /// </summary>
        private readonly UpdatingState m_updateState = new UpdatingState();

        /// <summary>
        /// True in pair mode (coordinate column plus data column), false in single-column mode;
        /// fixed by which constructor ran.
        /// </summary>
        private bool m_selectCoordColumn;

        /// <summary>
        /// Optional filter on which tables are offered; a null value accepts every table.
        /// </summary>
        private TableAcceptor m_tableAcceptor;

        private SingleColumnAcceptor m_coordColumnAcceptor;

        private SingleColumnAcceptor m_dataColumnAcceptor;

        private ColumnPairAcceptor m_columnPairAcceptor;

        /// <summary>
        /// Whether the current choice is complete; written only in UpdateEnables and exposed
        /// read-only through ValidInput.
        /// </summary>
        private Property<bool> m_validInput = new Property<bool>();

        /// <summary>
        /// Parallel to the items of comboBoxResultsFiles, so a combo box index maps straight to a
        /// document; the same holds for m_experiments and m_devices with their boxes.
        /// </summary>
        private ResultsDocument[] m_resultsDocuments;

        private Experiment[] m_experiments;

        private Device[] m_devices;

        /// <summary>
        /// The chosen source objects survive list refills and are used to reselect the matching
        /// entry when the lists are rebuilt.
        /// </summary>
        private ResultsDocument m_chosenResultsDoc;

        private Experiment m_chosenExperiment;

        private Device m_chosenDevice;

        /// <summary>
        /// The table entries last built for the chosen source, searched by FindTable when a stored
        /// choice is restored.
        /// </summary>
        private SelectableTable[] m_tables;

        private SelectableTable m_chosenTable;

        private SelectableColumn m_chosenCoordColumn;

        private SelectableColumn m_chosenDataColumn;

        /// <summary>
        /// Pair-mode constructor: both panels sit at the same place on the control, so the
        /// single-column panel is hidden and only the coordinate/data pair is shown.
        /// </summary>
        public PickSourceColumnControl(TableAcceptor tableAcceptor,
            SingleColumnAcceptor dataColumnAcceptor, SingleColumnAcceptor coordColumnAcceptor, 
            ColumnPairAcceptor columnPairAcceptor)
        {
            this.m_tableAcceptor = tableAcceptor;
            this.m_dataColumnAcceptor = dataColumnAcceptor;
            this.m_coordColumnAcceptor = coordColumnAcceptor;
            this.m_columnPairAcceptor = columnPairAcceptor;
            m_selectCoordColumn = true;

            InitializeComponent();
            panelSourceColumn.Visible = false;

            UpdateAll();
        }

        /// <summary>
        /// Single-column constructor: the coordinate acceptor stays null and the pair panel is
        /// hidden.
        /// </summary>
        public PickSourceColumnControl(TableAcceptor tableAcceptor, SingleColumnAcceptor columnAcceptor)
        {
            this.m_tableAcceptor = tableAcceptor;
            this.m_dataColumnAcceptor = columnAcceptor;
            m_selectCoordColumn = false;

            InitializeComponent();
            panelSourceColumnPair.Visible = false;

            UpdateAll();
        }

        /// <summary>
        /// Throws if no source radio button is checked; the designer starts with the results radio
        /// checked, so one is checked from the start.
        /// </summary>
        private SourceType SelectedSourceType
        {
            get
            {
                if (radioResults.Checked)
                    return SourceType.Results;
                else if (radioExperiment.Checked)
                    return SourceType.Experiment;
                else if (radioDevice.Checked)
                    return SourceType.Device;
                else
                    throw new Exception("Internal error");
            }
        }

        /// <summary>
        /// Rebuilds the results-file list from the open documents and reselects the previously
        /// chosen one by its new position in the filtered list.
        /// </summary>
        private void UpdateResultsSources()
        {
            using (UpdateHandle updateHandle = m_updateState.BeginUpdate())
            {
                IDocument[] docs = DocumentManager.Documents;

                List<ResultsDocument> resultsDocs = new List<ResultsDocument>();
                List<string> fileNames = new List<string>();

                // Stays -1 when the chosen document is no longer open, which leaves the combo box
                // without a selection.
                int chosenIndex = -1;

                for (int i = 0; i < docs.Length; i++)
                {
                    ResultsDocument resultsDoc = docs[i] as ResultsDocument;
                    if (resultsDoc != null)
                    {
                        // The index is taken from the filtered list before adding, e.g. documents
                        // [results A, other, results B] with B chosen give chosenIndex 1.
                        if (resultsDoc == m_chosenResultsDoc)
                            chosenIndex = resultsDocs.Count;
                        fileNames.Add(resultsDoc.Name);
                        resultsDocs.Add(resultsDoc);
                    }
                }

                comboBoxResultsFiles.Items.Clear();

                m_resultsDocuments = resultsDocs.ToArray();
                comboBoxResultsFiles.Items.AddRange(fileNames.ToArray());

                // Runs while the update is active, so the SelectedIndexChanged handler returns
                // early and m_chosenResultsDoc is not rewritten here.
                comboBoxResultsFiles.SelectedIndex = chosenIndex;
            }
        }

        /// <summary>
        /// Same pattern as UpdateResultsSources for the experiments known to ExperimentTracker.
        /// </summary>
        private void UpdateExperimentSources()
        {
            using (UpdateHandle updateHandle = m_updateState.BeginUpdate())
            {
                Experiment[] experiments = ExperimentTracker.Current.GetExperiments();

                List<string> experimentNames = new List<string>();

                int chosenIndex = -1;

                for (int i = 0; i < experiments.Length; i++)
                {
                    Experiment experiment = experiments[i];
                    if (experiment == m_chosenExperiment)
                        chosenIndex = experimentNames.Count;
                    experimentNames.Add(experiment.Name);
                }

                comboBoxExperiments.Items.Clear();

                // The array is cloned so that the stored list, which indexes the combo box items,
                // keeps its own copy of the order shown.
                m_experiments = (Experiment[])experiments.Clone();
                comboBoxExperiments.Items.AddRange(experimentNames.ToArray());

                comboBoxExperiments.SelectedIndex = chosenIndex;
            }
        }

        /// <summary>
        /// Same pattern again for the devices known to DeviceTracker.
        /// </summary>
        private void UpdateDeviceSources()
        {
            using (UpdateHandle updateHandle = m_updateState.BeginUpdate())
            {
                Device[] devices = DeviceTracker.Current.GetDevices();

                List<string> deviceNames = new List<string>();

                int chosenIndex = -1;

                for (int i = 0; i < devices.Length; i++)
                {
                    Device device = devices[i];
                    if (device == m_chosenDevice)
                        chosenIndex = deviceNames.Count;
                    deviceNames.Add(device.Name);
                }

                comboBoxDevices.Items.Clear();

                m_devices = (Device[])devices.Clone();
                comboBoxDevices.Items.AddRange(deviceNames.ToArray());

                comboBoxDevices.SelectedIndex = chosenIndex;
            }
        }

        private void UpdateSources()
        {
            UpdateResultsSources();
            UpdateExperimentSources();
            UpdateDeviceSources();
        }

        /// <summary>
        /// Applies the optional table filter, accepting every table when no acceptor was given.
        /// </summary>
        private bool IsTableSuitable(TableValue table)
        {
            if (m_tableAcceptor == null)
                return true;

            return m_tableAcceptor(table);
        }

        /// <summary>
        /// Collects one SelectableTable for each value path under the root reference that the
        /// wrapped table acceptor admits, using the path's localized name as display text.
        /// </summary>
        private void AddSelectableTablesRecursively(RootReference rootRef, DataSet dataset, string path, List<SelectableTable> selectables)
        {
            SerializableTableAcceptor tableAccept = new SerializableTableAcceptor(m_tableAcceptor);

            LocalizedPath[] subPaths = rootRef.GetValuePaths(tableAccept.ValueAcceptor, true, true);

            foreach (LocalizedPath subPath in subPaths)
            {
                SelectableTable selectable = new SelectableTable(rootRef, subPath.Path, subPath.Name);
                selectables.Add(selectable);
            }
        }

        /// <summary>
        /// Lists the tables of a results document; comboBoxTable is left without a selection, so
        /// UpdateColumns finds no table until one is picked.
        /// </summary>
        private void UpdateResultsTables(ResultsDocument resultsDoc)
        {
            using (UpdateHandle updateHandle = m_updateState.BeginUpdate())
            {
                comboBoxTable.Items.Clear();

                List<SelectableTable> selectables = new List<SelectableTable>();
                RootReference rootRef = DocumentRootReference.GetRootReference(resultsDoc, true);

                DataSet dataset = (DataSet)rootRef.GetValue("");

                AddSelectableTablesRecursively(rootRef, dataset, "", selectables);

                comboBoxTable.Items.AddRange(selectables.ToArray());
                m_tables = selectables.ToArray();
            }
        }

        /// <summary>
        /// For experiments only the table list is cleared and m_tables is left as it was.
        /// </summary>
        private void UpdateExperimentTables(Experiment experiment)
        {
            using (UpdateHandle updateHandle = m_updateState.BeginUpdate())
            {
                comboBoxTable.Items.Clear();
            }
        }

        /// <summary>
        /// Lists the tables of a device; any exception raised while reading the device is passed to
        /// DeviceExceptionManager.UpdateFailed instead of propagating to the caller.
        /// </summary>
        private void UpdateDeviceTables(Device device)
        {
            try
            {
                using (UpdateHandle updateHandle = m_updateState.BeginUpdate())
                {
                    comboBoxTable.Items.Clear();

                    List<SelectableTable> selectables = new List<SelectableTable>();
                    DeviceRootReference rootRef = DeviceRootReference.GetRootReference(device);

                    DataSet dataset = (DataSet)rootRef.GetValue("");

                    AddSelectableTablesRecursively(rootRef, dataset, "", selectables);

                    comboBoxTable.Items.AddRange(selectables.ToArray());
                    m_tables = selectables.ToArray();
                }
            }
            catch(Exception e)
            {
                DeviceExceptionManager.UpdateFailed(e);
            }
        }

        private void ClearTables()
        {
            using (UpdateHandle updateHandle = m_updateState.BeginUpdate())
            {
                comboBoxTable.Items.Clear();
            }
        }

        /// <summary>
        /// Rebuilds the table list for the selected source type, then always rebuilds the columns,
        /// since the previous table selection no longer applies.
        /// </summary>
        private void UpdateTables()
        {
            SourceType sourceType = this.SelectedSourceType;

            // True only when the source object for the currently selected radio button has been
            // chosen; objects chosen under other radio buttons are ignored.
            bool hasSource = false;

            switch (sourceType)
            {
                case SourceType.Results:
                    if (m_chosenResultsDoc != null)
                    {
                        UpdateResultsTables(m_chosenResultsDoc);
                        hasSource = true;
                    }
                    break;
                case SourceType.Experiment:
                    if (m_chosenExperiment != null)
                    {
                        UpdateExperimentTables(m_chosenExperiment);
                        hasSource = true;
                    }
                    break;
                case SourceType.Device:
                    if (m_chosenDevice != null)
                    {
                        UpdateDeviceTables(m_chosenDevice);
                        hasSource = true;
                    }
                    break;
            }

            if (!hasSource)
                ClearTables();

            // With no source the table box is emptied and disabled, and UpdateColumns then clears
            // and disables the column boxes as well.
            comboBoxTable.Enabled = hasSource;

            UpdateColumns();
        }

        /// <summary>
        /// Returns the columns of the table whose type id is 1 or 2, that pass the optional column
        /// acceptor, and that have a display name.
        /// </summary>
        private SelectableColumn[] GetColumnCandidates(TableValue table, SingleColumnAcceptor columnAcceptor)
        {
            string[] columnKeys = table.GetKeys(false);

            List<SelectableColumn> selectableColumns = new List<SelectableColumn>();

            for (int iColumn = 0; iColumn < columnKeys.Length; iColumn++)
            {
                string key = columnKeys[iColumn];

                int typeId = table.getColumnTypeId(key);

                if (typeId == 1 || typeId == 2)
                {
                    if (columnAcceptor != null && !columnAcceptor(table, key))
                        continue;

                    string localizedName = table.getLocalizedName(key);

                    // A column keyed "time" without a localized name is still offered, under the
                    // name "Time"; any other unnamed column is skipped.
                    if (localizedName == null && key=="time")
                        localizedName = "Time";

                    if (localizedName != null)
                    {
                        SelectableColumn selectableColumn = new SelectableColumn(key, localizedName);

                        selectableColumns.Add(selectableColumn);
                    }
                }
            }

            return selectableColumns.ToArray();
        }

        /// <summary>
        /// Searches the table's info dataset for a "plots" child and returns the first plot entry,
        /// in getKeys order, whose "default" boolean is defined and true; null if the info, the
        /// plots or such an entry is missing.
        /// </summary>
        private static DataSet FindDefaultPlotInfo(TableValue table)
        {
            DataSet infoDs = table.getInfo();

            if (infoDs == null)
                return null;

            DataSet plotsDs = infoDs.getValueWeak("plots") as DataSet;

            if (plotsDs == null)
                return null;

            foreach (string key in plotsDs.getKeys())
            {
                DataSet plotDs = plotsDs.getValueWeak(key) as DataSet;

                if (plotDs != null)
                {
                    // The entry is locked while its flag is read, and the lock is released before
                    // the entry is returned.
                    using (plotDs.lockNonRecursive(1))
                    {
                        if (!plotDs.HasDefinedBoolean("default"))
                            continue;

                        if (plotDs.getRawBoolean("default"))
                        {
                            return plotDs;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the column key stored under an axis name ("x" or "y") in the default plot entry;
        /// null if there is no default plot or the key is not a defined string.
        /// </summary>
        private static string GetKeyPlotDefaultColumn(TableValue table, string keyAxis)
        {
            DataSet plotInfoDs = FindDefaultPlotInfo(table);
            if (plotInfoDs == null)
                return null;

            using (plotInfoDs.lockNonRecursive(1))
            {
                if (!plotInfoDs.HasDefinedString(keyAxis))
                    return null;

                return plotInfoDs.getString(keyAxis);
            }
        }

        /// <summary>
        /// Turns the default plot's column key into a candidate; a key not among the candidates
        /// yields null, so a plot default never introduces a column the acceptors rejected.
        /// </summary>
        private static SelectableColumn GetPlotDefaultColumn(TableValue table, string keyAxis, SelectableColumn[] selectables)
        {
            string defaultColumnKey = GetKeyPlotDefaultColumn(table, keyAxis);
            if (defaultColumnKey == null)
                return null;

            for (int iSelectable = 0; iSelectable < selectables.Length; iSelectable++)
            {
                if (selectables[iSelectable].Key==defaultColumnKey)
                    return selectables[iSelectable];
            }

            return null;
        }

        private static SelectableColumn GetPlotDefaultCoordColumn(TableValue table, SelectableColumn[] selectables)
        {
            return GetPlotDefaultColumn(table, "x", selectables);
        }

        private static SelectableColumn GetPlotDefaultDataColumn(TableValue table, SelectableColumn[] selectables)
        {
            return GetPlotDefaultColumn(table, "y", selectables);
        }

        /// <summary>
        /// Refills a column box and selects the entry equal (by Key) to defaultColumn, or no entry
        /// when defaultColumn is null or absent; the box is enabled even when the list is empty.
        /// </summary>
        private void UpdateColumnComboBox(ComboBox comboBox, SelectableColumn[] selectableColumns, SelectableColumn defaultColumn)
        {
            comboBox.Items.Clear();
            comboBox.Items.AddRange(selectableColumns);

            int selectedIndex = -1;

            if (defaultColumn != null)
            {
                for (int i = 0; i < selectableColumns.Length; i++)
                {
                    if (selectableColumns[i].Equals(defaultColumn))
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            // Setting the index raises SelectedIndexChanged when it changes; the column handlers
            // do not check the update state, so this is how m_chosenDataColumn and
            // m_chosenCoordColumn follow the preselection.
            comboBox.SelectedIndex = selectedIndex;
            comboBox.Enabled = true;
        }

        /// <summary>
        /// Rebuilds the column boxes for the selected table and preselects defaults in this order:
        /// a lone candidate, then the default plot's axis column, then a type-based fallback.
        /// </summary>
        private void UpdateColumns()
        {
            using (UpdateHandle updateHandle = m_updateState.BeginUpdate())
            {
                bool hasTable = false;

                try
                {
                    // Keeps m_chosenTable in step with the table box, including null when nothing
                    // is selected.
                    SelectableTable selectableTable = (SelectableTable)comboBoxTable.SelectedItem;
                    m_chosenTable = selectableTable;

                    if (selectableTable != null)
                    {
                        RootReference rootRef = selectableTable.RootReference;
                        TableValue tableValue = (TableValue)rootRef.GetValue(selectableTable.Path);

                        SelectableColumn[] dataCandidates = GetColumnCandidates(tableValue, m_dataColumnAcceptor);

                        SelectableColumn dataColumn=null;

                        // A single candidate is taken as is, ahead of any plot default.
                        if (dataCandidates.Length == 1)
                            dataColumn = dataCandidates[0];

                        if (dataColumn == null)
                            dataColumn = GetPlotDefaultDataColumn(tableValue, dataCandidates);

                        if (m_selectCoordColumn)
                        {
                            // Pair columns
                            SelectableColumn[] coordCandidates = GetColumnCandidates(tableValue, m_coordColumnAcceptor);

                            SelectableColumn coordColumn = null;

                            if (coordCandidates.Length == 1)
                                coordColumn = coordCandidates[0];

                            if (coordColumn==null)
                                coordColumn = GetPlotDefaultCoordColumn(tableValue, coordCandidates);

                            // Coordinate fallback: the first data candidate with type id 2; if
                            // that column is not among coordCandidates, UpdateColumnComboBox
                            // leaves the coordinate box unselected.
                            if (coordColumn == null)
                            {
                                List<SelectableColumn> floatOnlyColumns = new List<SelectableColumn>();
                                for (int i = 0; i < dataCandidates.Length; i++)
                                {
                                    if (tableValue.getColumnTypeId(dataCandidates[i].Key) == 2)
                                        floatOnlyColumns.Add(dataCandidates[i]);
                                }

                                if (floatOnlyColumns.Count > 0)
                                    coordColumn = floatOnlyColumns[0];
                            }

                            // Data fallback in pair mode: the first data candidate other than the
                            // coordinate column, or, with no coordinate column, the first whose
                            // type id is not 2. Example: candidates [time (2), temp (1), volt (2)]
                            // with no plot info give coordinate time and data temp.
                            if (dataColumn == null)
                            {
                                List<SelectableColumn> nonCoordColumns = new List<SelectableColumn>();
                                for (int i = 0; i < dataCandidates.Length; i++)
                                {
                                    if (coordColumn != null)
                                    {
                                        if (dataCandidates[i].Equals(coordColumn))
                                            continue;
                                    }
                                    else
                                    {
                                        if (tableValue.getColumnTypeId(dataCandidates[i].Key) == 2)
                                            continue;
                                    }

                                    nonCoordColumns.Add(dataCandidates[i]);
                                }

                                if (nonCoordColumns.Count > 0)
                                    dataColumn = nonCoordColumns[0];
                            }

                            // The coordinate box is filled first, so when the data box triggers
                            // UpdateEnables the coordinate choice is already current.
                            UpdateColumnComboBox(comboBoxPairCoordColumn, coordCandidates, coordColumn);
                            UpdateColumnComboBox(comboBoxPairDataColumn, dataCandidates, dataColumn);

                        }
                        else
                        {
                            // Select single column
                            if (dataColumn == null)
                            {
                                // Single-column fallback: the first candidate whose type id is not
                                // 2, so with only type-2 columns nothing is preselected.
                                List<SelectableColumn> nonFloatColumns = new List<SelectableColumn>();
                                for (int i = 0; i < dataCandidates.Length; i++)
                                {
                                    if (tableValue.getColumnTypeId(dataCandidates[i].Key) != 2)
                                        nonFloatColumns.Add(dataCandidates[i]);
                                }

                                if (nonFloatColumns.Count > 0)
                                    dataColumn = nonFloatColumns[0];
                            }

                            UpdateColumnComboBox(comboBoxColumn, dataCandidates, dataColumn);
                        }

                        hasTable = true;
                    }
                }
                catch (Exception)
                {
                }
                
                // Without a usable table all three column boxes are emptied and disabled,
                // whichever mode is active.
                if(!hasTable)
                {
                    comboBoxColumn.Items.Clear();
                    comboBoxPairCoordColumn.Items.Clear();
                    comboBoxPairDataColumn.Items.Clear();

                    comboBoxColumn.Enabled = false;
                    comboBoxPairCoordColumn.Enabled = false;
                    comboBoxPairDataColumn.Enabled = false;
                }
            }

            // These run after the update block has ended, using the chosen columns set through the
            // column handlers.
            UpdateSubtractBaseline();
            UpdateEnables();
        }

        /// <summary>
        /// The baseline checkbox is shown only for a chosen table whose chosen coordinate column is
        /// keyed "time" and which BaselineSubtractor reports as having a baseline; in single-column
        /// mode the coordinate column stays null, so it stays hidden.
        /// </summary>
        private void UpdateSubtractBaseline()
        {
            bool hasBaseline = false;
            // Enable baseline subtraction
            if (m_chosenTable != null)
            {
                if (m_chosenCoordColumn != null && m_chosenCoordColumn.Key == "time")
                {
                    TableValue chosenTableValue = m_chosenTable.RootReference.GetValue(m_chosenTable.Path) as TableValue;

                    if (chosenTableValue != null)
                        hasBaseline = BaselineSubtractor.HasBaseline(chosenTableValue);
                }
            }
            checkBoxSubtractBaseline.Visible = hasBaseline;
        }

        /// <summary>
        /// Enables only the source box of the selected radio and recomputes input validity from the
        /// chosen columns.
        /// </summary>
        private void UpdateEnables()
        {
            SourceType sourceType = this.SelectedSourceType;

            comboBoxResultsFiles.Enabled = sourceType == SourceType.Results;
            comboBoxExperiments.Enabled = sourceType == SourceType.Experiment;
            comboBoxDevices.Enabled = sourceType == SourceType.Device;

            // Valid needs a data column; pair mode also needs a coordinate column different from
            // it, e.g. time chosen for both boxes is invalid.
            bool validInput = m_chosenDataColumn!=null;
            if (m_selectCoordColumn)
            {
                validInput &= m_chosenCoordColumn!=null;

                if (validInput)
                    validInput &= !m_chosenDataColumn.Equals(m_chosenCoordColumn);

            }

            PropertySetter.Set(m_validInput, validInput);
        }

        /// <summary>
        /// Full refresh in dependency order: sources, then tables (which also refreshes columns),
        /// then enables.
        /// </summary>
        private void UpdateAll()
        {
            UpdateSources();
            UpdateTables();
            UpdateEnables();
        }

        /// <summary>
        /// Bound to all three radios; events raised during a programmatic refill are ignored.
        /// </summary>
        private void sourceRadio_CheckedChanged(object sender, EventArgs e)
        {
            if (m_updateState.IsUpdating)
                return;

            UpdateAll();
        }

        /// <summary>
        /// Maps the combo index to the parallel document array; -1 clears the chosen document, and
        /// the table list is rebuilt either way.
        /// </summary>
        private void comboBoxResultsFiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_updateState.IsUpdating)
                return;

            int chosenIndex = comboBoxResultsFiles.SelectedIndex;

            ResultsDocument chosenResultsDoc = chosenIndex >= 0
                ? m_resultsDocuments[chosenIndex]
                : null;

            m_chosenResultsDoc = chosenResultsDoc;

            UpdateTables();
        }

        private void comboBoxExperiments_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_updateState.IsUpdating)
                return;

            int chosenIndex = comboBoxExperiments.SelectedIndex;

            Experiment chosenExperiment = chosenIndex >= 0
                ? m_experiments[chosenIndex]
                : null;

            m_chosenExperiment = chosenExperiment;

            UpdateTables();
        }

        private void comboBoxDevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_updateState.IsUpdating)
                return;

            int chosenIndex = comboBoxDevices.SelectedIndex;

            Device chosenDevice = chosenIndex >= 0
                ? m_devices[chosenIndex]
                : null;

            m_chosenDevice = chosenDevice;

            UpdateTables();
        }

        /// <summary>
        /// Lets the user open a results document through the document browser; cancelling leaves
        /// m_chosenResultsDoc null and changes nothing else.
        /// </summary>
        private void buttonBrowseResults_Click(object sender, EventArgs e)
        {
            this.m_chosenResultsDoc = (ResultsDocument)BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(this, 
                new Type[] { typeof(ResultsDocument) }, "ResultsBrowser");

            if (m_chosenResultsDoc != null)
            {
                // Checking the radio may itself trigger a full refresh through
                // sourceRadio_CheckedChanged; the explicit calls below then make sure the new
                // document is listed and selected if it appears among the open documents.
                radioResults.Checked = true;
                UpdateSources();
                UpdateTables();
                UpdateEnables();
            }
        }

        private void comboBoxTable_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (m_updateState.IsUpdating)
                return;

            UpdateColumns();
        }

        /// <summary>
        /// Builds a reference to the chosen table from its root reference and path, or null when no
        /// table is chosen.
        /// </summary>
        private ExternalValue CreateTableReference()
        {
            if (m_chosenTable == null)
                return null;

            RootReference rootRef = m_chosenTable.RootReference;

            return new ExternalValue(rootRef, m_chosenTable.Path, true, true);

        }

        public IReadProperty<bool> ValidInput
        {
            get
            {
                return m_validInput.Reader;
            }
        }

        /// <summary>
        /// Returns null until the choice is complete: a table, a data column and, in pair mode, a
        /// distinct coordinate column.
        /// </summary>
        public SourceColumnSelector.SourceColumn ChosenSource
        {
            get
            {
                ExternalValue refTable = CreateTableReference();

                if (refTable == null)
                    return null;

                if (m_selectCoordColumn)
                {
                    if (m_chosenCoordColumn == null || m_chosenDataColumn == null)
                        return null;

                    if (m_chosenCoordColumn.Equals(m_chosenDataColumn))
                        return null;

                    // A checked box counts only while it is visible, so a stale tick is not
                    // reported once baseline subtraction no longer applies.
                    bool subtractBaseline = checkBoxSubtractBaseline.Visible && checkBoxSubtractBaseline.Checked;

                    return new SourceColumnSelector.SourceColumn(refTable, m_chosenDataColumn.Key, m_chosenCoordColumn.Key, subtractBaseline);
                }
                else
                {
                    if (m_chosenDataColumn == null)
                        return null;

                    // Single-column results carry no coordinate key and never request baseline
                    // subtraction.
                    return new SourceColumnSelector.SourceColumn(refTable, m_chosenDataColumn.Key, null, false);
                }
            }
            // Restores an earlier choice: resolves its table and root, selects the matching source
            // and radio, rebuilds the lists, then selects the table and columns by key. Throws
            // ArgumentNullException for null and ArgumentException for any part that cannot be
            // resolved, possibly after some state has already changed.
            set
            {
                if (value == null)
                    throw new ArgumentNullException();

                TableValue tableValue = value.RefTable.GetReferencedValue(false) as TableValue;

                if (tableValue == null)
                    throw new ArgumentException("Failed to resolve table");

                RootReference rootRef = value.RefTable.GetRootReference(false);

                if (rootRef == null)
                    throw new ArgumentException("Failed to resolve root reference");

                if (rootRef is DeviceRootReference)
                {
                    DeviceRootReference deviceRootRef = (DeviceRootReference)rootRef;

                    m_chosenDevice = deviceRootRef.getDevice();
                    radioDevice.Checked = true;
                }
                else if (rootRef is DocumentRootReference)
                {
                    DocumentRootReference docRootRef = (DocumentRootReference)rootRef;

                    IDocument doc = docRootRef.Document;
                    if (doc is ResultsDocument)
                    {
                        m_chosenResultsDoc = (ResultsDocument)doc;
                        radioResults.Checked = true;
                    }
                    else if (doc is ExperimentResultsDocument)
                    {
                        ExperimentResultsDocument expResultsDoc = (ExperimentResultsDocument)doc;
                        // An experiment's results document is mapped back to its experiment
                        // through the document's FileId.
                        Experiment experiment = ExperimentTracker.Current.GetExperimentWithId(expResultsDoc.FileId);

                        if (experiment == null)
                            throw new ArgumentException("Failed to resolve experiment");

                        m_chosenExperiment = experiment;
                        radioExperiment.Checked = true;
                    }
                    else
                    {
                        throw new ArgumentException("Unknown document type");
                    }
                }
                else
                {
                    throw new ArgumentException("Unknown root reference type");
                }

                UpdateSources();
                UpdateTables();

                // The table entry is found after the rebuild because m_tables only holds the new
                // source's tables once UpdateTables has run.
                SelectableTable selectedTable = FindTable(value.RefTable);

                if (selectedTable == null)
                    throw new ArgumentException("Failed to resolve table");

                // Selecting the table outside an update fires the table handler, which already
                // runs UpdateColumns once.
                comboBoxTable.SelectedItem=selectedTable;

                // Set before UpdateColumns so that the stored flag is in place when the checkbox
                // visibility is recomputed.
                checkBoxSubtractBaseline.Checked = value.SubtractBaseline;

                UpdateColumns();

                // The stored column keys override the defaults UpdateColumns just picked; a key
                // not offered leaves its box unselected, so ValidInput then reports false.
                if (m_selectCoordColumn)
                {
                    SelectableColumn dataSelectable = FindColumn(comboBoxPairDataColumn, value.KeyDataColumn);
                    comboBoxPairDataColumn.SelectedItem = dataSelectable;

                    SelectableColumn coordSelectable = FindColumn(comboBoxPairCoordColumn,  value.KeyCoordColumn);
                    comboBoxPairCoordColumn.SelectedItem = coordSelectable;
                }
                else
                {
                    SelectableColumn dataColumn = FindColumn(comboBoxColumn, value.KeyDataColumn);
                    comboBoxColumn.SelectedItem = dataColumn;
                }

                UpdateEnables();
            }
        }

        /// <summary>
        /// Matches by the resolved value itself, compared with ==, rather than by path, and returns
        /// null when no listed table yields that value.
        /// </summary>
        private SelectableTable FindTable(ExternalValue refTable)
        {
            Value value = refTable.GetReferencedValue(false);

            foreach (SelectableTable candidateTable in m_tables)
            {
                if (candidateTable.RootReference.GetValue(candidateTable.Path)==value)
                {
                    return candidateTable;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks a column up by key among the items currently in the given box.
        /// </summary>
        private SelectableColumn FindColumn(ComboBox comboBox, string keyColumn)
        {
            foreach (SelectableColumn selectable in comboBox.Items)
            {
                if (selectable.Key == keyColumn)
                    return selectable;
            }

            return null;
        }

        /// <summary>
        /// Method form of the ChosenSource getter.
        /// </summary>
        public SourceColumnSelector.SourceColumn GetChosenSource()
        {
            return ChosenSource;
        }

        /// <summary>
        /// The column handlers do not check the update state, so the chosen columns track every
        /// selection change, programmatic or by the user.
        /// </summary>
        private void comboBoxPairCoordColumn_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_chosenCoordColumn = (SelectableColumn)comboBoxPairCoordColumn.SelectedItem;

            UpdateSubtractBaseline();
            UpdateEnables();
        }

        private void comboBoxPairDataColumn_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_chosenDataColumn = (SelectableColumn)comboBoxPairDataColumn.SelectedItem;

            UpdateSubtractBaseline();
            UpdateEnables(); 
        }

        private void comboBoxColumn_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_chosenDataColumn = (SelectableColumn)comboBoxColumn.SelectedItem;

            UpdateSubtractBaseline();
            UpdateEnables();
        }
    }
}
