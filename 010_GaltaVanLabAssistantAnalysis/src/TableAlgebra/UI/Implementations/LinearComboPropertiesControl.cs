/*
 * Edits the operand list of a calculated table that forms a weighted sum of source table columns,
 * showing each operand as a Source and Weight row in a DevExpress grid. The constructor reads the
 * stored operands from the table's evaluator data set into an in-memory list of TermRecord rows.
 * The add, replace and remove actions change only that list. Each one rebinds the grid, recomputes
 * the suggested quantity and unit, and updates the Modified and Valid flags. Nothing is written
 * back until ApplyProperties copies the list into the "operands" vector and clears Modified. The
 * combination type, read once, decides whether a term carries only a value column or also a
 * coordinate column and a baseline flag.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.ComponentModel;
using GaltaVan.ComponentModel.UI;
using GaltaVan.ComponentModel.Design;
using GaltaVan.Configuration;
using GaltaVan.Data;
using GaltaVan.Drawing;
using GaltaVan.Documents;
using GaltaVan.Drawing.SVG;
using GaltaVan.Scripting;

using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Data;
using GaltaVan.LabAssistant.DataSources;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Diagram;
using GaltaVan.LabAssistant.Elements;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Devices.RunSequences;

using DevExpress.XtraGrid;
using DataSet = GaltaVan.DataSets.DataSet;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations {
    public class LinearComboPropertiesControl : UserControl, IDataSetProvider,
        ITableCalculatorEvaluatorInterface, ITableCalculatorPropertiesInterface, IDisplayStateListener {

        /// <summary>
        /// Validity flag exposed read-only through ITableCalculatorPropertiesInterface.Valid.
        /// UpdateValid recomputes it after every change and each time the control is shown.
        /// </summary>
        private Property<bool> m_valid = new Property<bool>(false);

        /// <summary>
        /// Set by any edit to the term list or a cell and cleared only by ApplyProperties, so it
        /// tracks changes not yet written back.
        /// </summary>
        private Property<bool> m_modified = new Property<bool>(false);

        private readonly TableValue m_table;

        /// <summary>
        /// Evaluator data set of the edited table. It holds "combinationType" and the "operands"
        /// vector, which ExtractTerms reads and ApplyProperties rewrites.
        /// </summary>
        private readonly DataSet m_evaluatorData;

        /// <summary>
        /// Fixed for the life of the control. ByOrdinal terms have no coordinate column; every
        /// other type takes a value column and a coordinate column from one table.
        /// </summary>
        private readonly CombinationType m_combinationType;

        /// <summary>
        /// Working copy of the operands, in stored order. The grid is bound to an array snapshot of
        /// it, so every change to the list must be followed by UpdateTable.
        /// </summary>
        private List<TermRecord> m_terms;

        /// <summary>
        /// True when two or more terms resolve to the same table object, as computed by
        /// FindCommonTables on each UpdateTable.
        /// </summary>
        private bool m_useFullNames;

        /// <summary>
        /// Registers this control as the property editor for the linear combination evaluator key.
        /// It also adds a "Linear combination" entry to the calculated-table creation list, whose
        /// first phase comes from CreateCoordLinearComboIntroPhase.
        /// </summary>
        internal static void Register() {
            PropEditorFactoryManager.Instance.RegisterEditor(LinearComboFactory.KeyEvaluator,
                                                             typeof(LinearComboPropertiesControl));
            CalculatedTableCreatorManager.Register(
                CreateCoordLinearComboIntroPhase, "Linear combination",
                "A weighted sum of source tables. Source points are interpolated at matching coordinates.");
        }

        /// <summary>
        /// Supplies the first creation phase for the entry registered above.
        /// </summary>
        private static ICreationPhase CreateCoordLinearComboIntroPhase() {
            return new LinearComboCreationControl();
        }

        /// <summary>
        /// Quantity and unit shared by all terms' value columns, or null where they differ.
        /// UpdateSuggestedQuantityAndUnit fills both; the evaluator interface exposes them.
        /// </summary>
        private Property<string> m_suggestedQuantity = new Property<string>(null);

        private Property<string> m_suggestedUnit = new Property<string>(null);

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.buttonRemoveMeasurement = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.gridControl = new DevExpress.XtraGrid.GridControl();
            this.gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.gridColumnSource = new DevExpress.XtraGrid.Columns.GridColumn();
            this.repositoryCBSource = new DevExpress.XtraEditors.Repository.RepositoryItemComboBox();
            this.gridColumnWeight = new DevExpress.XtraGrid.Columns.GridColumn();
            this.repositoryWeight = new DevExpress.XtraEditors.Repository.RepositoryItemTextEdit();
            this.gridView2 = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.buttonAddTerm = new System.Windows.Forms.Button();
            this.buttonRemove = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryCBSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryWeight)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView2)).BeginInit();
            this.SuspendLayout();
            // 
            // buttonRemoveMeasurement
            // 
            this.buttonRemoveMeasurement.Location = new System.Drawing.Point(6, 198);
            this.buttonRemoveMeasurement.Name = "buttonRemoveMeasurement";
            this.buttonRemoveMeasurement.Size = new System.Drawing.Size(129, 23);
            this.buttonRemoveMeasurement.TabIndex = 9;
            this.buttonRemoveMeasurement.Text = "Remove measurement";
            this.buttonRemoveMeasurement.UseVisualStyleBackColor = true;
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(6, 169);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(129, 23);
            this.button1.TabIndex = 8;
            this.button1.Text = "Add measurement...";
            this.button1.UseVisualStyleBackColor = true;
            // 
            // gridControl
            // 
            this.gridControl.EmbeddedNavigator.Name = "";
            this.gridControl.Location = new System.Drawing.Point(6, 3);
            this.gridControl.MainView = this.gridView;
            this.gridControl.Name = "gridControl";
            this.gridControl.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.repositoryCBSource,
            this.repositoryWeight});
            this.gridControl.Size = new System.Drawing.Size(344, 200);
            this.gridControl.TabIndex = 0;
            this.gridControl.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView,
            this.gridView2});
            // 
            // gridView
            // 
            this.gridView.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.gridColumnSource,
            this.gridColumnWeight});
            this.gridView.GridControl = this.gridControl;
            this.gridView.Name = "gridView";
            this.gridView.OptionsView.ShowGroupPanel = false;
            this.gridView.OptionsView.ShowIndicator = false;
            this.gridView.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowOnlyInEditor;
            this.gridView.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.gridView_FocusedRowChanged);
            // 
            // gridColumnSource
            // 
            this.gridColumnSource.Caption = "Source";
            this.gridColumnSource.ColumnEdit = this.repositoryCBSource;
            this.gridColumnSource.FieldName = "Source";
            this.gridColumnSource.Name = "gridColumnSource";
            this.gridColumnSource.OptionsColumn.AllowIncrementalSearch = false;
            this.gridColumnSource.OptionsColumn.AllowMove = false;
            this.gridColumnSource.OptionsColumn.AllowSize = false;
            this.gridColumnSource.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.gridColumnSource.Visible = true;
            this.gridColumnSource.VisibleIndex = 0;
            this.gridColumnSource.Width = 231;
            // 
            // repositoryCBSource
            // 
            this.repositoryCBSource.AllowFocused = false;
            this.repositoryCBSource.AutoHeight = false;
            this.repositoryCBSource.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton("bnEllipsis", DevExpress.XtraEditors.Controls.ButtonPredefines.Ellipsis),
            new DevExpress.XtraEditors.Controls.EditorButton("bnCombo", DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.repositoryCBSource.CycleOnDblClick = false;
            this.repositoryCBSource.Name = "repositoryCBSource";
            this.repositoryCBSource.ShowDropDown = DevExpress.XtraEditors.Controls.ShowDropDown.Never;
            this.repositoryCBSource.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            this.repositoryCBSource.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.repositoryCBSource_ButtonClick);
            this.repositoryCBSource.SelectedIndexChanged += new System.EventHandler(this.repositoryCBSource_SelectedIndexChanged);
            // 
            // gridColumnWeight
            // 
            this.gridColumnWeight.Caption = "Weight";
            this.gridColumnWeight.ColumnEdit = this.repositoryWeight;
            this.gridColumnWeight.FieldName = "Weight";
            this.gridColumnWeight.Name = "gridColumnWeight";
            this.gridColumnWeight.OptionsColumn.AllowIncrementalSearch = false;
            this.gridColumnWeight.OptionsColumn.AllowMove = false;
            this.gridColumnWeight.OptionsColumn.AllowSize = false;
            this.gridColumnWeight.OptionsColumn.AllowSort = DevExpress.Utils.DefaultBoolean.False;
            this.gridColumnWeight.Visible = true;
            this.gridColumnWeight.VisibleIndex = 1;
            this.gridColumnWeight.Width = 92;
            // 
            // repositoryWeight
            // 
            this.repositoryWeight.AutoHeight = false;
            this.repositoryWeight.Name = "repositoryWeight";
            this.repositoryWeight.EditValueChanged += new System.EventHandler(this.repositoryWeight_EditValueChanged);
            // 
            // gridView2
            // 
            this.gridView2.GridControl = this.gridControl;
            this.gridView2.Name = "gridView2";
            // 
            // buttonAddTerm
            // 
            this.buttonAddTerm.Location = new System.Drawing.Point(356, 3);
            this.buttonAddTerm.Name = "buttonAddTerm";
            this.buttonAddTerm.Size = new System.Drawing.Size(75, 23);
            this.buttonAddTerm.TabIndex = 1;
            this.buttonAddTerm.Text = "Add...";
            this.buttonAddTerm.UseVisualStyleBackColor = true;
            this.buttonAddTerm.Click += new System.EventHandler(this.buttonAddTerm_Click);
            // 
            // buttonRemove
            // 
            this.buttonRemove.Location = new System.Drawing.Point(356, 32);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.Size = new System.Drawing.Size(75, 23);
            this.buttonRemove.TabIndex = 2;
            this.buttonRemove.Text = "Remove";
            this.buttonRemove.UseVisualStyleBackColor = true;
            this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            // 
            // LinearComboPropertiesControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.buttonRemove);
            this.Controls.Add(this.buttonAddTerm);
            this.Controls.Add(this.gridControl);
            this.Name = "LinearComboPropertiesControl";
            this.Size = new System.Drawing.Size(742, 412);
            ((System.ComponentModel.ISupportInitialize)(this.gridControl)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryCBSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repositoryWeight)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView2)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
        #region Public constructor

        /// <summary>
        /// Evaluator data and combination type are read before InitializeComponent. Terms are
        /// extracted only afterwards, because UpdateTable binds them to gridControl, which
        /// InitializeComponent creates.
        /// </summary>
        public LinearComboPropertiesControl(TableValue table, bool applicable) {
            m_table = table;
            m_evaluatorData = TableCalculator.GetEvaluatorData(m_table);
            // The stored raw integer is cast directly to CombinationType.
            m_combinationType = (CombinationType)m_evaluatorData.getRawInteger("combinationType");

            InitializeComponent();

            m_terms = ExtractTerms(m_evaluatorData, m_combinationType);
            UpdateTable();
            UpdateSuggestedQuantityAndUnit();
        }

        #endregion
        #region Public properties

        /// <summary>
        /// Reports the last FindCommonTables result; only UpdateTable refreshes it.
        /// </summary>
        internal bool UseFullNames {
            get { return m_useFullNames; }
        }

        #endregion
        #region Private implementation methods

        /// <summary>
        /// Guards the weight editor against re-entrant posting; see
        /// repositoryWeight_EditValueChanged.
        /// </summary>
        private readonly UpdatingState m_updatingState = new UpdatingState();

        internal bool IsUpdating {
            get { return m_updatingState.IsUpdating; }
        }

        /// <summary>
        /// Builds one TermRecord per entry of the "operands" vector under a read lock, taking each
        /// weight from "weight" and the source from "source". A by-ordinal source is a single table
        /// and key column. For any other type it reads a table source pair: the table and value
        /// column come from the value source, the coordinate column from the coordinate source,
        /// plus the baseline flag. An empty vector gives an empty list.
        /// </summary>
        private List<TermRecord> ExtractTerms(DataSet evaluatorData, CombinationType combinationType) {
            VectorValue operands = evaluatorData.getVector("operands");

            using (operands.Lock(LockType.READ)) {
                List<TermRecord> terms = new List<TermRecord>();
                for (int iOperand = 0; iOperand < operands.Count; iOperand++) {
                    DataSet operandData = (DataSet)operands[iOperand];
                    double weight = operandData.getRawFloat("weight");

                    CellSource cellSource;
                    if (combinationType == CombinationType.ByOrdinal) {
                        TableSource source = TableSource.GetSource(operandData, "source");
                        cellSource = new CellSource(this, source.Table, source.KeyColumn, null, false);
                    } else {
                        TableSourcePair source = TableSourcePair.GetCoordSource(operandData, "source");
                        cellSource = new CellSource(this, source.ValueSource.Table, source.ValueSource.KeyColumn,
                                                    source.CoordSource.KeyColumn, source.SubtractBaseline);
                    }

                    terms.Add(new TermRecord(this, cellSource, weight));
                }
                return terms;
            }
        }

        /// <summary>
        /// Enables Remove only when the focused row handle maps to an existing term. With an empty
        /// grid or no focused data row, the index falls outside 0..Count-1 and the button is
        /// disabled.
        /// </summary>
        private void UpdateEnables() {
            int iRowHandle = gridView.FocusedRowHandle;
            int iTerm = gridView.GetDataSourceRowIndex(iRowHandle);
            bool focused = iTerm >= 0 && iTerm < m_terms.Count;

            buttonRemove.Enabled = focused;
        }

        /// <summary>
        /// Returns true as soon as a term resolves to a table already seen, comparing by reference.
        /// Terms without a source, a reference or a resolvable table are skipped. For example,
        /// terms on tables A, B, A return true at the third term, while A, B, C return false.
        /// </summary>
        private bool FindCommonTables(TermRecord[] records) {
            ReferenceDictionary<TableValue, bool> tables = new ReferenceDictionary<TableValue, bool>();

            for (int i = 0; i < records.Length; i++) {
                CellSource source = records[i].Source;
                if (source != null) {
                    ExternalValue refTable = source.RefTable;
                    if (refTable != null) {
                        TableValue table = refTable.GetReferencedValue(false) as TableValue;
                        if (table != null) {
                            if (tables.ContainsKey(table))
                                return true;
                            tables[table] = true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rebinds the grid to a fresh array so it sees additions and removals, then refreshes the
        /// Remove button and the validity flag.
        /// </summary>
        private void UpdateTable() {
            TermRecord[] records = m_terms.ToArray();
            m_useFullNames = FindCommonTables(records);

            gridControl.DataSource = records;

            UpdateEnables();
            UpdateValid();
        }

        /// <summary>
        /// Checks terms in list order and returns the first problem found, or null when every term
        /// passes, so an empty term list counts as valid. Each term needs a weight, a source, a
        /// table reference and a value column. It also needs a coordinate column unless the type is
        /// by ordinal, a resolvable table, and no dependency cycle between the edited table and
        /// that source table.
        /// </summary>
        public ValidationErrors ValidateProperties() {
            for (int i = 0; i < m_terms.Count; i++) {
                TermRecord record = m_terms[i];

                if (record.WeightValue == null)
                    return new ValidationErrors("No weight specified");

                CellSource source = record.Source;
                if (source == null)
                    return new ValidationErrors("No source specified");
                if (source.RefTable == null)
                    return new ValidationErrors("No valid source table specified");
                if (source.KeyDataColumn == null)
                    return new ValidationErrors("Illegal column");
                if (m_combinationType != CombinationType.ByOrdinal && source.KeyCoordColumn == null)
                    return new ValidationErrors("No coordinate column specified");

                TableValue table = source.RefTable.GetReferencedValue(false) as TableValue;
                if (table == null)
                    return new ValidationErrors("Failed to resolve source table");
                if (CycleDetector.DetectCycle(m_table, table))
                    return new ValidationErrors("The dependency graph contains a cycle");
            }
            return null;
        }

        /// <summary>
        /// Valid is true exactly when ValidateProperties reports no errors.
        /// </summary>
        private void UpdateValid() {
            ValidationErrors errors = ValidateProperties();
            m_valid.Set(errors == null);
        }
        #endregion
        #region Public properties and methods

        IReadProperty<bool> ITableCalculatorPropertiesInterface.Valid {
            get { return m_valid.Reader; }
        }

        IReadProperty<bool> ITableCalculatorPropertiesInterface.Modified {
            get { return m_modified.Reader; }
        }

        /// <summary>
        /// Writes the terms into the "operands" vector by position: existing entries are
        /// overwritten, missing ones appended, and surplus entries removed from the end. With three
        /// stored operands and two terms, entries 0 and 1 are rewritten and entry 2 is dropped.
        /// Modified is cleared afterwards.
        /// </summary>
        void ITableCalculatorPropertiesInterface.ApplyProperties() {
            VectorValue operands = m_evaluatorData.getVector("operands");

            using (operands.Lock(LockType.READ)) {
                for (int i = 0; i < m_terms.Count; i++) {
                    TermRecord record = m_terms[i];

                    // Make sure we have such a set
                    DataSet operandData;
                    if (i < operands.Count) {
                        operandData = (DataSet)operands[i];
                    } else {
                        operandData = new DataSet();
                        operands.Add(operandData);
                    }

                    // Store the weight
                    operandData.setFloat("weight", record.WeightValue.FromNullable());

                    CellSource source = record.Source;
                    if (m_combinationType == CombinationType.ByOrdinal) {
                        TableSource ts = new TableSource(source.RefTable, source.KeyDataColumn);
                        // Store the source (table and key column)
                        TableSource.SetSource(operandData, "source", ts);
                    } else {
                        // Value and coordinate sources both point at the term's one table and
                        // differ only in column.
                        TableSource sourceOrdinate = new TableSource(source.RefTable, source.KeyDataColumn);
                        TableSource sourceCoord = new TableSource(source.RefTable, source.KeyCoordColumn);
                        TableSourcePair sourcePair = new TableSourcePair(sourceCoord, sourceOrdinate,
                                                                         source.SubtractBaseline);
                        // Store the source
                        TableSourcePair.SetCoordSource(operandData, "source", sourcePair);
                    }
                }
                while (operands.Count > m_terms.Count)
                    operands.RemoveAt(operands.Count - 1);

                m_modified.Set(false);
            }
        }

        DataSet IDataSetProvider.getDataSet() {
            return m_evaluatorData;
        }

        /// <summary>
        /// Tells the table calculator which column information the user may edit. By-ordinal
        /// results have only a data column; the interpolation, coordinate and baseline types also
        /// have a coordinate column. Any other value throws.
        /// </summary>
        ColumnInfoEditFlags ITableCalculatorEvaluatorInterface.ColumnInfoEditFlags {
            get {
                switch (m_combinationType) {
                case CombinationType.ByInterpolation:
                    return ColumnInfoEditFlags.DataInfo | ColumnInfoEditFlags.CoordInfo;
                case CombinationType.ByOrdinal:
                    return ColumnInfoEditFlags.DataInfo;
                case CombinationType.SubBaseline:
                case CombinationType.ByCoord:
                    return ColumnInfoEditFlags.DataInfo | ColumnInfoEditFlags.CoordInfo;
                default:
                    throw new Exception();
                }
            }
        }

        IReadProperty<string> ITableCalculatorEvaluatorInterface.SuggestedQuantity {
            get { return m_suggestedQuantity; }
        }

        IReadProperty<string> ITableCalculatorEvaluatorInterface.SuggestedUnit {
            get { return m_suggestedUnit; }
        }

        /// <summary>
        /// The first term sets the candidate quantity and unit, and each later term that differs
        /// clears that candidate to null. For example, units "V", "V", "mV" give a null unit, while
        /// an equal quantity survives. An empty term list sets both to null. If any term's table
        /// cannot be resolved, or an exception is thrown, success stays false and the finally block
        /// resets both suggestions to null.
        /// </summary>
        private void UpdateSuggestedQuantityAndUnit() {
            bool success = false;
            try {
                string suggQuantity = null;
                string suggUnit = null;

                for (int iTerm = 0; iTerm < m_terms.Count; iTerm++) {
                    TermRecord record = m_terms[iTerm];
                    TableValue source = record.Source.RefTable.GetReferencedValue(false) as TableValue;
                    if (source == null)
                        return;

                    string cellQuantity = source.getColumnQuantity(record.Source.KeyDataColumn);
                    string cellUnit = source.getColumnUnit(record.Source.KeyDataColumn);
                    if (iTerm == 0) {
                        suggQuantity = cellQuantity;
                        suggUnit = cellUnit;
                    } else {
                        if (suggQuantity != cellQuantity)
                            suggQuantity = null;
                        if (suggUnit != cellUnit)
                            suggUnit = null;
                    }
                }

                success = true;
                m_suggestedQuantity.Set(suggQuantity);
                m_suggestedUnit.Set(suggUnit);
            } finally {
                if (!success) {
                    m_suggestedQuantity.Set(null);
                    m_suggestedUnit.Set(null);
                }
            }
        }

        #endregion
        #region Delegates and callbacks

        /// <summary>
        /// Moves the selection to a neighbour before removing. Normally that is the same index,
        /// which the following term slides into, or the previous index when removing the last term.
        /// With three terms, removing index 2 selects index 1, and removing the only term selects
        /// nothing. Handles that map to no term are ignored.
        /// </summary>
        private void RemoveTerm(int rowHandle) {
            int iTerm = gridView.GetDataSourceRowIndex(rowHandle);

            if (iTerm < 0 || iTerm >= m_terms.Count)
                return;

            int iNextTerm = iTerm;
            if (iNextTerm >= m_terms.Count - 1)
                iNextTerm--;

            if (iNextTerm >= 0) {
                int nextRowHandle = gridView.GetRowHandle(iNextTerm);
                gridView.SelectRow(nextRowHandle);
            }

            m_terms.RemoveAt(iTerm);
            UpdateTable();
            UpdateSuggestedQuantityAndUnit();

            SomethingWasModified();
        }

        private void buttonRemove_Click(object sender, EventArgs e) {
            int iRow = gridView.FocusedRowHandle;
            RemoveTerm(iRow);
        }

        /// <summary>
        /// Focus changes re-evaluate whether Remove is enabled.
        /// </summary>
        private void gridView_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e) {
            UpdateEnables();
        }

        /// <summary>
        /// Only the ellipsis button acts. It opens a source selector prefilled with the focused
        /// term's current source: the single-column selector for by-ordinal combinations and the
        /// pair selector otherwise. A null result leaves the term unchanged.
        /// </summary>
        private void repositoryCBSource_ButtonClick(object sender, DevExpress.XtraEditors.Controls.ButtonPressedEventArgs e) {
            if (object.Equals(e.Button.Tag, "bnEllipsis")) {
                int iRowHandle = gridView.FocusedRowHandle;
                TermRecord record = m_terms[iRowHandle];
                CellSource cellSource = record.Source;

                if (m_combinationType == CombinationType.ByOrdinal) {
                    SourceColumnSelector.SourceColumn source = new SourceColumnSelector.SourceColumn(
                        cellSource.RefTable, cellSource.KeyDataColumn, null, false);
                    SourceColumnSelector.SourceColumn newSource = SourceColumnSelector.SelectSingleSource(this, null, null, source);

                    if (newSource == null)
                        return;

                    cellSource = new CellSource(this, newSource.RefTable, newSource.KeyDataColumn, null, false);
                } else {
                    SourceColumnSelector.SourceColumn source = new SourceColumnSelector.SourceColumn(
                        cellSource.RefTable, cellSource.KeyDataColumn, cellSource.KeyCoordColumn, cellSource.SubtractBaseline);
                    SourceColumnSelector.SourceColumn newSource = SourceColumnSelector.SelectSourcePair(this, null, null, null, null, source);

                    if (newSource == null)
                        return;

                    cellSource = new CellSource(this, newSource.RefTable, newSource.KeyDataColumn,
                        newSource.KeyCoordColumn, newSource.SubtractBaseline);
                }

                // The replacement term keeps the old weight; only the source changes.
                m_terms[iRowHandle] = new TermRecord(this, cellSource, record.WeightValue);
                this.UpdateTable();
                UpdateSuggestedQuantityAndUnit();

                SomethingWasModified();
            }
        }

        private void repositoryCBSource_SelectedIndexChanged(object sender, EventArgs e) {
            Console.WriteLine("New source selected");
        }

        /// <summary>
        /// Adds a term after the user picks a source; a null result from the selector adds nothing.
        /// The new term has no weight, so validation reports "No weight specified" until one is
        /// entered.
        /// </summary>
        private void buttonAddTerm_Click(object sender, EventArgs e) {
            CellSource cellSource;
            if (m_combinationType == CombinationType.ByOrdinal) {
                SourceColumnSelector.SourceColumn source = SourceColumnSelector.SelectSingleSource(this, null, null, null);

                if (source == null)
                    return;

                cellSource = new CellSource(this, source.RefTable, source.KeyDataColumn, null, false);
            } else {
                SourceColumnSelector.SourceColumn source = SourceColumnSelector.SelectSourcePair(this, null, null, null, null, null);

                if (source == null)
                    return;

                cellSource = new CellSource(this, source.RefTable, source.KeyDataColumn, source.KeyCoordColumn, source.SubtractBaseline);
            }

            TermRecord term = new TermRecord(this, cellSource, null);
            m_terms.Add(term);
            UpdateTable();
            UpdateSuggestedQuantityAndUnit();

            SomethingWasModified();
        }

        /// <summary>
        /// Every edit path funnels here: it marks unsaved changes and re-runs validation.
        /// </summary>
        private void SomethingWasModified() {
            m_modified.Set(true);
            UpdateValid();
        }

        /// <summary>
        /// Lets other classes in the assembly report a cell edit; it behaves exactly like
        /// SomethingWasModified.
        /// </summary>
        internal void CellWasModified() {
            SomethingWasModified();
        }

        #endregion
        #region GaltaVan.UI.IDisplayStateListener Members

        /// <summary>
        /// Re-validates each time the control is shown, so table resolution and the cycle check
        /// reflect the current state.
        /// </summary>
        void IDisplayStateListener.OnShow() {
            UpdateValid();
        }

        void IDisplayStateListener.OnHide() {
        }

        #endregion

        #region Weight cell support

        /// <summary>
        /// Pushes the typed weight into the bound row as it changes, rather than when the cell is
        /// left. PostEditor runs inside an update scope, so if it raises this event again the
        /// IsUpdating check returns early instead of posting recursively.
        /// </summary>
        private void repositoryWeight_EditValueChanged(object sender, EventArgs e) {
            if (m_updatingState.IsUpdating)
                return;

            DevExpress.XtraEditors.TextEdit textEdit = (DevExpress.XtraEditors.TextEdit)sender;

            using (m_updatingState.BeginUpdate()) {
                gridView.PostEditor();
            }
        }

        #endregion

        #region Creation Phase control

        private System.ComponentModel.IContainer components;
        private Button buttonRemoveMeasurement;
        private Button button1;
        private DevExpress.XtraGrid.GridControl gridControl;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView2;
        private DevExpress.XtraGrid.Columns.GridColumn gridColumnSource;
        private DevExpress.XtraGrid.Columns.GridColumn gridColumnWeight;
        private Button buttonAddTerm;
        private Button buttonRemove;
        private DevExpress.XtraEditors.Repository.RepositoryItemComboBox repositoryCBSource;
        private DevExpress.XtraEditors.Repository.RepositoryItemTextEdit repositoryWeight;

        /// <summary>
        /// Builds a new, empty linear-combination table for one combination type. By-interpolation
        /// uses the default data and time column info, by-coordinate a coordinate column named
        /// "Time" in "s", and subtract-baseline the default coordinate info. By-ordinal gets no
        /// coordinate column, and any other type throws NotImplementedException.
        /// </summary>
        private class Creator : ITableCreator {

            private readonly CombinationType m_comboType;

            internal Creator(CombinationType comboType) {
                m_comboType = comboType;
            }

            #region ITableCreator Members

            TableValue ITableCreator.Create() {
                switch (m_comboType) {
                case CombinationType.ByInterpolation:
                    TableCalculator.ColumnInfo outputInfoDataCoord = TableCalculator.DefaultColumnInfoData;
                    TableCalculator.ColumnInfo outputInfoCoordCoord = TableCalculator.DefaultColumnInfoTime;
                    return LinearComboFactory.CreateLinearCombination(outputInfoDataCoord, outputInfoCoordCoord, new LinearTerm[0]);
                case CombinationType.ByCoord:
                    TableCalculator.ColumnInfo outputInfoDataByCoord = TableCalculator.DefaultColumnInfoData;
                    TableCalculator.ColumnInfo outputInfoCoordByCoord = new TableCalculator.ColumnInfo(TableCalculator.DefaultKeyColumnCoord, "Time", "Time", "s");
                    return LinearComboFactory.CreateLinearCombination(outputInfoDataByCoord, outputInfoCoordByCoord, new LinearTerm[0]);
                case CombinationType.SubBaseline:
                    TableCalculator.ColumnInfo outputInfoDataBase = TableCalculator.DefaultColumnInfoData;
                    TableCalculator.ColumnInfo outputInfoCoordBase = TableCalculator.DefaultColumnInfoCoord;
                    return LinearComboFactory.CreateLinearCombination(outputInfoDataBase, outputInfoCoordBase, new LinearTerm[0]);
                case CombinationType.ByOrdinal:
                    TableCalculator.ColumnInfo outputInfoDataOrd = TableCalculator.DefaultColumnInfoData;
                    return LinearComboFactory.CreateLinearCombination(outputInfoDataOrd, null, new LinearTerm[0]);
                default:
                    throw new NotImplementedException();
                }
            }
            #endregion

        }
        #endregion
    }
}
