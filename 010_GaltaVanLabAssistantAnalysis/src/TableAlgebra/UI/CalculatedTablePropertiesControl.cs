/*
 * Edits a calculated table's name, the quantity and unit of its key data column, and its key
 * coordinate column, and hosts an evaluator-specific editor created by PropEditorFactoryManager in
 * the bottom panel. The constructor wires the editor's Modified, Valid and suggestion properties
 * and drops panels excluded by the combined edit flags or a null name property. It then loads
 * current values while m_updatingState is open, so the change handlers stay silent. User edits
 * raise Modified and trigger revalidation; ValidateProperties checks units before deferring to the
 * editor. ApplyProperties writes all column settings and the editor's data under one table lock,
 * then sets the name.
 */
using System;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.UI.Common;
using GaltaVan.DataSets;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Util;
using System.ComponentModel;
using GaltaVan.LabAssistant.AnalysisCore;
using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.UI.ObjectEditing;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI {
    public class CalculatedTablePropertiesControl : UserControl, IDataSetProvider, ITableCalculatorPropertiesInterface, IDisplayStateListener {
        /// <summary>
        /// Open while code fills fields; the change handlers check IsUpdating so that programmatic
        /// text does not count as a user edit.
        /// </summary>
        private readonly UpdatingState m_updatingState = new UpdatingState();
        /// <summary>
        /// Valid and Modified are exposed read-only through their Reader; Modified starts false.
        /// </summary>
        private readonly Property<bool> m_valid = new Property<bool>();
        private readonly Property<bool> m_modified = new Property<bool>(false);

        private System.ComponentModel.IContainer components;
        private Label label1;
        private TextBox editTableName;
        private Label label2;
        private Panel panelEvaluatorPropEditor;
        private readonly TableValue m_table;
        private readonly ReadWriteProperty<string> m_nameProperty;
        private readonly ColumnInfoEditFlags m_propertiesEditMask;
        private readonly GaltaVan.DataSets.DataSet m_evaluatorData;
        private readonly ITableCalculatorEvaluatorInterface m_evaluatorDataEditor;
        private readonly Control m_evaluatorControl;
        /// <summary>
        /// The evaluator's flags ANDed with the caller's mask; this decides which panels stay and
        /// which fields are validated and written.
        /// </summary>
        private readonly ColumnInfoEditFlags m_columnInfoEditFlags;
        /// <summary>
        /// Once set, the evaluator's suggested quantity or unit no longer overwrites the field;
        /// nothing in this class clears these flags.
        /// </summary>
        private bool m_quantityManuallyModified;
        private bool m_unitManullyModified;
        private TextBox editOutputQuantity;
        private Label label3;
        private TextBox editOutputUnit;
        private Panel panelCoordColumnSettings;
        private Panel panelDataColumnSettings;
        private TextBox editCoordUnit;
        private Label label5;
        private TextBox editCoordQuantity;
        private RadioButton radioCoordSpecified;
        private RadioButton radioCoordAbsoluteTime;
        private Panel panelName;
        private Label label4;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.label1 = new System.Windows.Forms.Label();
            this.editTableName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.panelEvaluatorPropEditor = new System.Windows.Forms.Panel();
            this.editOutputQuantity = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.editOutputUnit = new System.Windows.Forms.TextBox();
            this.panelCoordColumnSettings = new System.Windows.Forms.Panel();
            this.editCoordUnit = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.editCoordQuantity = new System.Windows.Forms.TextBox();
            this.radioCoordSpecified = new System.Windows.Forms.RadioButton();
            this.radioCoordAbsoluteTime = new System.Windows.Forms.RadioButton();
            this.label4 = new System.Windows.Forms.Label();
            this.panelDataColumnSettings = new System.Windows.Forms.Panel();
            this.panelName = new System.Windows.Forms.Panel();
            this.panelCoordColumnSettings.SuspendLayout();
            this.panelDataColumnSettings.SuspendLayout();
            this.panelName.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 7);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(66, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Table name:";
            // 
            // editTableName
            // 
            this.editTableName.Location = new System.Drawing.Point(91, 4);
            this.editTableName.Name = "editTableName";
            this.editTableName.Size = new System.Drawing.Size(156, 20);
            this.editTableName.TabIndex = 1;
            this.editTableName.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(3, 7);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(82, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "Output quantity:";
            // 
            // panelEvaluatorPropEditor
            // 
            this.panelEvaluatorPropEditor.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelEvaluatorPropEditor.Location = new System.Drawing.Point(0, 103);
            this.panelEvaluatorPropEditor.Name = "panelEvaluatorPropEditor";
            this.panelEvaluatorPropEditor.Size = new System.Drawing.Size(600, 363);
            this.panelEvaluatorPropEditor.TabIndex = 3;
            // 
            // editOutputQuantity
            // 
            this.editOutputQuantity.Location = new System.Drawing.Point(91, 4);
            this.editOutputQuantity.Name = "editOutputQuantity";
            this.editOutputQuantity.Size = new System.Drawing.Size(156, 20);
            this.editOutputQuantity.TabIndex = 4;
            this.editOutputQuantity.TextChanged += new System.EventHandler(this.editQuantity_TextChanged);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(266, 7);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(29, 13);
            this.label3.TabIndex = 5;
            this.label3.Text = "Unit:";
            // 
            // editOutputUnit
            // 
            this.editOutputUnit.Location = new System.Drawing.Point(301, 4);
            this.editOutputUnit.Name = "editOutputUnit";
            this.editOutputUnit.Size = new System.Drawing.Size(62, 20);
            this.editOutputUnit.TabIndex = 6;
            this.editOutputUnit.TextChanged += new System.EventHandler(this.editUnit_TextChanged);
            // 
            // panelCoordColumnSettings
            // 
            this.panelCoordColumnSettings.Controls.Add(this.editCoordUnit);
            this.panelCoordColumnSettings.Controls.Add(this.label5);
            this.panelCoordColumnSettings.Controls.Add(this.editCoordQuantity);
            this.panelCoordColumnSettings.Controls.Add(this.radioCoordSpecified);
            this.panelCoordColumnSettings.Controls.Add(this.radioCoordAbsoluteTime);
            this.panelCoordColumnSettings.Controls.Add(this.label4);
            this.panelCoordColumnSettings.Location = new System.Drawing.Point(0, 54);
            this.panelCoordColumnSettings.Name = "panelCoordColumnSettings";
            this.panelCoordColumnSettings.Size = new System.Drawing.Size(600, 48);
            this.panelCoordColumnSettings.TabIndex = 7;
            // 
            // editCoordUnit
            // 
            this.editCoordUnit.Location = new System.Drawing.Point(398, 24);
            this.editCoordUnit.Name = "editCoordUnit";
            this.editCoordUnit.Size = new System.Drawing.Size(62, 20);
            this.editCoordUnit.TabIndex = 7;
            this.editCoordUnit.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(363, 27);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(29, 13);
            this.label5.TabIndex = 5;
            this.label5.Text = "Unit:";
            // 
            // editCoordQuantity
            // 
            this.editCoordQuantity.Location = new System.Drawing.Point(188, 24);
            this.editCoordQuantity.Name = "editCoordQuantity";
            this.editCoordQuantity.Size = new System.Drawing.Size(156, 20);
            this.editCoordQuantity.TabIndex = 4;
            this.editCoordQuantity.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // radioCoordSpecified
            // 
            this.radioCoordSpecified.AutoSize = true;
            this.radioCoordSpecified.Location = new System.Drawing.Point(110, 25);
            this.radioCoordSpecified.Name = "radioCoordSpecified";
            this.radioCoordSpecified.Size = new System.Drawing.Size(72, 17);
            this.radioCoordSpecified.TabIndex = 3;
            this.radioCoordSpecified.TabStop = true;
            this.radioCoordSpecified.Text = "Specified:";
            this.radioCoordSpecified.UseVisualStyleBackColor = true;
            this.radioCoordSpecified.CheckedChanged += new System.EventHandler(this.radioCoordSpecified_CheckedChanged);
            // 
            // radioCoordAbsoluteTime
            // 
            this.radioCoordAbsoluteTime.AutoSize = true;
            this.radioCoordAbsoluteTime.Location = new System.Drawing.Point(110, 2);
            this.radioCoordAbsoluteTime.Name = "radioCoordAbsoluteTime";
            this.radioCoordAbsoluteTime.Size = new System.Drawing.Size(88, 17);
            this.radioCoordAbsoluteTime.TabIndex = 2;
            this.radioCoordAbsoluteTime.TabStop = true;
            this.radioCoordAbsoluteTime.Text = "Absolute time";
            this.radioCoordAbsoluteTime.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(3, 4);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(101, 13);
            this.label4.TabIndex = 0;
            this.label4.Text = "Coordinate quantity:";
            // 
            // panelDataColumnSettings
            // 
            this.panelDataColumnSettings.Controls.Add(this.label2);
            this.panelDataColumnSettings.Controls.Add(this.editOutputQuantity);
            this.panelDataColumnSettings.Controls.Add(this.editOutputUnit);
            this.panelDataColumnSettings.Controls.Add(this.label3);
            this.panelDataColumnSettings.Location = new System.Drawing.Point(0, 27);
            this.panelDataColumnSettings.Name = "panelDataColumnSettings";
            this.panelDataColumnSettings.Size = new System.Drawing.Size(600, 27);
            this.panelDataColumnSettings.TabIndex = 8;
            // 
            // panelName
            // 
            this.panelName.Controls.Add(this.label1);
            this.panelName.Controls.Add(this.editTableName);
            this.panelName.Location = new System.Drawing.Point(0, 0);
            this.panelName.Name = "panelName";
            this.panelName.Size = new System.Drawing.Size(600, 27);
            this.panelName.TabIndex = 9;
            // 
            // CalculatedTablePropertiesControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelName);
            this.Controls.Add(this.panelDataColumnSettings);
            this.Controls.Add(this.panelCoordColumnSettings);
            this.Controls.Add(this.panelEvaluatorPropEditor);
            this.Name = "CalculatedTablePropertiesControl";
            this.Size = new System.Drawing.Size(600, 466);
            this.panelCoordColumnSettings.ResumeLayout(false);
            this.panelCoordColumnSettings.PerformLayout();
            this.panelDataColumnSettings.ResumeLayout(false);
            this.panelDataColumnSettings.PerformLayout();
            this.panelName.ResumeLayout(false);
            this.panelName.PerformLayout();
            this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Evaluator data is read before InitializeComponent and the editor is created after it,
		/// because the editor control goes into panelEvaluatorPropEditor, which is built there.
		/// </summary>
		public CalculatedTablePropertiesControl(TableValue table, ReadWriteProperty<string> nameProperty, ColumnInfoEditFlags propertiesEditMask,
            bool applicable) {
            m_table = table;
            m_nameProperty = nameProperty;
            m_propertiesEditMask = propertiesEditMask;
			
			m_evaluatorData = TableCalculator.GetEvaluatorData(table);

            InitializeComponent();

            m_evaluatorDataEditor = PropEditorFactoryManager.Instance.CreateEditor(table, applicable);
			m_evaluatorControl = (Control) m_evaluatorDataEditor;
			m_evaluatorDataEditor.Modified.ValueChanged += new EventHandler<EventArgs<bool>>(evaluator_Modified_ValueChanged);
			m_evaluatorDataEditor.Valid.ValueChanged += evaluator_Valid_ValueChanged;
            if (m_evaluatorDataEditor.SuggestedQuantity != null)
                m_evaluatorDataEditor.SuggestedQuantity.ValueChanged += new EventHandler<EventArgs<string>>(evaluator_SuggestedQuantity_ValueChanged);
            if (m_evaluatorDataEditor.SuggestedUnit != null)
                m_evaluatorDataEditor.SuggestedUnit.ValueChanged += new EventHandler<EventArgs<string>>(evaluator_SuggestedUnit_ValueChanged);

            // A flag survives only if it is in both sets. For example, editor flags
            // DataInfo|CoordInfo with mask DataInfo keep only the data panel.
            m_columnInfoEditFlags = m_evaluatorDataEditor.ColumnInfoEditFlags & propertiesEditMask;
            if (m_nameProperty == null) RemovePanel(panelName);
            if ((m_columnInfoEditFlags & ColumnInfoEditFlags.DataInfo) == 0) RemovePanel(panelDataColumnSettings);
            if ((m_columnInfoEditFlags & ColumnInfoEditFlags.CoordInfo) == 0) RemovePanel(panelCoordColumnSettings);

            panelEvaluatorPropEditor.Controls.Add(m_evaluatorControl);
            m_evaluatorControl.Dock = DockStyle.Fill;

            // Radio Checked changes made during loading are ignored by their handler, so
            // UpdateEnables and UpdateValid run explicitly afterwards.
            RetrieveProperties();

            UpdateEnables();
            UpdateValid();
            // When applicable, the coordinate mode stays as loaded and cannot be switched.
            if (applicable) {
                radioCoordAbsoluteTime.Enabled = false;
                radioCoordSpecified.Enabled = false;
            }
        }

        private void evaluator_Valid_ValueChanged(object sender, EventArgs<bool> e) {
            UpdateValid();
        }

        /// <summary>
        /// Only a true value propagates. The editor reporting false never clears this control's
        /// Modified flag, which only ApplyProperties resets.
        /// </summary>
        private void evaluator_Modified_ValueChanged(object sender, EventArgs<bool> e) {
			if (m_evaluatorDataEditor.Modified.Value) {
				PropertySetter.Set(m_modified, true);
			}
        }

        /// <summary>
        /// Fills the output quantity from the evaluator until the user has typed in it; the update
        /// guard stops editQuantity_TextChanged from setting the manual flag, and a null suggestion
        /// becomes empty.
        /// </summary>
        private void  evaluator_SuggestedQuantity_ValueChanged(object sender, EventArgs<string> e) {
            if (m_quantityManuallyModified) return;
            string suggestedQuantity = m_evaluatorDataEditor.SuggestedQuantity.Value;
            using(UpdateHandle locked = m_updatingState.BeginUpdate()) {
                editOutputQuantity.Text = suggestedQuantity ?? "";
            }
        }

        /// <summary>
        /// Same rule as the quantity suggestion, applied to the unit field.
        /// </summary>
        private void evaluator_SuggestedUnit_ValueChanged(object sender, EventArgs<string> e) {
            if (m_unitManullyModified) return;
            string suggestedUnit = m_evaluatorDataEditor.SuggestedUnit.Value;
            using(UpdateHandle locked = m_updatingState.BeginUpdate()) {
                editOutputUnit.Text = suggestedUnit ?? "";
            }
        }

        /// <summary>
        /// Removes a panel and moves every control starting at or below its bottom up by its
        /// height. Example: removing panelName (0..27) moves the data panel to 0, the coordinate
        /// panel to 27 and the evaluator panel to 76, whose height becomes 466 - 76 = 390 so its
        /// bottom stays put.
        /// </summary>
        private void RemovePanel(Panel panel) {
            int top = panel.Bottom;
            int dh = panel.Height;
            Controls.Remove(panel);
            foreach (Control ctl in Controls) {
                if (ctl.Top >= top) {
                    int height = ctl.Height;
                    int bottom = ctl.Bottom;
                    ctl.Top -= dh;
                    // The Height property may change the Top property as well
                    // so save and restore it afterwards
                    if(ctl != panelEvaluatorPropEditor)
                        ctl.Height = height;
                    else 
                        ctl.Height = bottom - ctl.Top;
                }
            }
        }

        /// <summary>
        /// Compares with null and empty treated alike, and a null property counts as no match.
        /// Example: suggestion 'Pressure' and stored 'Pressure' match; stored 'Force' does not.
        /// </summary>
        private bool CheckMatch(IReadProperty<string> property, string value) {
            if (property == null) {
                return false;
            }
            string propertyValue = property.Value;
            if (propertyValue == null) {
                propertyValue = "";
            }
            if (value == null) {
                value = "";
            }
            return propertyValue == value;
        }

        /// <summary>
        /// Runs under the update guard, so assigning texts and radio states marks nothing modified.
        /// </summary>
        private void RetrieveProperties() {
            using (UpdateHandle locked = m_updatingState.BeginUpdate()) {
                if (m_nameProperty != null) {
                    string tableName = m_nameProperty.Value;

                    editTableName.Text = tableName;
                }
                if ((m_columnInfoEditFlags & ColumnInfoEditFlags.DataInfo) != 0) {
                    string dataColumn = TableCalculator.GetKeyDataColumn(m_table);
                    string outputQuantity = m_table.getColumnQuantity(dataColumn);
                    string outputUnit = m_table.getColumnUnit(dataColumn);

                    editOutputQuantity.Text = outputQuantity;
                    editOutputUnit.Text = outputUnit;

                    // A stored value that differs from the current suggestion is treated as a
                    // manual choice, so later suggestions will not replace it; |= keeps any
                    // earlier true.
                    m_quantityManuallyModified |= !CheckMatch(m_evaluatorDataEditor.SuggestedQuantity, outputQuantity);
                    m_unitManullyModified |= !CheckMatch(m_evaluatorDataEditor.SuggestedUnit, outputUnit);
                }

                if ((m_columnInfoEditFlags & ColumnInfoEditFlags.CoordInfo) != 0) {
                    string coordColumn = TableCalculator.GetKeyCoordColumn(m_table);
                    string coordQuantity = m_table.getColumnQuantity(coordColumn);
                    string coordUnit = m_table.getColumnUnit(coordColumn);

                    editCoordQuantity.Text = coordQuantity;
                    editCoordUnit.Text = coordUnit;
                    // type id 2: absolute time
                    bool isAbsoluteTime = m_table.getColumnTypeId(coordColumn) == 2;
                    radioCoordAbsoluteTime.Checked = isAbsoluteTime;
                    radioCoordSpecified.Checked = !isAbsoluteTime;
                }
            }
        }

		public IReadProperty<bool> Valid {
			get { return m_valid.Reader; } 
		}

		public IReadProperty<bool> Modified {
			get { return m_modified.Reader; }
		}

		/// <summary>
		/// Returns the first error found: the output unit when data info is editable, then the
		/// coordinate unit only when 'Specified' is chosen, otherwise the editor's result. Any
		/// exception from Unit.Create counts as an illegal unit. A null result means valid, which
		/// UpdateValid relies on.
		/// </summary>
		public ValidationErrors ValidateProperties() {
			if ((m_columnInfoEditFlags & ColumnInfoEditFlags.DataInfo) != 0) {
				string outputUnit = editOutputUnit.Text;
				try {
					Unit.Create(outputUnit);
				} catch (Exception) {
					return new ValidationErrors(String.Format("Illegal unit \"{0}\"", outputUnit));
				}
			}
            if ((m_columnInfoEditFlags & ColumnInfoEditFlags.CoordInfo) != 0 && radioCoordSpecified.Checked) {
                string coordUnit = editCoordUnit.Text;
                try {
                    Unit.Create(coordUnit);
                } catch (Exception) {
                    return new ValidationErrors(String.Format("Illegal unit \"{0}\"", coordUnit));
                }
            }

			ValidationErrors evaluatorErrors = m_evaluatorDataEditor.ValidateProperties();

			return evaluatorErrors;
		}

        private void UpdateValid() {
			ValidationErrors errors = ValidateProperties();
            PropertySetter.Set(m_valid, errors == null);
        }

        /// <summary>
        /// All texts are read up front; fields on removed panels are read too, but each value is
        /// written only under its matching flag.
        /// </summary>
        public void ApplyProperties() {
            // Don't update calculation now because we want
            // to perform this in one transaction
            string tableName = editTableName.Text;
            string outputQuantity = editOutputQuantity.Text;
            string outputUnit = editOutputUnit.Text;
            string coordQuantity = editCoordQuantity.Text;
            string coordUnit = editCoordUnit.Text;

            PropertySetter.Set(m_modified, false);
            // lock mode 3: write lock
            using (AcquiredLock locked = m_table.Lock(3)) {
                if ((m_columnInfoEditFlags & ColumnInfoEditFlags.DataInfo) != 0) {
                    string dataColumn = TableCalculator.GetKeyDataColumn(m_table);
                    m_table.setColumnQuantity(dataColumn, outputQuantity);
                    m_table.setColumnUnit(dataColumn, outputUnit);
                }
                if ((m_columnInfoEditFlags & ColumnInfoEditFlags.CoordInfo) != 0) {
                    string coordColumn = TableCalculator.GetKeyCoordColumn(m_table);
                    // Specified mode uses the default key column name with the typed quantity
                    // passed for both quantity arguments; absolute time writes a fixed time column
                    // in seconds.
                    if (radioCoordSpecified.Checked) {
                        TableCalculator.ColumnInfo coordColumnInfo =
                            new TableCalculator.ColumnInfo(TableCalculator.DefaultKeyColumnCoord,
                                                           coordQuantity, coordQuantity, coordUnit);
                        TableCalculator.SetCoordColumnInfo(m_table, coordColumnInfo);
                    } else {
                        TableCalculator.ColumnInfo coordColumnInfo =
                            new TableCalculator.ColumnInfo("time", "Time", "Time", "s");
                        TableCalculator.SetCoordColumnInfo(m_table, coordColumnInfo);
                    }
                }

                // The evaluator's data is applied inside the same lock as the column settings.
                m_evaluatorDataEditor.ApplyProperties();
            }
            // The name is set only after the table lock is released.
            if (m_nameProperty != null) {
                PropertySetter.Set(m_nameProperty, tableName);
            }
            // Update the Valid Status after we ha set the index datum type
            UpdateValid();
        }

        GaltaVan.DataSets.DataSet IDataSetProvider.getDataSet() {
            return m_evaluatorData;
        }

        /// <summary>
        /// Coordinate quantity and unit are editable only in 'Specified' mode.
        /// </summary>
        private void UpdateEnables() {
            bool coordSpecified = radioCoordSpecified.Checked;
            editCoordQuantity.Enabled = coordSpecified;
            editCoordUnit.Enabled = coordSpecified;
        }

        /// <summary>
        /// Ignored while loading; a user switch updates the enables, revalidates and marks the
        /// control modified.
        /// </summary>
        private void radioCoordSpecified_CheckedChanged(object sender, EventArgs e) {
            if (m_updatingState.IsUpdating)
                return;
            UpdateEnables();
            UpdateValid();
            PropertySetter.Set(m_modified, true);
        }

        /// <summary>
        /// Revalidates each time the control is shown.
        /// </summary>
        void IDisplayStateListener.OnShow() {
            UpdateValid();
        }

        void IDisplayStateListener.OnHide() {
        }

        /// <summary>
        /// Shared path for user edits: ignored during updates, otherwise marks the control modified
        /// and revalidates.
        /// </summary>
        private void TextChanged() {
            if (m_updatingState.IsUpdating) return;
            PropertySetter.Set(m_modified, true);
			UpdateValid();
        }

        private void edit_TextChanged(object sender, System.EventArgs e) {
            TextChanged();
        }

        /// <summary>
        /// The guard is repeated here so that only user typing sets the manual flag; after that,
        /// suggestions stop replacing the field.
        /// </summary>
        private void editQuantity_TextChanged(object sender, EventArgs e) {
            if (m_updatingState.IsUpdating) return;
            m_quantityManuallyModified = true;
            TextChanged();
        }

        private void editUnit_TextChanged(object sender, EventArgs e) {
            if (m_updatingState.IsUpdating) return;
            m_unitManullyModified = true;
            TextChanged();
        }
	}
}
