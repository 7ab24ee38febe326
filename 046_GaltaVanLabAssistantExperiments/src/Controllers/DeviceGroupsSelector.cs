/*
 * A user control that lists the device interface groups of an experiment cache, lets the user add
 * or remove groups, and reports which group is selected. Assigning ExperimentCache moves the event
 * subscriptions from the old cache to the new one and rebuilds the list; group, sequence and
 * wizard-state events then rebuild the list or refresh the Add and Remove buttons. User selection
 * and focus changes only set a flag, and the static idle handler later refreshes the buttons and
 * raises SelectedDeviceGroupChanged, so a burst of list events produces one notification. While
 * the list is being rebuilt, a second flag keeps those events from being queued.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;

using GaltaVan.Util;
using GaltaVan.UI;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.UI;

using GaltaVan.LabAssistant.Services;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
    public class DeviceGroupsSelector : UserControl {
        /// <summary>
        /// Each list item's Tag holds one of these; ToString builds the display text and appends "
        /// (wizard)" for wizard-type groups, so a wizard group described as "Pumps" shows as "Pumps
        /// (wizard)".
        /// </summary>
        private class DeviceGroupItem {
            internal DeviceInterfaceGroup m_deviceGroup;

            internal DeviceGroupItem(DeviceInterfaceGroup deviceGroup) {
                m_deviceGroup = deviceGroup;
            }

            public override string ToString() {
                string res = m_deviceGroup.Description;
                if (m_deviceGroup.GroupType == DeviceInterfaceGroupType.Wizard) {
                    res = string.Format(CultureInfo.CurrentCulture,
                        "{0} (wizard)", res);
                }

                return res;
            }
        }

        private System.ComponentModel.IContainer components;
        private Button removeDeviceGroupButton;
        private Button addDeviceGroupButton;
        private Label label1;
        private ListView deviceGroupsList;
        private ColumnHeader columnHeader1;
        
        /// <summary>
        /// When this is null the list is empty and both buttons are disabled.
        /// </summary>
        ExperimentControllerClientCache m_experimentCache;

        
        private void InitializeComponent() {
            this.removeDeviceGroupButton = new System.Windows.Forms.Button();
            this.addDeviceGroupButton = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.deviceGroupsList = new System.Windows.Forms.ListView();
            this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.SuspendLayout();

            this.removeDeviceGroupButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.removeDeviceGroupButton.Location = new System.Drawing.Point(81, 213);
            this.removeDeviceGroupButton.Name = "removeDeviceGroupButton";
            this.removeDeviceGroupButton.Size = new System.Drawing.Size(75, 23);
            this.removeDeviceGroupButton.TabIndex = 19;
            this.removeDeviceGroupButton.Text = "Remove";
            this.removeDeviceGroupButton.UseVisualStyleBackColor = true;
            this.removeDeviceGroupButton.Click += new System.EventHandler(this.removeDeviceGroupButton_Click);

            this.addDeviceGroupButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.addDeviceGroupButton.Location = new System.Drawing.Point(0, 213);
            this.addDeviceGroupButton.Name = "addDeviceGroupButton";
            this.addDeviceGroupButton.Size = new System.Drawing.Size(75, 23);
            this.addDeviceGroupButton.TabIndex = 18;
            this.addDeviceGroupButton.Text = "Add";
            this.addDeviceGroupButton.UseVisualStyleBackColor = true;
            this.addDeviceGroupButton.Click += new System.EventHandler(this.addDeviceGroupButton_Click);

            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label1.Location = new System.Drawing.Point(0, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(79, 13);
            this.label1.TabIndex = 17;
            this.label1.Text = "Device groups:";

            this.deviceGroupsList.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.deviceGroupsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.deviceGroupsList.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            this.deviceGroupsList.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            new System.Windows.Forms.ListViewItem("sdfsdf")});
            this.deviceGroupsList.LabelWrap = false;
            this.deviceGroupsList.Location = new System.Drawing.Point(0, 16);
            this.deviceGroupsList.MultiSelect = false;
            this.deviceGroupsList.Name = "deviceGroupsList";
            this.deviceGroupsList.Size = new System.Drawing.Size(156, 191);
            this.deviceGroupsList.TabIndex = 20;
            this.deviceGroupsList.UseCompatibleStateImageBehavior = false;
            this.deviceGroupsList.View = System.Windows.Forms.View.Details;
            this.deviceGroupsList.Resize += new System.EventHandler(this.deviceGroupsList_Resize);
            this.deviceGroupsList.Enter += new System.EventHandler(this.deviceGroupsList_Enter);
            this.deviceGroupsList.SelectedIndexChanged += new System.EventHandler(this.deviceGroupsList_SelectedIndexChanged);

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.deviceGroupsList);
            this.Controls.Add(this.removeDeviceGroupButton);
            this.Controls.Add(this.addDeviceGroupButton);
            this.Controls.Add(this.label1);
            this.Name = "DeviceGroupsSelector";
            this.Size = new System.Drawing.Size(156, 237);
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Raised from the idle handler after a user selection or focus change, and directly from
        /// UpdateDeviceGroups when the previously selected group is no longer in the list.
        /// </summary>
        public event EventHandler SelectedDeviceGroupChanged;

        public DeviceGroupsSelector() {
            InitializeComponent();

            // Idle is a static event, so Dispose must detach this handler or the static event
            // keeps this control reachable.
            SafeApplication.Idle += new EventHandler(Application_Idle);
        }

        public ExperimentControllerClientCache ExperimentCache {
            get {
                return m_experimentCache;
            }
            // Setting the same cache again does nothing. The old cache is detached first so its
            // events stop reaching this control; the list is then rebuilt from the new value, and
            // a null value empties it.
            set {
                if (m_experimentCache != value) {
                    if (m_experimentCache != null) {
                        m_experimentCache.DeviceInterfaceGroupsChanged -=
                            new EventHandler(experimentCache_DeviceInterfaceGroupsChanged);

                            m_experimentCache.SequencesCache.SequenceChanged -= 
                                new EventHandler(sequencesCache_SequenceChanged);

                            // Only wizard caches raise WizardStateChanged, and that event can
                            // change whether groups may be added or removed.
                            ExperimentWizardClientCache wizardCache =
                                m_experimentCache as ExperimentWizardClientCache;
                            if (wizardCache != null) {
                                wizardCache.WizardStateChanged -=
                                    new EventHandler(wizardCache_WizardStateChanged);
                            }
                    }

                    m_experimentCache = value;

                    UpdateDeviceGroups();

                    if (m_experimentCache != null) {
                        m_experimentCache.DeviceInterfaceGroupsChanged +=
                            new EventHandler(experimentCache_DeviceInterfaceGroupsChanged);

                        m_experimentCache.SequencesCache.SequenceChanged +=
                            new EventHandler(sequencesCache_SequenceChanged);

                        ExperimentWizardClientCache wizardCache =
                            m_experimentCache as ExperimentWizardClientCache;
                        if (wizardCache != null) {
                            wizardCache.WizardStateChanged +=
                                new EventHandler(wizardCache_WizardStateChanged);
                        }
                    }
                }
            }
        }

        private void wizardCache_WizardStateChanged(object sender, EventArgs e) {
            UpdateAddRemove();
        }

        /// <summary>
        /// Returns a group only when exactly one item is selected and its Tag is set; MultiSelect
        /// is false, so the count is 0 or 1. An item without a Tag yields null.
        /// </summary>
        public DeviceInterfaceGroup SelectedDeviceGroup {
            get {
                if (deviceGroupsList.SelectedItems.Count == 1) {
                    DeviceGroupItem item = (DeviceGroupItem)deviceGroupsList.SelectedItems[0].Tag;
                    if (item != null) {
                        return item.m_deviceGroup;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// DeviceInterfaceExplorer toggles this so that only the active panel shows its selection.
        /// </summary>
        public bool HideSelection {
            get {
                return deviceGroupsList.HideSelection;
            }
            set {
                deviceGroupsList.HideSelection = value;
            }
        }

        private void experimentCache_DeviceInterfaceGroupsChanged(object sender, EventArgs e) {
            UpdateDeviceGroups();
        }

        private void sequencesCache_SequenceChanged(object sender, EventArgs e) {
            UpdateAddRemove();
        }

        /// <summary>
        /// Add follows AllowChangeDeviceInterfaceGroups; Remove asks the controller about the
        /// selected group's key and is off when nothing is selected. Communication exceptions are
        /// swallowed and leave the buttons as they were; any other exception is rethrown.
        /// </summary>
        private void UpdateAddRemove() {
            try {
                if (m_experimentCache != null) {
                    addDeviceGroupButton.Enabled = m_experimentCache.AllowChangeDeviceInterfaceGroups;

                    DeviceInterfaceGroup deviceGroup = this.SelectedDeviceGroup;
                    if (deviceGroup != null) {
                        removeDeviceGroupButton.Enabled =
                            m_experimentCache.Controller.CanRemoveDeviceInterfaceGroup(deviceGroup.GroupKey);

                    } else {
                        removeDeviceGroupButton.Enabled = false;
                    }

                } else {
                    addDeviceGroupButton.Enabled = false;
                    removeDeviceGroupButton.Enabled = false;
                }
            } catch (Exception ex) {
                if (!ExceptionManager.IsCommunicationException(ex)) {
                    throw;
                }
            }
        }

        /// <summary>
        /// True during a rebuild, so the SelectedIndexChanged events raised by Items.Clear and
        /// item.Selected do not queue a user selection change.
        /// </summary>
        bool m_updatingUI;
        private void UpdateDeviceGroups() {
            m_updatingUI = true;
            try {
                // Captured before the items are cleared, then reapplied to the new item whose
                // group compares == to it.
                DeviceInterfaceGroup selectedDeviceGroup = this.SelectedDeviceGroup;

                DeviceInterfaceGroup[] groups = m_experimentCache != null ? m_experimentCache.GetDeviceInterfaceGroups() : new DeviceInterfaceGroup[] { };

                // Detaching from the old groups before re-attaching keeps one handler per group
                // and stops dropped groups from editing the list.
                foreach (ListViewItem item in deviceGroupsList.Items) {
                    DeviceGroupItem dgItem = item.Tag as DeviceGroupItem;
                    if (dgItem != null) {
                        dgItem.m_deviceGroup.PropertyChanged -= new PropertyChangedEventHandler(deviceGroup_PropertyChanged);
                    }
                }

                deviceGroupsList.Items.Clear();

                foreach (DeviceInterfaceGroup deviceGroup in groups) {
                    DeviceGroupItem dgItem = new DeviceGroupItem(deviceGroup);
                    ListViewItem item = new ListViewItem(dgItem.ToString());
                    item.Tag = dgItem;
                    deviceGroupsList.Items.Add(item);
                    if (deviceGroup == selectedDeviceGroup) {
                        item.Selected = true;
                    }

                    deviceGroup.PropertyChanged += new PropertyChangedEventHandler(deviceGroup_PropertyChanged);
                }

                // When the previously selected group has gone, no queued change will report it,
                // because m_updatingUI suppressed the event, so listeners are notified here.
                if (deviceGroupsList.SelectedItems.Count == 0 && selectedDeviceGroup != null) {
                    OnSelectedDeviceGroupChanged(EventArgs.Empty);
                }

                UpdateAddRemove();

            } finally {
                m_updatingUI = false;
            }
        }

        /// <summary>
        /// Only Description changes are handled; the first item whose group is the sender gets its
        /// text replaced by the new Description.
        /// </summary>
        void deviceGroup_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "Description") {
                foreach (ListViewItem item in deviceGroupsList.Items) {
                    DeviceGroupItem dgItem = item.Tag as DeviceGroupItem;
                    if (dgItem != null && dgItem.m_deviceGroup == sender) {
                        item.Text = dgItem.m_deviceGroup.Description;
                        break;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                SafeApplication.Idle -= new EventHandler(Application_Idle);
                // Setting the cache to null detaches every cache event and clears the list, which
                // also detaches every group's PropertyChanged handler.
                ExperimentCache = null;

                if (components != null) {
                    components.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Moving the selection can raise this event twice (deselect, then select), so only a flag
        /// is set here and the idle handler does the work once.
        /// </summary>
        private void deviceGroupsList_SelectedIndexChanged(object sender, EventArgs e) {
            if (!m_updatingUI) {
                m_updateSelection = true;
            }
        }

        bool m_updateSelection;
        private void Application_Idle(object sender, EventArgs e) {
            if (m_updateSelection) {
                // The flag is cleared before the work, so a change raised while the work runs is
                // handled on a later idle.
                m_updateSelection = false;

                UpdateAddRemove();

                OnSelectedDeviceGroupChanged(EventArgs.Empty);
            }
        }

        protected virtual void OnSelectedDeviceGroupChanged(EventArgs eventArgs) {
            if (SelectedDeviceGroupChanged != null) {
                SelectedDeviceGroupChanged(this, eventArgs);
            }
        }

        /// <summary>
        /// Focusing the list re-announces the current selection even when it is unchanged, which
        /// lets the explorer switch back to the groups panel.
        /// </summary>
        private void deviceGroupsList_Enter(object sender, EventArgs e) {
            m_updateSelection = true;
        }
        
        private void deviceGroupsList_Resize(object sender, EventArgs e) {
            // The single headerless column is kept as wide as the list so the item text uses the
            // full row.
            columnHeader1.Width = deviceGroupsList.ClientSize.Width;
        }

        /// <summary>
        /// The list is not changed here; it is rebuilt only when the cache raises
        /// DeviceInterfaceGroupsChanged.
        /// </summary>
        private void addDeviceGroupButton_Click(object sender, EventArgs e) {
            if (m_experimentCache.AllowChangeDeviceInterfaceGroups) {
                using (AddDeviceGroupForm form = new AddDeviceGroupForm()) {
                    if (form.ShowDialog(this.TopLevelControl) == DialogResult.OK) {
                        DeviceInterfaceGroup newGroup = new DeviceInterfaceGroup(
                        form.DeviceType.Identifier, form.DeviceDescription,
                            form.AllowMultipleDevices, form.WantedLock);
                        m_experimentCache.Controller.AddDeviceInterfaceGroup(newGroup);
                    }
                }
            }
        }

        private void removeDeviceGroupButton_Click(object sender, EventArgs e) {
            DeviceInterfaceGroup deviceGroup = this.SelectedDeviceGroup;
            // Removal is checked again when clicked, because the button state was computed at the
            // last refresh.
            if (deviceGroup != null && m_experimentCache.Controller.CanRemoveDeviceInterfaceGroup(deviceGroup.GroupKey)) {
                m_experimentCache.Controller.RemoveDeviceInterfaceGroup(deviceGroup.GroupKey);
            }
        }
    }
}
