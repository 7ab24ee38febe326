namespace GaltaVan.LabAssistant.Devices.RunSequences
{
    partial class SequenceSettingsControl
    {
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.entryTemplateGroup = new DevExpress.XtraEditors.GroupControl();
            this.settingsTemplateGroup = new DevExpress.XtraEditors.GroupControl();
            this.usingTemplateCombo = new DevExpress.XtraEditors.PopupContainerEdit();
            this.operandsPopupContainer = new DevExpress.XtraEditors.PopupContainerControl();
            this.operandsCheckedListBox = new DevExpress.XtraEditors.CheckedListBoxControl();
            this.conditionTemplateCombo = new DevExpress.XtraEditors.ComboBoxEdit();
            this.conditionTemplateLabel = new System.Windows.Forms.Label();
            this.usingTemplateLabel = new System.Windows.Forms.Label();
            this.removeTemplateButton = new DevExpress.XtraEditors.ButtonEdit();
            this.newConditionButton = new DevExpress.XtraEditors.SimpleButton();
            this.applyButton = new DevExpress.XtraEditors.SimpleButton();
            this.cancelButton = new DevExpress.XtraEditors.SimpleButton();
            this.entryPanel = new System.Windows.Forms.Panel();
            this.conditionSettingsGroup = new DevExpress.XtraEditors.GroupControl();
            this.conditionsRadioGroup = new DevExpress.XtraEditors.RadioGroup();
            this.conditionsSource = new System.Windows.Forms.BindingSource(this.components);
            this.repeatSettingsGroup = new DevExpress.XtraEditors.GroupControl();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.repeatCountSpin = new DevExpress.XtraEditors.SpinEdit();
            this.repeatSource = new System.Windows.Forms.BindingSource(this.components);
            this.repeatRadioGroup = new DevExpress.XtraEditors.RadioGroup();
            this.applyPanel = new System.Windows.Forms.Panel();
            this.errorProvider = new DevExpress.XtraEditors.DXErrorProvider.DXErrorProvider(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.entryTemplateGroup)).BeginInit();
            this.entryTemplateGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.settingsTemplateGroup)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.usingTemplateCombo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.operandsPopupContainer)).BeginInit();
            this.operandsPopupContainer.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.operandsCheckedListBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.conditionTemplateCombo.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.removeTemplateButton.Properties)).BeginInit();
            this.entryPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.conditionSettingsGroup)).BeginInit();
            this.conditionSettingsGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.conditionsRadioGroup.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.conditionsSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repeatSettingsGroup)).BeginInit();
            this.repeatSettingsGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.repeatCountSpin.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repeatSource)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.repeatRadioGroup.Properties)).BeginInit();
            this.applyPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
            this.SuspendLayout();
            // 
            // entryTemplateGroup
            // 
            this.entryTemplateGroup.AppearanceCaption.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.entryTemplateGroup.AppearanceCaption.Options.UseFont = true;
            this.entryTemplateGroup.CaptionLocation = DevExpress.Utils.Locations.Right;
            this.entryTemplateGroup.Controls.Add(this.settingsTemplateGroup);
            this.entryTemplateGroup.Controls.Add(this.usingTemplateCombo);
            this.entryTemplateGroup.Controls.Add(this.conditionTemplateCombo);
            this.entryTemplateGroup.Controls.Add(this.conditionTemplateLabel);
            this.entryTemplateGroup.Controls.Add(this.usingTemplateLabel);
            this.entryTemplateGroup.Controls.Add(this.removeTemplateButton);
            this.entryTemplateGroup.Dock = System.Windows.Forms.DockStyle.Top;
            this.entryTemplateGroup.Location = new System.Drawing.Point(0, 185);
            this.entryTemplateGroup.Name = "entryTemplateGroup";
            this.entryTemplateGroup.Size = new System.Drawing.Size(263, 162);
            this.entryTemplateGroup.TabIndex = 0;
            this.entryTemplateGroup.Text = "Action";
            // 
            // settingsTemplateGroup
            // 
            this.settingsTemplateGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.settingsTemplateGroup.Location = new System.Drawing.Point(6, 75);
            this.settingsTemplateGroup.LookAndFeel.UseDefaultLookAndFeel = false;
            this.settingsTemplateGroup.LookAndFeel.UseWindowsXPTheme = true;
            this.settingsTemplateGroup.Name = "settingsTemplateGroup";
            this.settingsTemplateGroup.Size = new System.Drawing.Size(253, 84);
            this.settingsTemplateGroup.TabIndex = 1;
            this.settingsTemplateGroup.Text = "Settings";
            // 
            // usingTemplateCombo
            // 
            this.usingTemplateCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.usingTemplateCombo.Location = new System.Drawing.Point(65, 20);
            this.usingTemplateCombo.Name = "usingTemplateCombo";
            this.usingTemplateCombo.Properties.ActionButtonIndex = 1;
            this.usingTemplateCombo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Plus),
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.usingTemplateCombo.Properties.PopupControl = this.operandsPopupContainer;
            this.usingTemplateCombo.Size = new System.Drawing.Size(192, 20);
            this.usingTemplateCombo.TabIndex = 26;
            this.usingTemplateCombo.ButtonClick += new DevExpress.XtraEditors.Controls.ButtonPressedEventHandler(this.usingTemplateCombo_ButtonClick);
            this.usingTemplateCombo.QueryPopUp += new System.ComponentModel.CancelEventHandler(this.usingTemplateCombo_QueryPopUp);
            // 
            // operandsPopupContainer
            // 
            this.operandsPopupContainer.Controls.Add(this.operandsCheckedListBox);
            this.operandsPopupContainer.Location = new System.Drawing.Point(8, 442);
            this.operandsPopupContainer.Name = "operandsPopupContainer";
            this.operandsPopupContainer.Size = new System.Drawing.Size(200, 113);
            this.operandsPopupContainer.TabIndex = 28;
            this.operandsPopupContainer.Text = "popupContainerControl1";
            // 
            // operandsCheckedListBox
            // 
            this.operandsCheckedListBox.CheckOnClick = true;
            this.operandsCheckedListBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.operandsCheckedListBox.Items.AddRange(new DevExpress.XtraEditors.Controls.CheckedListBoxItem[] {
            new DevExpress.XtraEditors.Controls.CheckedListBoxItem("Experiment"),
            new DevExpress.XtraEditors.Controls.CheckedListBoxItem("Thermostat (wizard)"),
            new DevExpress.XtraEditors.Controls.CheckedListBoxItem("Calorimeters (wizard)"),
            new DevExpress.XtraEditors.Controls.CheckedListBoxItem("Ch 1 [Calorimeter 123 at labhost.example]")});
            this.operandsCheckedListBox.Location = new System.Drawing.Point(0, 0);
            this.operandsCheckedListBox.Name = "operandsCheckedListBox";
            this.operandsCheckedListBox.Size = new System.Drawing.Size(200, 113);
            this.operandsCheckedListBox.TabIndex = 27;
            this.operandsCheckedListBox.ItemCheck += new DevExpress.XtraEditors.Controls.ItemCheckEventHandler(this.operandsCheckedListBox_ItemCheck);
            // 
            // conditionTemplateCombo
            // 
            this.conditionTemplateCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.conditionTemplateCombo.Location = new System.Drawing.Point(65, 47);
            this.conditionTemplateCombo.Name = "conditionTemplateCombo";
            this.conditionTemplateCombo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.conditionTemplateCombo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.conditionTemplateCombo.Size = new System.Drawing.Size(192, 20);
            this.conditionTemplateCombo.TabIndex = 31;
            // 
            // conditionTemplateLabel
            // 
            this.conditionTemplateLabel.AutoSize = true;
            this.conditionTemplateLabel.Location = new System.Drawing.Point(5, 50);
            this.conditionTemplateLabel.Name = "conditionTemplateLabel";
            this.conditionTemplateLabel.Size = new System.Drawing.Size(54, 13);
            this.conditionTemplateLabel.TabIndex = 30;
            this.conditionTemplateLabel.Text = "Condition:";
            // 
            // usingTemplateLabel
            // 
            this.usingTemplateLabel.AutoSize = true;
            this.usingTemplateLabel.Location = new System.Drawing.Point(5, 24);
            this.usingTemplateLabel.Name = "usingTemplateLabel";
            this.usingTemplateLabel.Size = new System.Drawing.Size(37, 13);
            this.usingTemplateLabel.TabIndex = 28;
            this.usingTemplateLabel.Text = "Using:";
            // 
            // removeTemplateButton
            // 
            this.removeTemplateButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.removeTemplateButton.EditValue = "";
            this.removeTemplateButton.Location = new System.Drawing.Point(239, 2);
            this.removeTemplateButton.Name = "removeTemplateButton";
            this.removeTemplateButton.Properties.Appearance.BackColor = System.Drawing.SystemColors.Control;
            this.removeTemplateButton.Properties.Appearance.Options.UseBackColor = true;
            this.removeTemplateButton.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.removeTemplateButton.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Delete)});
            this.removeTemplateButton.Properties.ReadOnly = true;
            this.removeTemplateButton.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            this.removeTemplateButton.Size = new System.Drawing.Size(18, 18);
            this.removeTemplateButton.TabIndex = 27;
            // 
            // newConditionButton
            // 
            this.newConditionButton.ButtonStyle = DevExpress.XtraEditors.Controls.BorderStyles.HotFlat;
            this.newConditionButton.Dock = System.Windows.Forms.DockStyle.Top;
            this.newConditionButton.Location = new System.Drawing.Point(0, 347);
            this.newConditionButton.Name = "newConditionButton";
            this.newConditionButton.Size = new System.Drawing.Size(263, 23);
            this.newConditionButton.TabIndex = 25;
            this.newConditionButton.Text = "Click here to add new condition";
            this.newConditionButton.Click += new System.EventHandler(this.newConditionButton_Click);
            // 
            // applyButton
            // 
            this.applyButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.applyButton.Location = new System.Drawing.Point(99, 6);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new System.Drawing.Size(75, 23);
            this.applyButton.TabIndex = 26;
            this.applyButton.Text = "Apply";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.Location = new System.Drawing.Point(180, 6);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 27;
            this.cancelButton.Text = "Cancel";
            // 
            // entryPanel
            // 
            this.entryPanel.AutoScroll = true;
            this.entryPanel.Controls.Add(this.operandsPopupContainer);
            this.entryPanel.Controls.Add(this.newConditionButton);
            this.entryPanel.Controls.Add(this.entryTemplateGroup);
            this.entryPanel.Controls.Add(this.conditionSettingsGroup);
            this.entryPanel.Controls.Add(this.repeatSettingsGroup);
            this.entryPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.entryPanel.Location = new System.Drawing.Point(0, 0);
            this.entryPanel.Name = "entryPanel";
            this.entryPanel.Size = new System.Drawing.Size(263, 561);
            this.entryPanel.TabIndex = 28;
            // 
            // conditionSettingsGroup
            // 
            this.conditionSettingsGroup.Controls.Add(this.conditionsRadioGroup);
            this.conditionSettingsGroup.Dock = System.Windows.Forms.DockStyle.Top;
            this.conditionSettingsGroup.Location = new System.Drawing.Point(0, 101);
            this.conditionSettingsGroup.Name = "conditionSettingsGroup";
            this.conditionSettingsGroup.Size = new System.Drawing.Size(263, 84);
            this.conditionSettingsGroup.TabIndex = 30;
            this.conditionSettingsGroup.Text = "Condtion settings";
            // 
            // conditionsRadioGroup
            // 
            this.conditionsRadioGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.conditionsRadioGroup.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.conditionsSource, "WaitType", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.conditionsRadioGroup.Location = new System.Drawing.Point(0, 23);
            this.conditionsRadioGroup.Name = "conditionsRadioGroup";
            this.conditionsRadioGroup.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.conditionsRadioGroup.Properties.Appearance.Options.UseBackColor = true;
            this.conditionsRadioGroup.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.conditionsRadioGroup.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Wait for any condition to be met"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Wait for all conditions to be met")});
            this.conditionsRadioGroup.Size = new System.Drawing.Size(263, 55);
            this.conditionsRadioGroup.TabIndex = 0;
            this.conditionsRadioGroup.EditValueChanged += new System.EventHandler(this.entry_EditValueChanged);
            this.conditionsRadioGroup.EditValueChanging += new DevExpress.XtraEditors.Controls.ChangingEventHandler(this.entry_EditValueChanging);
            // 
            // conditionsSource
            // 
            this.conditionsSource.DataSource = typeof(SequenceConditionsEntry);
            // 
            // repeatSettingsGroup
            // 
            this.repeatSettingsGroup.Controls.Add(this.labelControl1);
            this.repeatSettingsGroup.Controls.Add(this.repeatCountSpin);
            this.repeatSettingsGroup.Controls.Add(this.repeatRadioGroup);
            this.repeatSettingsGroup.Dock = System.Windows.Forms.DockStyle.Top;
            this.repeatSettingsGroup.Location = new System.Drawing.Point(0, 0);
            this.repeatSettingsGroup.Name = "repeatSettingsGroup";
            this.repeatSettingsGroup.Size = new System.Drawing.Size(263, 101);
            this.repeatSettingsGroup.TabIndex = 31;
            this.repeatSettingsGroup.Text = "Repeat settings";
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(8, 26);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(125, 13);
            this.labelControl1.TabIndex = 2;
            this.labelControl1.Text = "Number of time to repeat:";
            // 
            // repeatCountSpin
            // 
            this.repeatCountSpin.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.repeatSource, "RepeatCount", true, System.Windows.Forms.DataSourceUpdateMode.Never));
            this.repeatCountSpin.EditValue = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.repeatCountSpin.Location = new System.Drawing.Point(139, 23);
            this.repeatCountSpin.Name = "repeatCountSpin";
            this.repeatCountSpin.Properties.AllowNullInput = DevExpress.Utils.DefaultBoolean.True;
            this.repeatCountSpin.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton()});
            this.repeatCountSpin.Properties.EditValueChangedFiringMode = DevExpress.XtraEditors.Controls.EditValueChangedFiringMode.Default;
            this.repeatCountSpin.Properties.IsFloatValue = false;
            this.repeatCountSpin.Properties.Mask.EditMask = "N00";
            this.repeatCountSpin.Properties.MaxValue = new decimal(new int[] {
            100000,
            0,
            0,
            0});
            this.repeatCountSpin.Properties.NullText = "(none)";
            this.repeatCountSpin.Size = new System.Drawing.Size(63, 20);
            this.repeatCountSpin.TabIndex = 1;
            this.repeatCountSpin.EditValueChanged += new System.EventHandler(this.entry_EditValueChanged);
            this.repeatCountSpin.EditValueChanging += new DevExpress.XtraEditors.Controls.ChangingEventHandler(this.entry_EditValueChanging);
            // 
            // repeatSource
            // 
            this.repeatSource.DataSource = typeof(SequenceConditionalContainerEntry);
            // 
            // repeatRadioGroup
            // 
            this.repeatRadioGroup.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                        | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.repeatRadioGroup.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.repeatSource, "WaitType", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.repeatRadioGroup.Location = new System.Drawing.Point(0, 49);
            this.repeatRadioGroup.Name = "repeatRadioGroup";
            this.repeatRadioGroup.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.repeatRadioGroup.Properties.Appearance.Options.UseBackColor = true;
            this.repeatRadioGroup.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.repeatRadioGroup.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Repeat while any condition is met"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Repeat while all conditions are met")});
            this.repeatRadioGroup.Size = new System.Drawing.Size(263, 46);
            this.repeatRadioGroup.TabIndex = 0;
            this.repeatRadioGroup.EditValueChanged += new System.EventHandler(this.entry_EditValueChanged);
            this.repeatRadioGroup.EditValueChanging += new DevExpress.XtraEditors.Controls.ChangingEventHandler(this.entry_EditValueChanging);
            // 
            // applyPanel
            // 
            this.applyPanel.Controls.Add(this.cancelButton);
            this.applyPanel.Controls.Add(this.applyButton);
            this.applyPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.applyPanel.Location = new System.Drawing.Point(0, 561);
            this.applyPanel.Name = "applyPanel";
            this.applyPanel.Size = new System.Drawing.Size(263, 32);
            this.applyPanel.TabIndex = 29;
            this.applyPanel.Visible = false;
            // 
            // errorProvider
            // 
            this.errorProvider.ContainerControl = this;
            // 
            // SequenceSettingsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.Controls.Add(this.entryPanel);
            this.Controls.Add(this.applyPanel);
            this.Name = "SequenceSettingsControl";
            this.Size = new System.Drawing.Size(263, 593);
            ((System.ComponentModel.ISupportInitialize)(this.entryTemplateGroup)).EndInit();
            this.entryTemplateGroup.ResumeLayout(false);
            this.entryTemplateGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.settingsTemplateGroup)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.usingTemplateCombo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.operandsPopupContainer)).EndInit();
            this.operandsPopupContainer.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.operandsCheckedListBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.conditionTemplateCombo.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.removeTemplateButton.Properties)).EndInit();
            this.entryPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.conditionSettingsGroup)).EndInit();
            this.conditionSettingsGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.conditionsRadioGroup.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.conditionsSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repeatSettingsGroup)).EndInit();
            this.repeatSettingsGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.repeatCountSpin.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repeatSource)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.repeatRadioGroup.Properties)).EndInit();
            this.applyPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private DevExpress.XtraEditors.GroupControl entryTemplateGroup;
        private DevExpress.XtraEditors.ComboBoxEdit conditionTemplateCombo;
        private System.Windows.Forms.Label conditionTemplateLabel;
        private System.Windows.Forms.Label usingTemplateLabel;
        private DevExpress.XtraEditors.ButtonEdit removeTemplateButton;
        private DevExpress.XtraEditors.GroupControl settingsTemplateGroup;
        private DevExpress.XtraEditors.SimpleButton newConditionButton;
        private DevExpress.XtraEditors.SimpleButton applyButton;
        private DevExpress.XtraEditors.SimpleButton cancelButton;
        private System.Windows.Forms.Panel entryPanel;
        private System.Windows.Forms.Panel applyPanel;
        private DevExpress.XtraEditors.CheckedListBoxControl operandsCheckedListBox;
        private DevExpress.XtraEditors.PopupContainerEdit usingTemplateCombo;
        private DevExpress.XtraEditors.PopupContainerControl operandsPopupContainer;
        private DevExpress.XtraEditors.RadioGroup conditionsRadioGroup;
        private DevExpress.XtraEditors.GroupControl repeatSettingsGroup;
        private DevExpress.XtraEditors.RadioGroup repeatRadioGroup;
        private DevExpress.XtraEditors.GroupControl conditionSettingsGroup;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.SpinEdit repeatCountSpin;
        private System.Windows.Forms.BindingSource conditionsSource;
        private System.Windows.Forms.BindingSource repeatSource;
        private DevExpress.XtraEditors.DXErrorProvider.DXErrorProvider errorProvider;
    }
}
