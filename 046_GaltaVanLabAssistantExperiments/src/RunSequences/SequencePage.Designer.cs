#pragma warning disable 0108

namespace GaltaVan.LabAssistant.Experiments.RunSequences
{
    partial class SequencePage
    {
        #region Component Designer generated code
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.waitingLabel = new DevExpress.XtraEditors.LabelControl();
            this.sequenceSplitControl = new DevExpress.XtraEditors.SplitContainerControl();
            this.runSequenceControl = new GaltaVan.LabAssistant.Devices.RunSequences.RunSequenceEditor(this.components);
            this.activeEntryPanel = new DevExpress.XtraEditors.PanelControl();
            this.panelControl2 = new DevExpress.XtraEditors.PanelControl();
            this.skipButton = new DevExpress.XtraEditors.SimpleButton();
            this.elapsedTimeValueLabel = new DevExpress.XtraEditors.LabelControl();
            this.statusMessageLabel = new DevExpress.XtraEditors.LabelControl();
            this.timeLeftValueLabel = new DevExpress.XtraEditors.LabelControl();
            this.statusLabel = new DevExpress.XtraEditors.LabelControl();
            this.waitingPanel = new DevExpress.XtraEditors.PanelControl();
            this.waitingMessageLabel = new GaltaVan.UI.RichTextLabel();
            this.moreLabel = new DevExpress.XtraEditors.LabelControl();
            this.sequenceButtonsControl = new GaltaVan.LabAssistant.Devices.RunSequences.SequenceButtonsControl();
            this.sequenceSettingsControl = new GaltaVan.LabAssistant.Devices.RunSequences.SequenceSettingsControl();
            this.applyCancelPanel = new DevExpress.XtraEditors.PanelControl();
            this.cancelButton = new DevExpress.XtraEditors.SimpleButton();
            this.applyButton = new DevExpress.XtraEditors.SimpleButton();
            this.activeEntryTimer = new System.Windows.Forms.Timer(this.components);
            DevExpress.XtraEditors.LabelControl elapsedTimeLabel = new DevExpress.XtraEditors.LabelControl();
            DevExpress.XtraEditors.LabelControl timeLeftLabel = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)(this.sequenceSplitControl)).BeginInit();
            this.sequenceSplitControl.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.activeEntryPanel)).BeginInit();
            this.activeEntryPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelControl2)).BeginInit();
            this.panelControl2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.waitingPanel)).BeginInit();
            this.waitingPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.applyCancelPanel)).BeginInit();
            this.applyCancelPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // elapsedTimeLabel
            // 
            elapsedTimeLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            elapsedTimeLabel.Appearance.Options.UseFont = true;
            elapsedTimeLabel.AutoEllipsis = true;
            elapsedTimeLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            elapsedTimeLabel.Location = new System.Drawing.Point(4, 0);
            elapsedTimeLabel.Name = "elapsedTimeLabel";
            elapsedTimeLabel.Size = new System.Drawing.Size(122, 13);
            elapsedTimeLabel.TabIndex = 14;
            elapsedTimeLabel.Text = "Elapsed time:";
            // 
            // timeLeftLabel
            // 
            timeLeftLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            timeLeftLabel.Appearance.Options.UseFont = true;
            timeLeftLabel.AutoEllipsis = true;
            timeLeftLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            timeLeftLabel.Location = new System.Drawing.Point(4, 16);
            timeLeftLabel.Name = "timeLeftLabel";
            timeLeftLabel.Size = new System.Drawing.Size(122, 13);
            timeLeftLabel.TabIndex = 1;
            timeLeftLabel.Text = "Estimated time left:";
            // 
            // waitingLabel
            // 
            this.waitingLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.waitingLabel.Appearance.Options.UseFont = true;
            this.waitingLabel.AutoEllipsis = true;
            this.waitingLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.waitingLabel.Location = new System.Drawing.Point(4, 4);
            this.waitingLabel.Name = "waitingLabel";
            this.waitingLabel.Size = new System.Drawing.Size(144, 13);
            this.waitingLabel.TabIndex = 13;
            this.waitingLabel.Text = "Waiting for all conditions:";
            // 
            // sequenceSplitControl
            // 
            this.sequenceSplitControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sequenceSplitControl.FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.None;
            this.sequenceSplitControl.Location = new System.Drawing.Point(0, 0);
            this.sequenceSplitControl.Name = "sequenceSplitControl";
            // 
            // sequenceSplitControl.Panel1
            // 
            this.sequenceSplitControl.Panel1.Controls.Add(this.runSequenceControl);
            this.sequenceSplitControl.Panel1.Controls.Add(this.activeEntryPanel);
            this.sequenceSplitControl.Panel1.Controls.Add(this.sequenceButtonsControl);
            this.sequenceSplitControl.Panel1.Text = "Panel1";
            // 
            // sequenceSplitControl.Panel2
            // 
            this.sequenceSplitControl.Panel2.Controls.Add(this.sequenceSettingsControl);
            this.sequenceSplitControl.Panel2.Controls.Add(this.applyCancelPanel);
            this.sequenceSplitControl.Panel2.Text = "Panel2";
            this.sequenceSplitControl.Size = new System.Drawing.Size(912, 493);
            this.sequenceSplitControl.SplitterPosition = 373;
            this.sequenceSplitControl.TabIndex = 3;
            this.sequenceSplitControl.Text = "splitContainerControl1";
            // 
            // runSequenceControl
            // 
            this.runSequenceControl.BackColor = System.Drawing.SystemColors.Window;
            this.runSequenceControl.BaseSequence = null;
            this.runSequenceControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.runSequenceControl.EditSequence = null;
            this.runSequenceControl.IsExecuting = false;
            this.runSequenceControl.IsReadOnly = false;
            this.runSequenceControl.Location = new System.Drawing.Point(0, 0);
            this.runSequenceControl.Name = "runSequenceControl";
            this.runSequenceControl.SequenceCursor = null;
            this.runSequenceControl.Size = new System.Drawing.Size(369, 366);
            this.runSequenceControl.TabIndex = 0;
            this.runSequenceControl.Text = "actionListControl1";
            // 
            // activeEntryPanel
            // 
            this.activeEntryPanel.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.activeEntryPanel.Controls.Add(this.panelControl2);
            this.activeEntryPanel.Controls.Add(this.waitingPanel);
            this.activeEntryPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.activeEntryPanel.Location = new System.Drawing.Point(0, 366);
            this.activeEntryPanel.Name = "activeEntryPanel";
            this.activeEntryPanel.Size = new System.Drawing.Size(369, 99);
            this.activeEntryPanel.TabIndex = 4;
            this.activeEntryPanel.Text = "panelControl1";
            // 
            // panelControl2
            // 
            this.panelControl2.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.panelControl2.Controls.Add(elapsedTimeLabel);
            this.panelControl2.Controls.Add(this.skipButton);
            this.panelControl2.Controls.Add(this.elapsedTimeValueLabel);
            this.panelControl2.Controls.Add(timeLeftLabel);
            this.panelControl2.Controls.Add(this.statusMessageLabel);
            this.panelControl2.Controls.Add(this.timeLeftValueLabel);
            this.panelControl2.Controls.Add(this.statusLabel);
            this.panelControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelControl2.Location = new System.Drawing.Point(0, 34);
            this.panelControl2.Name = "panelControl2";
            this.panelControl2.Size = new System.Drawing.Size(369, 65);
            this.panelControl2.TabIndex = 18;
            this.panelControl2.Text = "panelControl2";
            // 
            // skipButton
            // 
            this.skipButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.skipButton.Location = new System.Drawing.Point(290, 5);
            this.skipButton.Name = "skipButton";
            this.skipButton.Size = new System.Drawing.Size(75, 22);
            this.skipButton.TabIndex = 9;
            this.skipButton.Text = "Skip";
            this.skipButton.Click += new System.EventHandler(this.skipButton_Click);
            // 
            // elapsedTimeValueLabel
            // 
            this.elapsedTimeValueLabel.AutoEllipsis = true;
            this.elapsedTimeValueLabel.Location = new System.Drawing.Point(152, 0);
            this.elapsedTimeValueLabel.Name = "elapsedTimeValueLabel";
            this.elapsedTimeValueLabel.Size = new System.Drawing.Size(48, 13);
            this.elapsedTimeValueLabel.TabIndex = 15;
            this.elapsedTimeValueLabel.Text = "1 min 12 s";
            // 
            // statusMessageLabel
            // 
            this.statusMessageLabel.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.statusMessageLabel.Appearance.Options.UseTextOptions = true;
            this.statusMessageLabel.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            this.statusMessageLabel.AutoEllipsis = true;
            this.statusMessageLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.statusMessageLabel.Location = new System.Drawing.Point(151, 33);
            this.statusMessageLabel.Name = "statusMessageLabel";
            this.statusMessageLabel.Size = new System.Drawing.Size(218, 32);
            this.statusMessageLabel.TabIndex = 10;
            this.statusMessageLabel.Text = "Slope: 123 W/h (100 W/h)";
            // 
            // timeLeftValueLabel
            // 
            this.timeLeftValueLabel.AutoEllipsis = true;
            this.timeLeftValueLabel.Location = new System.Drawing.Point(152, 16);
            this.timeLeftValueLabel.Name = "timeLeftValueLabel";
            this.timeLeftValueLabel.Size = new System.Drawing.Size(48, 13);
            this.timeLeftValueLabel.TabIndex = 12;
            this.timeLeftValueLabel.Text = "1 min 12 s";
            // 
            // statusLabel
            // 
            this.statusLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.statusLabel.Appearance.Options.UseFont = true;
            this.statusLabel.Appearance.Options.UseTextOptions = true;
            this.statusLabel.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Top;
            this.statusLabel.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.statusLabel.AutoEllipsis = true;
            this.statusLabel.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            this.statusLabel.Location = new System.Drawing.Point(4, 33);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(141, 26);
            this.statusLabel.TabIndex = 0;
            this.statusLabel.Text = "Condition status: (partial)";
            // 
            // waitingPanel
            // 
            this.waitingPanel.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.waitingPanel.Controls.Add(this.waitingMessageLabel);
            this.waitingPanel.Controls.Add(this.moreLabel);
            this.waitingPanel.Controls.Add(this.waitingLabel);
            this.waitingPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.waitingPanel.Location = new System.Drawing.Point(0, 0);
            this.waitingPanel.Name = "waitingPanel";
            this.waitingPanel.Size = new System.Drawing.Size(369, 34);
            this.waitingPanel.TabIndex = 17;
            this.waitingPanel.Text = "panelControl1";
            // 
            // waitingMessageLabel
            // 
            this.waitingMessageLabel.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.waitingMessageLabel.Location = new System.Drawing.Point(152, 4);
            this.waitingMessageLabel.Name = "waitingMessageLabel";
            this.waitingMessageLabel.RTF = "Medium signal stability on Ch 1, Ch 2";
            this.waitingMessageLabel.Size = new System.Drawing.Size(212, 13);
            this.waitingMessageLabel.TabIndex = 11;
            // 
            // moreLabel
            // 
            this.moreLabel.Appearance.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Italic);
            this.moreLabel.Appearance.Options.UseFont = true;
            this.moreLabel.Location = new System.Drawing.Point(152, 20);
            this.moreLabel.Name = "moreLabel";
            this.moreLabel.Size = new System.Drawing.Size(33, 13);
            this.moreLabel.TabIndex = 16;
            this.moreLabel.Text = "(more)";
            // 
            // sequenceButtonsControl
            // 
            this.sequenceButtonsControl.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.sequenceButtonsControl.Location = new System.Drawing.Point(0, 465);
            this.sequenceButtonsControl.MaximumSize = new System.Drawing.Size(32767, 24);
            this.sequenceButtonsControl.MinimumSize = new System.Drawing.Size(0, 24);
            this.sequenceButtonsControl.Name = "sequenceButtonsControl";
            this.sequenceButtonsControl.SequenceEditor = this.runSequenceControl;
            this.sequenceButtonsControl.Size = new System.Drawing.Size(369, 24);
            this.sequenceButtonsControl.TabIndex = 3;
            // 
            // sequenceSettingsControl
            // 
            this.sequenceSettingsControl.AutoValidate = System.Windows.Forms.AutoValidate.Disable;
            this.sequenceSettingsControl.Dock = System.Windows.Forms.DockStyle.Fill;
            this.sequenceSettingsControl.IsReadOnly = false;
            this.sequenceSettingsControl.Location = new System.Drawing.Point(0, 0);
            this.sequenceSettingsControl.Name = "sequenceSettingsControl";
            this.sequenceSettingsControl.SequenceEditor = this.runSequenceControl;
            this.sequenceSettingsControl.Size = new System.Drawing.Size(529, 465);
            this.sequenceSettingsControl.TabIndex = 1;
            this.sequenceSettingsControl.AddOperandClick += new System.EventHandler(this.sequenceSettingsControl_AddOperandClick);
            // 
            // applyCancelPanel
            // 
            this.applyCancelPanel.Controls.Add(this.cancelButton);
            this.applyCancelPanel.Controls.Add(this.applyButton);
            this.applyCancelPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.applyCancelPanel.Location = new System.Drawing.Point(0, 465);
            this.applyCancelPanel.Name = "applyCancelPanel";
            this.applyCancelPanel.Size = new System.Drawing.Size(529, 24);
            this.applyCancelPanel.TabIndex = 10;
            this.applyCancelPanel.Text = "panelControl1";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.Location = new System.Drawing.Point(414, 2);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(112, 22);
            this.cancelButton.TabIndex = 9;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // applyButton
            // 
            this.applyButton.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.applyButton.Location = new System.Drawing.Point(300, 2);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new System.Drawing.Size(112, 22);
            this.applyButton.TabIndex = 8;
            this.applyButton.Text = "Apply";
            this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
            // 
            // activeEntryTimer
            // 
            this.activeEntryTimer.Interval = 1000;
            this.activeEntryTimer.Tick += new System.EventHandler(this.activeEntryTimer_Tick);
            // 
            // SequencePage
            // 
            this.Controls.Add(this.sequenceSplitControl);
            this.LookAndFeel.UseDefaultLookAndFeel = false;
            this.LookAndFeel.UseWindowsXPTheme = true;
            this.Name = "SequencePage";
            this.Size = new System.Drawing.Size(912, 493);
            ((System.ComponentModel.ISupportInitialize)(this.sequenceSplitControl)).EndInit();
            this.sequenceSplitControl.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.activeEntryPanel)).EndInit();
            this.activeEntryPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelControl2)).EndInit();
            this.panelControl2.ResumeLayout(false);
            this.panelControl2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.waitingPanel)).EndInit();
            this.waitingPanel.ResumeLayout(false);
            this.waitingPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.applyCancelPanel)).EndInit();
            this.applyCancelPanel.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.SplitContainerControl sequenceSplitControl;
        internal GaltaVan.LabAssistant.Devices.RunSequences.RunSequenceEditor
            runSequenceControl;
        private DevExpress.XtraEditors.PanelControl activeEntryPanel;
        private DevExpress.XtraEditors.LabelControl elapsedTimeValueLabel;
        private DevExpress.XtraEditors.LabelControl timeLeftValueLabel;
        private GaltaVan.UI.RichTextLabel waitingMessageLabel;
        private DevExpress.XtraEditors.LabelControl statusLabel;
        private DevExpress.XtraEditors.LabelControl statusMessageLabel;
        private DevExpress.XtraEditors.SimpleButton skipButton;
        private GaltaVan.LabAssistant.Devices.RunSequences.SequenceButtonsControl sequenceButtonsControl;
        private GaltaVan.LabAssistant.Devices.RunSequences.SequenceSettingsControl sequenceSettingsControl;
        private DevExpress.XtraEditors.PanelControl applyCancelPanel;
        private DevExpress.XtraEditors.SimpleButton cancelButton;
        private DevExpress.XtraEditors.SimpleButton applyButton;
        private System.Windows.Forms.Timer activeEntryTimer;
        private DevExpress.XtraEditors.LabelControl waitingLabel;
        private DevExpress.XtraEditors.LabelControl moreLabel;
        private DevExpress.XtraEditors.PanelControl panelControl2;
        private DevExpress.XtraEditors.PanelControl waitingPanel;
    }
}

#pragma warning restore 0108
