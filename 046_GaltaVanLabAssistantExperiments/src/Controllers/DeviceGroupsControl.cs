/*
 * Edits one device interface group: a description box, a read-only device type, and
 * single/multiple selection and lock radio groups are all bound through one BindingSource to the
 * group, beside a list of the devices the experiment cache holds for it. Assigning
 * SelectedDeviceGroup rebinds the controls and calls UpdateSelectedDeviceGroup. That method also
 * reruns whenever the ExperimentCache raises an interface, group or wizard-state event. It decides
 * from the group type and experiment state which controls may be edited. The m_updatingUI flag
 * keeps its own writes from counting as user changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using DevExpress.XtraEditors;

using GaltaVan.UI;
using GaltaVan.Util;

using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Experiments.Controllers;


namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public class DeviceGroupsControl : UserControl
    {
        /// <summary>
        /// Group shown by the control; null leaves every editor disabled.
        /// </summary>
        private DeviceInterfaceGroup m_selectedDeviceGroup;

        private ExperimentControllerClientCache m_experimentCache;
        /// <summary>
        /// Fills devicesList from the entries returned by GetSelectedDevices.
        /// </summary>
        DeviceListBuilder m_deviceListBuilder;

        /// <summary>
        /// Recomputed on each UpdateSelectedDeviceGroup; true only for RunSequence groups while the
        /// experiment is initialising or being customized.
        /// </summary>
        private bool m_canEdit;
        private bool m_hasChanges;
        /// <summary>
        /// Set while UpdateSelectedDeviceGroup rewrites controls, so TextChanged raised by that
        /// refresh is not taken as a user edit.
        /// </summary>
        private bool m_updatingUI = false;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.GroupBox lockGroup;
        private System.Windows.Forms.GroupBox selectionGroup;
        private System.Windows.Forms.TextBox descriptionEdit;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Panel applyCancelPanel;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button applyButton;
        private System.Windows.Forms.ListView devicesList;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private DevExpress.XtraEditors.RadioGroup lockRadioGroup;
        private System.Windows.Forms.BindingSource deviceInterfaceGroupBindingSource;
        private DevExpress.XtraEditors.RadioGroup selectionRadioGroup;
        private System.Windows.Forms.TextBox deviceTypeEdit;
        private System.Windows.Forms.Label label1;

        public DeviceGroupsControl()
        {
            InitializeComponent();
            // The builder needs devicesList, so it is created after InitializeComponent.
            m_deviceListBuilder = new DeviceListBuilder(this.devicesList);

            // The designer adds the lock items with null values; the enum values are assigned here
            // by index, so this order must match the captions None, Read, Write for the
            // RequestLock binding to pick the right item.
            lockRadioGroup.Properties.Items[0].Value = DeviceInterfaceLockType.None;
            lockRadioGroup.Properties.Items[1].Value = DeviceInterfaceLockType.Read;
            lockRadioGroup.Properties.Items[2].Value = DeviceInterfaceLockType.ReadWrite;
        }

        public DeviceInterfaceGroup SelectedDeviceGroup
        {
            get
            {
                return m_selectedDeviceGroup;
            }

            set
            {
                // Reassigning the same group does nothing, so it does not force a refresh.
                if (value != this.m_selectedDeviceGroup)
                {
                    this.m_selectedDeviceGroup = value;
                    // Rebinds every bound control to the new group before the editable state is
                    // worked out.
                    deviceInterfaceGroupBindingSource.DataSource = value;

                    UpdateSelectedDeviceGroup();
                }
            }
        }
        public ExperimentControllerClientCache ExperimentCache
        {
            get
            {
                return this.m_experimentCache;
            }
            set
            {
                if (this.m_experimentCache != value)
                {
                    // Handlers are detached from the old cache before switching, so a replaced
                    // cache no longer refreshes this control. Removing a freshly built
                    // EventHandler works because delegates compare by target and method.
                    if (this.m_experimentCache != null)
                    {
                        m_experimentCache.DeviceInterfacesChanged -=
                            new EventHandler(experimentCache_DeviceInterfacesChanged);
                        m_experimentCache.DeviceInterfaceGroupsChanged -=
                            new EventHandler(experimentCache_DeviceInterfacesChanged);

                        // Only a wizard cache raises WizardStateChanged, so that subscription
                        // depends on the runtime type.
                        ExperimentWizardClientCache wizardCache = m_experimentCache as ExperimentWizardClientCache;
                        if (wizardCache != null)
                        {
                            wizardCache.WizardStateChanged -= wizardCache_WizardStateChanged;                          
                        }
                    }

                    this.m_experimentCache = value;

                    if (this.m_experimentCache != null)
                    {
                        // Both change events use the same handler, so either one triggers a full
                        // refresh.
                        m_experimentCache.DeviceInterfacesChanged +=
                            new EventHandler(experimentCache_DeviceInterfacesChanged);
                        m_experimentCache.DeviceInterfaceGroupsChanged +=
                            new EventHandler(experimentCache_DeviceInterfacesChanged);

                        ExperimentWizardClientCache wizardCache = m_experimentCache as ExperimentWizardClientCache;
                        if (wizardCache != null)
                        {
                            wizardCache.WizardStateChanged += wizardCache_WizardStateChanged;
                        }
                    }
                }
            }
        }

        private void wizardCache_WizardStateChanged(object sender, EventArgs e)
        {
            UpdateSelectedDeviceGroup();
        }

        private void experimentCache_DeviceInterfacesChanged(object sender, EventArgs e)
        {
            UpdateSelectedDeviceGroup();
        }
        private void UpdateSelectedDeviceGroup()
        {
            this.m_canEdit = false;
            bool enableDeviceList = false;
            bool canSelectSingle = false;

            // Any TextChanged raised before finally resets the flag is ignored by
            // deviceGroup_CtrlChanged.
            m_updatingUI = true;
            try
            {
                if (m_selectedDeviceGroup != null)
                {
                    if (m_selectedDeviceGroup.GroupType == DeviceInterfaceGroupType.RunSequence)
                    {
                        // Needs a cache; otherwise the group stays read-only.
                        this.m_canEdit = m_experimentCache != null &&
                            (m_experimentCache.ExperimentState == ExperimentState.Initialising ||
                                m_experimentCache.IsCustomizing);
                    }


                    this.m_hasChanges = false;

                    // The description binding is rebuilt each time, because wizard groups must
                    // show text that is not written back to the group.
                    this.descriptionEdit.DataBindings.Clear();
                    if (m_selectedDeviceGroup.GroupType == DeviceInterfaceGroupType.Wizard)
                    {
                        // For example, Description "Pumps" is shown as "Pumps (Wizard)". With no
                        // binding, the suffix never reaches the group.
                        this.descriptionEdit.Text = string.Format("{0} (Wizard)", m_selectedDeviceGroup.Description);
                    }
                    else
                    {
                        this.descriptionEdit.DataBindings.Add(
                            "Text", deviceInterfaceGroupBindingSource, "Description", false,
                            DataSourceUpdateMode.OnPropertyChanged);
                    }

                    deviceTypeEdit.Text = DeviceInterfaceUIManager.getNameOfInterfaceType(
                        m_selectedDeviceGroup.InterfaceTypeId);

                    // Never null: it returns an empty array when there is no cache or group.
                    Experiment.DeviceInterfaceEntry[] selectedDevices = this.GetSelectedDevices();

                    // The lock choice is editable only while no devices are assigned.
                    enableDeviceList = m_canEdit && selectedDevices.Length == 0;
                    // The selection mode stays editable with zero or one device. For example, with
                    // one device selected the mode can change but the lock cannot; with two,
                    // neither can.
                    canSelectSingle = m_canEdit && selectedDevices.Length < 2;
                    UpdateSelectedDevices();
                }
                else
                {
                    this.m_canEdit = false;
                }

                // Hides the apply/cancel panel; the editor flags are then applied from the values
                // worked out above.
                UpdateApplyCancel();

                descriptionEdit.ReadOnly = !m_canEdit;
                selectionRadioGroup.Enabled = canSelectSingle;
                lockRadioGroup.Enabled = enableDeviceList;
            }
            finally
            {
                m_updatingUI = false;
            }
        }

        /// <summary>
        /// Looks up the cached entries by the group's GroupKey.
        /// </summary>
        private Experiment.DeviceInterfaceEntry[] GetSelectedDevices()
        {

            if ((m_experimentCache != null) && (m_selectedDeviceGroup != null))
            {
                return m_experimentCache.GetDeviceInterfaceEntries(m_selectedDeviceGroup.GroupKey);                
            }
            return new Experiment.DeviceInterfaceEntry[0];
        }

        private void UpdateSelectedDevices()
        {
            m_deviceListBuilder.UpdateListView(GetSelectedDevices());                      
        }

        /// <summary>
        /// Hides the panel on every call, whatever m_hasChanges holds.
        /// </summary>
        private void UpdateApplyCancel()
        {
            applyCancelPanel.Visible = false;
        }

        private void deviceGroup_CtrlChanged(object sender, EventArgs e)
        {
            // Only edits made outside a refresh mark the group as changed.
            if (!m_updatingUI)
            {
                this.m_hasChanges = true;
                UpdateApplyCancel();
            }
        }


        /// <summary>
        /// Redoes the full refresh from the current group and resets m_hasChanges.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            UpdateSelectedDeviceGroup();
        }

        private void applyButton_Click(object sender, EventArgs e)
        {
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
        /// The binding source starts typed as DeviceInterfaceGroup, so the designer bindings
        /// resolve before any group is assigned.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.lockGroup = new System.Windows.Forms.GroupBox();
            this.lockRadioGroup = new DevExpress.XtraEditors.RadioGroup();
            this.deviceInterfaceGroupBindingSource = new System.Windows.Forms.BindingSource(this.components);
            this.selectionGroup = new System.Windows.Forms.GroupBox();
            this.selectionRadioGroup = new DevExpress.XtraEditors.RadioGroup();
            this.descriptionEdit = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.applyCancelPanel = new System.Windows.Forms.Panel();
            this.cancelButton = new System.Windows.Forms.Button();
            this.applyButton = new System.Windows.Forms.Button();
            this.devicesList = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.deviceTypeEdit = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.lockGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lockRadioGroup.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.deviceInterfaceGroupBindingSource)).BeginInit();
            this.selectionGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.selectionRadioGroup.Properties)).BeginInit();
            this.applyCancelPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // button2
            // 
            this.button2.Enabled = false;
            this.button2.Location = new System.Drawing.Point(449, 45);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(92, 23);
            this.button2.TabIndex = 23;
            this.button2.Text = "View devices";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Visible = false;
            // 
            // button1
            // 
            this.button1.Enabled = false;
            this.button1.Location = new System.Drawing.Point(449, 16);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(92, 23);
            this.button1.TabIndex = 22;
            this.button1.Text = "Select devices";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Visible = false;
            // 
            // label3
            // 
            this.label3.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label3.Location = new System.Drawing.Point(221, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(134, 13);
            this.label3.TabIndex = 20;
            this.label3.Text = "Currently selected devices:";
            // 
            // lockGroup
            // 
            this.lockGroup.Controls.Add(this.lockRadioGroup);
            this.lockGroup.Location = new System.Drawing.Point(2, 154);
            this.lockGroup.Name = "lockGroup";
            this.lockGroup.Size = new System.Drawing.Size(214, 94);
            this.lockGroup.TabIndex = 19;
            this.lockGroup.TabStop = false;
            this.lockGroup.Text = "Device lock";
            // 
            // lockRadioGroup
            // 
            this.lockRadioGroup.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.deviceInterfaceGroupBindingSource, "RequestLock", true));
            this.lockRadioGroup.Location = new System.Drawing.Point(6, 16);
            this.lockRadioGroup.Name = "lockRadioGroup";
            this.lockRadioGroup.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.lockRadioGroup.Properties.Appearance.Options.UseBackColor = true;
            this.lockRadioGroup.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.lockRadioGroup.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "No device lock wanted"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Read lock wanted"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(null, "Write lock wanted")});
            this.lockRadioGroup.Size = new System.Drawing.Size(202, 69);
            this.lockRadioGroup.TabIndex = 26;
            // 
            // deviceInterfaceGroupBindingSource
            // 
            this.deviceInterfaceGroupBindingSource.DataSource = typeof(DeviceInterfaceGroup);
            // 
            // selectionGroup
            // 
            this.selectionGroup.Controls.Add(this.selectionRadioGroup);
            this.selectionGroup.Location = new System.Drawing.Point(2, 79);
            this.selectionGroup.Name = "selectionGroup";
            this.selectionGroup.Size = new System.Drawing.Size(214, 69);
            this.selectionGroup.TabIndex = 18;
            this.selectionGroup.TabStop = false;
            this.selectionGroup.Text = "Device selection";
            // 
            // selectionRadioGroup
            // 
            this.selectionRadioGroup.DataBindings.Add(new System.Windows.Forms.Binding("EditValue", this.deviceInterfaceGroupBindingSource, "MultiSelect", true));
            this.selectionRadioGroup.Location = new System.Drawing.Point(6, 16);
            this.selectionRadioGroup.Name = "selectionRadioGroup";
            this.selectionRadioGroup.Properties.Appearance.BackColor = System.Drawing.Color.Transparent;
            this.selectionRadioGroup.Properties.Appearance.Options.UseBackColor = true;
            this.selectionRadioGroup.Properties.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.selectionRadioGroup.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[] {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(false, "Allow a single device to be selected"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(true, "Allow multiple devices to be selected")});
            this.selectionRadioGroup.Size = new System.Drawing.Size(202, 48);
            this.selectionRadioGroup.TabIndex = 26;
            // 
            // descriptionEdit
            // 
            this.descriptionEdit.DataBindings.Add(new System.Windows.Forms.Binding("Text", this.deviceInterfaceGroupBindingSource, "Description", true, System.Windows.Forms.DataSourceUpdateMode.OnPropertyChanged));
            this.descriptionEdit.Location = new System.Drawing.Point(0, 15);
            this.descriptionEdit.Name = "descriptionEdit";
            this.descriptionEdit.Size = new System.Drawing.Size(214, 20);
            this.descriptionEdit.TabIndex = 17;
            this.descriptionEdit.TextChanged += new System.EventHandler(this.deviceGroup_CtrlChanged);
            // 
            // label2
            // 
            this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label2.Location = new System.Drawing.Point(-1, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(63, 13);
            this.label2.TabIndex = 16;
            this.label2.Text = "Description:";
            // 
            // applyCancelPanel
            // 
            this.applyCancelPanel.Controls.Add(this.cancelButton);
            this.applyCancelPanel.Controls.Add(this.applyButton);
            this.applyCancelPanel.Location = new System.Drawing.Point(0, 257);
            this.applyCancelPanel.Name = "applyCancelPanel";
            this.applyCancelPanel.Size = new System.Drawing.Size(218, 28);
            this.applyCancelPanel.TabIndex = 24;
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(143, 0);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // applyButton
            // 
            this.applyButton.Location = new System.Drawing.Point(62, 0);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new System.Drawing.Size(75, 23);
            this.applyButton.TabIndex = 0;
            this.applyButton.Text = "Apply";
            this.applyButton.UseVisualStyleBackColor = true;
            this.applyButton.Click += new System.EventHandler(this.applyButton_Click);
            // 
            // devicesList
            // 
            this.devicesList.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.devicesList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.devicesList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.devicesList.Location = new System.Drawing.Point(222, 16);
            this.devicesList.Name = "devicesList";
            this.devicesList.Size = new System.Drawing.Size(221, 224);
            this.devicesList.TabIndex = 25;
            this.devicesList.UseCompatibleStateImageBehavior = false;
            this.devicesList.View = System.Windows.Forms.View.Details;
            // 
            // deviceTypeEdit
            // 
            this.deviceTypeEdit.BackColor = System.Drawing.SystemColors.Control;
            this.deviceTypeEdit.Location = new System.Drawing.Point(0, 53);
            this.deviceTypeEdit.Name = "deviceTypeEdit";
            this.deviceTypeEdit.ReadOnly = true;
            this.deviceTypeEdit.Size = new System.Drawing.Size(214, 20);
            this.deviceTypeEdit.TabIndex = 27;
            // 
            // label1
            // 
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label1.Location = new System.Drawing.Point(-1, 39);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(63, 13);
            this.label1.TabIndex = 26;
            this.label1.Text = "Device type:";
            // 
            // DeviceGroupsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.deviceTypeEdit);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.devicesList);
            this.Controls.Add(this.applyCancelPanel);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.lockGroup);
            this.Controls.Add(this.selectionGroup);
            this.Controls.Add(this.descriptionEdit);
            this.Controls.Add(this.label2);
            this.Name = "DeviceGroupsControl";
            this.Size = new System.Drawing.Size(548, 280);
            this.lockGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.lockRadioGroup.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.deviceInterfaceGroupBindingSource)).EndInit();
            this.selectionGroup.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.selectionRadioGroup.Properties)).EndInit();
            this.applyCancelPanel.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
