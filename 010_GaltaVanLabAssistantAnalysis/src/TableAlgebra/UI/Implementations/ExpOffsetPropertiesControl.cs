/*
 * Provides the property editor for an exponential-offset table calculation. It has editors for
 * offset C, amplitude A and time constant tau, a choice of coordinate origin x0, and a plot of the
 * source and the result. The constructor reads column units and the stored evaluator data, clones
 * the table for a preview and builds the plotter, then loads its state inside an update guard.
 * Each user edit marks the control modified, revalidates, writes the values into the preview data
 * set and redraws the plot. ApplyProperties copies the edits into the evaluator data set, and
 * OnShow and OnHide start and stop the plotter.
 */
using System;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.Implementations;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.UI;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI.Implementations
{
    #region ExpOffsetPropertiesControl
    public class ExpOffsetPropertiesControl : UserControl, IDataSetProvider, ITableCalculatorEvaluatorInterface,
        ITableCalculatorPropertiesInterface, IDisplayStateListener
    {
        /// <summary>
        /// Compared with the coordinate column's type id in the constructor to set
        /// m_isCoordAbsoluteTime, which is then passed to the coordinate editor.
        /// </summary>
        private const int AbsoluteTimeTypeId = 2;
        /// <summary>
        /// Lock mode that UpdatePreview passes to the preview data set's Lock while it writes
        /// values.
        /// </summary>
        private const int WriteLockMode = 3;

        private System.ComponentModel.IContainer components;
        internal RichTextLabel richTextLabel1;
        internal RichTextLabel integralLabel;
        private SubscriberEdit editAmplitude;
        private System.Windows.Forms.Label label2;
        private SubscriberEdit editOffset;
        private System.Windows.Forms.Label label1;
        internal RichTextLabel richTextLabel2;
        private SubscriberEdit editTau;
        private PlotControl plot;
        private Panel panelToolBar;
        private Panel panelCheckBoxContainer;
        private CheckBox checkboxFunction;
        private CheckBox checkboxSource;
        private Panel panel2;
        private RadioButton radioSpecdCoordOrigin;
        private RadioButton radioSourceCoordOrigin;
        private Panel panelCoordEdit;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The SubscriberEdit keys offset, amplitude and tau match the keys
        /// UpdatePreview writes. Only the source-origin radio has a CheckedChanged handler, but it
        /// fires for either choice because both radios share panel2 and uncheck each other.
        /// </summary>
        private void InitializeComponent()
        {
            this.richTextLabel1 = new RichTextLabel();
            this.integralLabel = new RichTextLabel();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.richTextLabel2 = new RichTextLabel();
            this.plot = new PlotControl();
            this.panelToolBar = new Panel();
            this.panelCheckBoxContainer = new Panel();
            this.checkboxFunction = new CheckBox();
            this.checkboxSource = new CheckBox();
            this.panel2 = new Panel();
            this.radioSpecdCoordOrigin = new RadioButton();
            this.radioSourceCoordOrigin = new RadioButton();
            this.editTau = new SubscriberEdit();
            this.editAmplitude = new SubscriberEdit();
            this.editOffset = new SubscriberEdit();
            this.panelCoordEdit = new Panel();
            this.panelCheckBoxContainer.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // richTextLabel1
            // 
            this.richTextLabel1.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextLabel1.HorizontalVisible = ScrollBarVisible.Never;
            this.richTextLabel1.Location = new System.Drawing.Point(17, 106);
            this.richTextLabel1.Name = "richTextLabel1";
            this.richTextLabel1.RTF = "x{\\sub 0}:";
            this.richTextLabel1.Size = new System.Drawing.Size(22, 19);
            this.richTextLabel1.TabIndex = 22;
            this.richTextLabel1.VerticalVisible = ScrollBarVisible.Never;
            // 
            // integralLabel
            // 
            this.integralLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.integralLabel.HorizontalVisible = ScrollBarVisible.Never;
            this.integralLabel.Location = new System.Drawing.Point(6, 4);
            this.integralLabel.Name = "integralLabel";
            this.integralLabel.RTF = "f(x) = s(x) - C - A\\bullet exp( -(x-x{\\sub 0}) / {\\f1 t} )";
            this.integralLabel.Size = new System.Drawing.Size(200, 19);
            this.integralLabel.TabIndex = 21;
            this.integralLabel.VerticalVisible = ScrollBarVisible.Never;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(14, 56);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(71, 13);
            this.label2.TabIndex = 19;
            this.label2.Text = "A (amplitude):";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(14, 30);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(52, 13);
            this.label1.TabIndex = 17;
            this.label1.Text = "C (offset):";
            // 
            // richTextLabel2
            // 
            this.richTextLabel2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.richTextLabel2.HorizontalVisible = ScrollBarVisible.Never;
            this.richTextLabel2.Location = new System.Drawing.Point(17, 81);
            this.richTextLabel2.Name = "richTextLabel2";
            this.richTextLabel2.RTF = "{\\f1 t} (time constant):";
            this.richTextLabel2.Size = new System.Drawing.Size(86, 19);
            this.richTextLabel2.TabIndex = 25;
            this.richTextLabel2.VerticalVisible = ScrollBarVisible.Never;
            // 
            // plot
            // 
            this.plot.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.plot.AutoScaleX = false;
            this.plot.AutoScaleY = false;
            this.plot.BackColor = System.Drawing.Color.Black;
            this.plot.BoundingRectColor = System.Drawing.Color.White;
            this.plot.HasHorizontalScroller = true;
            this.plot.HasVerticalScroller = true;
            this.plot.Location = new System.Drawing.Point(109, 206);
            this.plot.MajorGridLineColor = System.Drawing.Color.Green;
            this.plot.MajorTickColor = System.Drawing.Color.White;
            this.plot.MinorGridLineColor = System.Drawing.Color.Green;
            this.plot.MinorTickColor = System.Drawing.Color.White;
            this.plot.Name = "plot";
            this.plot.PlotMode = StandardPlotMode.Zoom;
            this.plot.Size = new System.Drawing.Size(501, 270);
            this.plot.TabIndex = 28;
            this.plot.TickTextColor = System.Drawing.Color.White;
            this.plot.ZoomDirection = ZoomDirection.Both;
            this.plot.ZoomRectColor = System.Drawing.Color.White;
            // 
            // panelToolBar
            // 
            this.panelToolBar.Location = new System.Drawing.Point(109, 180);
            this.panelToolBar.Name = "panelToolBar";
            this.panelToolBar.Size = new System.Drawing.Size(501, 30);
            this.panelToolBar.TabIndex = 30;
            // 
            // panelCheckBoxContainer
            // 
            this.panelCheckBoxContainer.Controls.Add(this.checkboxFunction);
            this.panelCheckBoxContainer.Controls.Add(this.checkboxSource);
            this.panelCheckBoxContainer.Location = new System.Drawing.Point(109, 153);
            this.panelCheckBoxContainer.Name = "panelCheckBoxContainer";
            this.panelCheckBoxContainer.Size = new System.Drawing.Size(501, 27);
            this.panelCheckBoxContainer.TabIndex = 29;
            // 
            // checkboxFunction
            // 
            this.checkboxFunction.AutoSize = true;
            this.checkboxFunction.Location = new System.Drawing.Point(66, 7);
            this.checkboxFunction.Name = "checkboxFunction";
            this.checkboxFunction.Size = new System.Drawing.Size(67, 17);
            this.checkboxFunction.TabIndex = 1;
            this.checkboxFunction.Text = "Residual";
            this.checkboxFunction.UseVisualStyleBackColor = true;
            // 
            // checkboxSource
            // 
            this.checkboxSource.AutoSize = true;
            this.checkboxSource.Location = new System.Drawing.Point(0, 7);
            this.checkboxSource.Name = "checkboxSource";
            this.checkboxSource.Size = new System.Drawing.Size(60, 17);
            this.checkboxSource.TabIndex = 0;
            this.checkboxSource.Text = "Source";
            this.checkboxSource.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.panelCoordEdit);
            this.panel2.Controls.Add(this.radioSpecdCoordOrigin);
            this.panel2.Controls.Add(this.radioSourceCoordOrigin);
            this.panel2.Location = new System.Drawing.Point(99, 104);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(435, 46);
            this.panel2.TabIndex = 27;
            // 
            // radioSpecdCoordOrigin
            // 
            this.radioSpecdCoordOrigin.AutoSize = true;
            this.radioSpecdCoordOrigin.Location = new System.Drawing.Point(10, 26);
            this.radioSpecdCoordOrigin.Name = "radioSpecdCoordOrigin";
            this.radioSpecdCoordOrigin.Size = new System.Drawing.Size(14, 13);
            this.radioSpecdCoordOrigin.TabIndex = 12;
            this.radioSpecdCoordOrigin.TabStop = true;
            this.radioSpecdCoordOrigin.UseVisualStyleBackColor = true;
            // 
            // radioSourceCoordOrigin
            // 
            this.radioSourceCoordOrigin.AutoSize = true;
            this.radioSourceCoordOrigin.Location = new System.Drawing.Point(10, 3);
            this.radioSourceCoordOrigin.Name = "radioSourceCoordOrigin";
            this.radioSourceCoordOrigin.Size = new System.Drawing.Size(151, 17);
            this.radioSourceCoordOrigin.TabIndex = 13;
            this.radioSourceCoordOrigin.TabStop = true;
            this.radioSourceCoordOrigin.Text = "Coordinate origin of source";
            this.radioSourceCoordOrigin.UseVisualStyleBackColor = true;
            this.radioSourceCoordOrigin.CheckedChanged += new System.EventHandler(this.radioCoordOrigin_CheckedChanged);
            // 
            // editTau
            // 
            this.editTau.BackColor = System.Drawing.Color.Transparent;
            this.editTau.DataSetKey = "tau";
            this.editTau.EditColor = System.Drawing.SystemColors.Window;
            this.editTau.ExtractValueUnit = false;
            this.editTau.Format = "#####.";
            this.editTau.Location = new System.Drawing.Point(111, 78);
            this.editTau.Name = "editTau";
            this.editTau.ReadOnlyDefault = false;
            this.editTau.Size = new System.Drawing.Size(86, 20);
            this.editTau.TabIndex = 26;
            this.editTau.TabStop = false;
            this.editTau.UsePrefix = true;
            this.editTau.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // editAmplitude
            // 
            this.editAmplitude.BackColor = System.Drawing.Color.Transparent;
            this.editAmplitude.DataSetKey = "amplitude";
            this.editAmplitude.EditColor = System.Drawing.SystemColors.Window;
            this.editAmplitude.ExtractValueUnit = false;
            this.editAmplitude.Format = "#####.";
            this.editAmplitude.Location = new System.Drawing.Point(111, 52);
            this.editAmplitude.Name = "editAmplitude";
            this.editAmplitude.ReadOnlyDefault = false;
            this.editAmplitude.Size = new System.Drawing.Size(86, 20);
            this.editAmplitude.TabIndex = 20;
            this.editAmplitude.TabStop = false;
            this.editAmplitude.UsePrefix = true;
            this.editAmplitude.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // editOffset
            // 
            this.editOffset.BackColor = System.Drawing.Color.Transparent;
            this.editOffset.DataSetKey = "offset";
            this.editOffset.EditColor = System.Drawing.SystemColors.Window;
            this.editOffset.ExtractValueUnit = false;
            this.editOffset.Format = "#####.";
            this.editOffset.Location = new System.Drawing.Point(111, 26);
            this.editOffset.Name = "editOffset";
            this.editOffset.ReadOnlyDefault = false;
            this.editOffset.Size = new System.Drawing.Size(86, 20);
            this.editOffset.TabIndex = 18;
            this.editOffset.TabStop = false;
            this.editOffset.UsePrefix = true;
            this.editOffset.TextChanged += new System.EventHandler(this.edit_TextChanged);
            // 
            // panelCoordEdit
            // 
            this.panelCoordEdit.Location = new System.Drawing.Point(30, 21);
            this.panelCoordEdit.Name = "panelCoordEdit";
            this.panelCoordEdit.Size = new System.Drawing.Size(296, 23);
            this.panelCoordEdit.TabIndex = 35;
            // 
            // ExpOffsetPropertiesControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.plot);
            this.Controls.Add(this.panelToolBar);
            this.Controls.Add(this.panelCheckBoxContainer);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.editTau);
            this.Controls.Add(this.richTextLabel2);
            this.Controls.Add(this.richTextLabel1);
            this.Controls.Add(this.integralLabel);
            this.Controls.Add(this.editAmplitude);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.editOffset);
            this.Controls.Add(this.label1);
            this.Name = "ExpOffsetPropertiesControl";
            this.Size = new System.Drawing.Size(610, 476);
            this.panelCheckBoxContainer.ResumeLayout(false);
            this.panelCheckBoxContainer.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Maps the ExpOffsetFactory evaluator key to this control type as its property editor. It
        /// also adds a Processor to the calculated-table creators under a display name and
        /// description.
        /// </summary>
        internal static void Register()
        {
            PropEditorFactoryManager.Instance.RegisterEditor(
                ExpOffsetFactory.KeyEvaluator,
                typeof(ExpOffsetPropertiesControl));

            CalculatedTableCreatorManager.Register(
                new Processor(),
                "Exponential offset",
                "Subtracts an exponential function.",
                ColumnInfoEditFlags.All);
        }

        /// <summary>
        /// Order matters here. The preview clone must exist before CreatePlotter, which plots it.
        /// InitializeComponent must run before CreatePlotter, which needs the plot and panels.
        /// CreatePlotter creates the coordinate utility that UpdateCoordOriginControl then uses.
        /// </summary>
        public ExpOffsetPropertiesControl(TableValue table, bool applicable)
        {
            m_table = table;
            m_applicable = applicable;
            m_evaluatorData = TableCalculator.GetEvaluatorData(table);

            string keyDataColumn = TableCalculator.GetKeyDataColumn(table);
            m_unit = table.getColumnUnit(keyDataColumn);

            string keyCoordColumn = TableCalculator.GetKeyCoordColumn(table);
            m_coordUnit = table.getColumnUnit(keyCoordColumn);
            m_coordQuantity = table.getColumnQuantity(keyCoordColumn);
            // True when the coordinate column's type id equals AbsoluteTimeTypeId.
            m_isCoordAbsoluteTime = table.getColumnTypeId(keyCoordColumn) == AbsoluteTimeTypeId;

            // UpdatePreview writes live edits into this clone's evaluator data, not into
            // m_evaluatorData.
            m_previewTable = (TableValue)m_table.Clone();
            m_previewEvaluatorData = TableCalculator.GetEvaluatorData(m_previewTable);

            InitializeComponent();

            m_tablePlotter = CreatePlotter();

            // Setting the radios' Checked here raises CheckedChanged. The update guard makes the
            // handlers return early, so loading stored state does not set Modified or touch the
            // preview.
            using (UpdateHandle updating = m_updatingState.BeginUpdate())
            {
                UpdateUnit();
                TransferToUICoordOrigin();

                UpdateCoordOriginControl();
                UpdateValid();
            }
        }

        /// <summary>
        /// Valid becomes true when ValidateProperties returns null. Modified is set by user edits
        /// and cleared by ApplyProperties. Both are exposed read-only through the interface.
        /// </summary>
        private readonly Property<bool> m_valid = new Property<bool>(false);
        private readonly Property<bool> m_modified = new Property<bool>(false);
        private readonly UpdatingState m_updatingState = new UpdatingState();

        private readonly TableValue m_table;
        private readonly bool m_applicable;
        private readonly DataSet m_evaluatorData;
        private readonly string m_unit;
        private readonly string m_coordUnit;
        private readonly string m_coordQuantity;
        private readonly bool m_isCoordAbsoluteTime;
        private readonly TableValue m_previewTable;
        private readonly DataSet m_previewEvaluatorData;

        private TablePlotter m_tablePlotter;
        /// <summary>
        /// Created inside CreatePlotter; it hosts the x0 editor in panelCoordEdit and raises
        /// CoordChanged.
        /// </summary>
        private CoordEventUtility m_coordEventUtility;

        private GaltaVan.LabAssistant.UI.Plots.TablePlotter CreatePlotter()
        {
            // The plotter draws into plot, with its toolbar and entry checkboxes in the two panels
            // above it.
            TablePlotter plotter = new TablePlotter(plot, panelToolBar, panelCheckBoxContainer, (PlotterOptions)212, default(PlotterState));

            GaltaVan.Util.QuantifiedUnit unit = new QuantifiedUnit(m_coordQuantity, m_coordUnit);
            // Coordinate editor for the coordOrigin key, labelled x0, using the coordinate
            // column's quantity and unit.
            m_coordEventUtility = new CoordEventUtility(panelCoordEdit, plotter, "coordOrigin", "x{\\sub 0}", unit, m_isCoordAbsoluteTime);
            m_coordEventUtility.CoordChanged += new EventHandler(coordEventUtility_CoordChanged);

            // The source curve comes from the table and key columns referenced under the source
            // key of the evaluator data.
            TableSourcePair tableSource = TableSourcePair.GetCoordSource(m_evaluatorData, "source");
            ExternalValue sourceTable = tableSource.CoordSource.Table;
            RootedValue sourceRoot = RootedValue.FromExternalValue(sourceTable);
            TablePlotter.TablePlotEntry sourceEntry = new TablePlotter.TablePlotEntry("Source", sourceRoot, 
                tableSource.CoordSource.KeyColumn, tableSource.ValueSource.KeyColumn);
            sourceEntry.Color = System.Drawing.Color.Red;
            // The source entry starts selected only when the calculation is not applicable.
            sourceEntry.Selected = !m_applicable;
            plotter.AddEntry(sourceEntry);
            plotter.SubtractBaselines = tableSource.SubtractBaseline;

            // When applicable, the plot shows the live preview from the clone in green and the
            // stored output from m_table in yellow. Otherwise only the clone is plotted, under the
            // name Output.
            if (m_applicable)
            {
                TablePlotter.PlotEntry output = TablePlotter.ExtractDefaultTablePlot(m_previewTable, "Preview");
                output.Color = System.Drawing.Color.Green;
                output.Selected = true;
                plotter.AddEntry(output);

                TablePlotter.PlotEntry outputResult = TablePlotter.ExtractDefaultTablePlot(m_table, "Output");
                outputResult.Color = System.Drawing.Color.Yellow;
                outputResult.Selected = true;
                plotter.AddEntry(outputResult);
            }
            else
            {
                TablePlotter.PlotEntry outputResult = TablePlotter.ExtractDefaultTablePlot(m_previewTable, "Output");
                outputResult.Color = System.Drawing.Color.Yellow;
                outputResult.Selected = true;
                plotter.AddEntry(outputResult);
            }

            return plotter;
        }

        /// <summary>
        /// A missing coordOrigin selects the source origin, and any stored number selects the
        /// specified origin. For example, a stored 5 checks radioSpecdCoordOrigin and unchecks
        /// radioSourceCoordOrigin.
        /// </summary>
        private void TransferToUICoordOrigin()
        {
            double? coordOriginValue = CDouble.ToNullable(m_evaluatorData.getFloat("coordOrigin"));
            radioSourceCoordOrigin.Checked = !coordOriginValue.HasValue;
            radioSpecdCoordOrigin.Checked = coordOriginValue.HasValue;
        }

        #region IDisplayStateListener Members

        /// <summary>
        /// Reloads the origin choice from the evaluator data and revalidates before starting the
        /// plotter and coordinate utility. OnHide stops them in reverse order.
        /// </summary>
        public void OnShow()
        {
            TransferToUICoordOrigin();
            UpdateCoordOriginControl();
            UpdateValid();

            m_tablePlotter.Start();
            m_coordEventUtility.OnShow();
        }

        public void OnHide()
        {
            m_coordEventUtility.OnHide();
            m_tablePlotter.Stop();
        }

        #endregion

        #region ITableCalculatorPropertiesInterface Members

        IReadProperty<bool> ITableCalculatorPropertiesInterface.Modified
        {
            get { return m_modified.Reader; }
        }

        IReadProperty<bool> ITableCalculatorPropertiesInterface.Valid
        {
            get { return m_valid.Reader; }
        }

        /// <summary>
        /// Checks offset, amplitude, tau, then x0 (only when the specified origin is chosen) and
        /// returns just the first failure. Null means every check passed.
        /// </summary>
        public ValidationErrors ValidateProperties()
        {
            DoubleEx offset = editOffset.ValueEx;
            if (!offset.Valid)
                return new ValidationErrors("Offset not specified");

            DoubleEx amplitude = editAmplitude.ValueEx;
            if (!amplitude.Valid)
                return new ValidationErrors("Amplitude not specified");

            DoubleEx tau = editTau.ValueEx;
            if (!tau.Valid)
                return new ValidationErrors("Tau not specified");

            if (radioSpecdCoordOrigin.Checked && m_coordEventUtility.Undefined)
                return new ValidationErrors("Coordinate origin not specified");

            return null;
        }

        private void UpdateValid()
        {
            ValidationErrors errors = ValidateProperties();
            PropertySetter.Set(m_valid, errors == null);
        }

        /// <summary>
        /// Writes the three edits into their data-set keys. Then it either commits the x0 editor or
        /// sets coordOrigin to null, which makes TransferToUICoordOrigin select the source origin
        /// next time. Finally it clears Modified.
        /// </summary>
        void ITableCalculatorPropertiesInterface.ApplyProperties()
        {
            editOffset.TransferToDataSet();
            editAmplitude.TransferToDataSet();
            editTau.TransferToDataSet();

            if (radioSpecdCoordOrigin.Checked)
                m_coordEventUtility.CommitToDataSet();
            else
                m_evaluatorData.setFloat("coordOrigin", null);

            PropertySetter.Set(m_modified, false);
        }

        #endregion


        #region Preview


        /// <summary>
        /// Copies the current edits into the preview evaluator data that the preview table was
        /// cloned with.
        /// </summary>
        private void UpdatePreview()
        {
            DoubleEx offset = editOffset.ValueEx;
            DoubleEx amplitude = editAmplitude.ValueEx;
            DoubleEx tau = editTau.ValueEx;

            double? offsetValue = offset.ToNullable();
            double? amplitudeValue = amplitude.ToNullable();
            double? tauValue = tau.ToNullable();

            // The preview is valid only when all three numbers are present and, with a specified
            // origin, x0 is set. coordOrigin stays null when the source origin is chosen.
            bool valid = offsetValue.HasValue && amplitudeValue.HasValue && tauValue.HasValue;

            double? coordOrigin = null;

            if (radioSpecdCoordOrigin.Checked)
            {
                coordOrigin = m_coordEventUtility.Coordinate;
                valid &= coordOrigin.HasValue;

            }

            // The lock covers the value writes and the emptyOverride flag together.
            using (m_previewEvaluatorData.Lock(WriteLockMode))
            {

                // Values are written only when valid. An invalid edit leaves the earlier preview
                // values in place and sets emptyOverride to true instead.
                if (valid)
                {
                    DataSetUtil.SetFloatIfDiff(m_previewEvaluatorData, "offset", offsetValue);
                    DataSetUtil.SetFloatIfDiff(m_previewEvaluatorData, "amplitude", amplitudeValue);
                    DataSetUtil.SetFloatIfDiff(m_previewEvaluatorData, "tau", tauValue);
                    DataSetUtil.SetFloatIfDiff(m_previewEvaluatorData, "coordOrigin", coordOrigin);
                }

                DataSetUtil.SetBooleanIfDiff(m_previewEvaluatorData, "emptyOverride", !valid);
            }
        }

        #endregion


        DataSet IDataSetProvider.getDataSet()
        {
            return m_evaluatorData;
        }

        /// <summary>
        /// This calculator reports no editable column info and suggests no quantity or unit.
        /// </summary>
        ColumnInfoEditFlags ITableCalculatorEvaluatorInterface.ColumnInfoEditFlags
        {
            get { return ColumnInfoEditFlags.None; }
        }

        IReadProperty<string> ITableCalculatorEvaluatorInterface.SuggestedQuantity
        {
            get { return null; }
        }

        IReadProperty<string> ITableCalculatorEvaluatorInterface.SuggestedUnit
        {
            get { return null; }
        }

        /// <summary>
        /// The x0 editor is enabled only while the specified-origin radio is checked.
        /// </summary>
        private void UpdateCoordOriginControl()
        {
            bool enabled = radioSpecdCoordOrigin.Checked;
            m_coordEventUtility.Enabled = enabled;
        }

        /// <summary>
        /// Offset and amplitude use the data column's unit. Tau is measured along x, so it takes
        /// the coordinate column's unit.
        /// </summary>
        private void UpdateUnit()
        {
            editOffset.ValueUnit = m_unit;
            editAmplitude.ValueUnit = m_unit;
            editTau.ValueUnit = m_coordUnit;
        }


        /// <summary>
        /// Shared path for every user edit: mark modified, revalidate, then write the preview data
        /// before redrawing so the plot uses the new values.
        /// </summary>
        private void UISettingWasModified()
        {
            PropertySetter.Set(m_modified, true);
            UpdateValid();

            UpdatePreview();
            m_tablePlotter.getPlotControl().updatePlot();
        }

        /// <summary>
        /// Returns early while m_updatingState is updating, so values set by code do not count as
        /// user edits.
        /// </summary>
        private void EditTextChanged()
        {
            if (m_updatingState.IsUpdating)
                return;

            UISettingWasModified();
        }

        /// <summary>
        /// A change of origin choice enables or disables the x0 editor before the shared edit path
        /// runs.
        /// </summary>
        private void radioCoordOrigin_CheckedChanged(object sender, EventArgs e)
        {
            if (m_updatingState.IsUpdating)
                return;

            UpdateCoordOriginControl();

            UISettingWasModified();
        }

        /// <summary>
        /// Uses the same guard and path as the radio handler, so a new x0 value refreshes the
        /// preview and validity.
        /// </summary>
        private void coordEventUtility_CoordChanged(object sender, EventArgs e)
        {
            if (m_updatingState.IsUpdating)
                return;

            UpdateCoordOriginControl();

            UISettingWasModified();
        }

        /// <summary>
        /// The processor added in Register passes the source pair's value table, value and
        /// coordinate key columns, and baseline flag to ExpOffsetFactory.CreateExpOffset.
        /// </summary>
        private class Processor : ITableColumnPairProcessor
        {
            TableValue ITableColumnPairProcessor.Process(TableSourcePair source)
            {
                TableValue output = LabAssistant.Analysis.TableAlgebra.Implementations.ExpOffsetFactory.CreateExpOffset (
                    source.ValueSource.Table, source.ValueSource.KeyColumn, source.CoordSource.KeyColumn, 
                    source.SubtractBaseline );
                return output;
            }
        }

        /// <summary>
        /// Handles TextChanged for all three editors.
        /// </summary>
        private void edit_TextChanged(object sender, EventArgs e)
        {
            EditTextChanged();
        }
    }
    #endregion
}
