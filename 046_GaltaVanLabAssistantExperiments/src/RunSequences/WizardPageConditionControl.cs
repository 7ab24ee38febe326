/*
 * Edits a WizardPageCondition's settings. A radio group picks how the wizard page is chosen (next,
 * first, by section number, last), and a spin editor holds the section number, both bound through
 * one BindingSource to the condition's Settings. A validator is attached in the constructor so
 * changes are checked against the supplied validation state and operands.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Devices.RunSequences;
using GaltaVan.LabAssistant.Devices.DeviceTypes;

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
    public class WizardPageConditionControl : UserControl
    {
        private System.ComponentModel.IContainer components;
        private DevExpress.XtraEditors.SpinEdit sectionNoEdit;
        private DevExpress.XtraEditors.GroupControl groupControl1;
        private System.Windows.Forms.BindingSource bindingSource;
        private DevExpress.XtraEditors.RadioGroup selectionGroup;

        private WizardPageCondition m_condition;

        /// <summary>
        /// The readOnly argument is accepted but not read here.
        /// </summary>
        internal WizardPageConditionControl(
            WizardPageCondition item, 
            IValidationStateProvider validationStateProvider,
            ISequenceOperandsProvider operandsProvider, bool readOnly)
        {
            InitializeComponent();

            m_condition = item;

            // The designer creates these items with null values; the enum values are set by index,
            // so this order must match the captions Next, First, Section number, Last.
            this.selectionGroup.Properties.Items[0].Value = WizardPageSelection.Next;
            this.selectionGroup.Properties.Items[1].Value = WizardPageSelection.First;
            this.selectionGroup.Properties.Items[2].Value = WizardPageSelection.HitCount;
            this.selectionGroup.Properties.Items[3].Value = WizardPageSelection.Last;

            // Bound after the item values are set, so the bound PageSelection can select a
            // matching item.
            bindingSource.DataSource = m_condition.Settings;

            // Add a static validator to validate when the area/section
            // is changed
            new SequenceSettingsControlValidator(this, item,
                validationStateProvider, operandsProvider);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// The binding source starts typed as WizardPageConditionSettings, so the HitCount and
        /// PageSelection bindings resolve before the real settings are attached.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.bindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.sectionNoEdit = new DevExpress.XtraEditors.SpinEdit();
            this.groupControl1 = new DevExpress.XtraEditors.GroupControl();
            this.selectionGroup = new DevExpress.XtraEditors.RadioGroup();
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.sectionNoEdit.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupControl1)).BeginInit();
            this.groupControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.selectionGroup.Properties)).BeginInit();
            this.SuspendLayout();
            // 
            // bindingSource
            // 
            this.bindingSource.DataSource = typeof(WizardPageConditionSettings);
            // 
            // sectionNoEdit
            // 
            this.sectionNoEdit.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.bindingSource, "HitCount", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.sectionNoEdit.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.sectionNoEdit.Location = new System.Drawing.Point(118, 75);
            this.sectionNoEdit.Name = "sectionNoEdit";
            this.sectionNoEdit.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.sectionNoEdit.Properties.DisplayFormat.FormatString = "N0";
            this.sectionNoEdit.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.sectionNoEdit.Properties.EditFormat.FormatString = "N0";
            this.sectionNoEdit.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.sectionNoEdit.Size = new System.Drawing.Size(64, 20);
            this.sectionNoEdit.TabIndex = 4;
            // 
            // groupControl1
            // 
            this.groupControl1.Controls.Add(this.sectionNoEdit);
            this.groupControl1.Controls.Add(this.selectionGroup);
            this.groupControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupControl1.Location = new System.Drawing.Point(0, 0);
            this.groupControl1.Name = "groupControl1";
            this.groupControl1.Size = new System.Drawing.Size(263, 123);
            this.groupControl1.TabIndex = 7;
            this.groupControl1.Text = "Define section";
            // 
            // selectionGroup
            // 
            this.selectionGroup.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.bindingSource, "PageSelection", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.selectionGroup.Location = new System.Drawing.Point(5, 23);
            this.selectionGroup.Name = "selectionGroup";
            this.selectionGroup.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.selectionGroup.Properties.Appearance.Options.UseBackColor = true;
            this.selectionGroup.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.selectionGroup.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Next"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "First"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Section number"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Last")});
            this.selectionGroup.Size = new System.Drawing.Size(107, 100);
            this.selectionGroup.TabIndex = 6;
            // 
            // WizardPageConditionControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupControl1);
            this.Name = "WizardPageConditionControl";
            this.Size = new System.Drawing.Size(263, 123);
            ((System.ComponentModel.ISupportInitialize)(this.bindingSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.sectionNoEdit.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.groupControl1)).EndInit();
            this.groupControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.selectionGroup.Properties)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
