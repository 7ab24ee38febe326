/*
 * A modal dialog that collects the settings for one device entry: a device type from a drop-down,
 * a required description, whether one or several devices may be selected, and the lock wanted. The
 * constructor fills the combo from DeviceInterfaceUIManager's base interface types. It keeps them
 * in a parallel array so that the selected index maps back to the type object. Callers read
 * DeviceType, DeviceDescription, WantedLock and AllowMultipleDevices after the dialog returns. OK
 * closes it only when the description is non-empty, while Cancel closes it through the button's
 * own DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Xml;
using GaltaVan.Diagnostics;
using GaltaVan.Threading;
using GaltaVan.UI;
using GaltaVan.ExcelComp;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Core.Excel;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Experiments.Common;
using GaltaVan.LabAssistant.Experiments.Client.UI;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Plots;

namespace GaltaVan.LabAssistant.Experiments.Controllers
{
    public class AddDeviceGroupForm : Form
    {
        private System.ComponentModel.IContainer components;
        private RadioButton singleDeviceRadioButton;
        private Label label1;
        private TextBox descriptionEdit;
        private Label label2;
        private ComboBox deviceTypeCombo;
        private GroupBox groupBox1;
        private RadioButton multiDeviceRadioButton;
        private GroupBox groupBox2;
        private RadioButton writeLockRadioButton;
        private RadioButton readLockRadioButton;
        private RadioButton noLockRadioButton;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// Holds the base types in the same order as the combo items, and DeviceType relies on
        /// combo index i naming element i. Fill the two together and never reorder one without the
        /// other.
        /// </summary>
        private IBaseDeviceInterfaceType[] m_relevantBaseTypes;

        public AddDeviceGroupForm()
        {
            InitializeComponent();

            IBaseDeviceInterfaceType[] baseTypes = DeviceInterfaceUIManager.getBaseInterfaceTypes();

            List<IBaseDeviceInterfaceType> tempList = new List<IBaseDeviceInterfaceType>();
            // Copies every base type without filtering, so the array matches the manager's list
            // one to one.
            for (int i = 0; i < baseTypes.Length; i++)
            {
                IBaseDeviceInterfaceType baseType = baseTypes[i];
                tempList.Add(baseType);
            }
            m_relevantBaseTypes = tempList.ToArray();

            for (int i = 0; i < m_relevantBaseTypes.Length; i++)
            {
                deviceTypeCombo.Items.Add(m_relevantBaseTypes[i].Name);
            }
        }

        public IBaseDeviceInterfaceType DeviceType
        {
            get
            {
                // The combo is a DropDownList, so the index is -1 until an item is picked, and
                // that case returns null.
                int index = deviceTypeCombo.SelectedIndex;
                if (index >= 0)
                {
                    return m_relevantBaseTypes[index];
                }
                return null;
            }
        }

        public string DeviceDescription
        {
            get { return descriptionEdit.Text; }
            set { descriptionEdit.Text = value; }
        }

        public DeviceInterfaceLockType WantedLock
        {
            get 
            {
                // Radio buttons in one group box are exclusive. If neither No nor Read is checked,
                // the write-lock button is the checked one, which is also the designer default, so
                // ReadWrite results.
                if (noLockRadioButton.Checked)
                {
                    return DeviceInterfaceLockType.None;
                }
                else if (readLockRadioButton.Checked)
                {
                    return DeviceInterfaceLockType.Read;
                }
                else
                {
                    return DeviceInterfaceLockType.ReadWrite;
                }
            }
        }

        public bool AllowMultipleDevices
        {
            // False means single-device selection, the button checked by default.
            get { return multiDeviceRadioButton.Checked; }
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Only an empty string is rejected, so whitespace-only text passes. Returning without
            // setting DialogResult leaves the modal dialog open for correction.
            if (descriptionEdit.Text.Length == 0)
            {
                MessageBox.Show(this, "You must enter a description for the device.", LabAssistantCore.ApplicationName,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Setting DialogResult on a modal form closes it. okButton has no DialogResult of its
            // own, so this line is what makes OK close the dialog.
            DialogResult = DialogResult.OK;
        }

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            // Managed components are disposed only on an explicit Dispose, not on the finalizer
            // path.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.singleDeviceRadioButton = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this.descriptionEdit = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.deviceTypeCombo = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.multiDeviceRadioButton = new System.Windows.Forms.RadioButton();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.writeLockRadioButton = new System.Windows.Forms.RadioButton();
            this.readLockRadioButton = new System.Windows.Forms.RadioButton();
            this.noLockRadioButton = new System.Windows.Forms.RadioButton();
            this.okButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // singleDeviceRadioButton
            // 
            this.singleDeviceRadioButton.AutoSize = true;
            this.singleDeviceRadioButton.Checked = true;
            this.singleDeviceRadioButton.Location = new System.Drawing.Point(6, 19);
            this.singleDeviceRadioButton.Name = "singleDeviceRadioButton";
            this.singleDeviceRadioButton.Size = new System.Drawing.Size(194, 17);
            this.singleDeviceRadioButton.TabIndex = 0;
            this.singleDeviceRadioButton.TabStop = true;
            this.singleDeviceRadioButton.Text = "Allow a single device to be selected";
            this.singleDeviceRadioButton.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 49);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(98, 13);
            this.label1.TabIndex = 2;
            this.label1.Text = "Device description:";
            // 
            // descriptionEdit
            // 
            this.descriptionEdit.Location = new System.Drawing.Point(12, 65);
            this.descriptionEdit.Name = "descriptionEdit";
            this.descriptionEdit.Size = new System.Drawing.Size(217, 20);
            this.descriptionEdit.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 9);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(67, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Device type:";
            // 
            // deviceTypeCombo
            // 
            this.deviceTypeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.deviceTypeCombo.FormattingEnabled = true;
            this.deviceTypeCombo.Location = new System.Drawing.Point(12, 25);
            this.deviceTypeCombo.Name = "deviceTypeCombo";
            this.deviceTypeCombo.Size = new System.Drawing.Size(217, 21);
            this.deviceTypeCombo.TabIndex = 1;
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.multiDeviceRadioButton);
            this.groupBox1.Controls.Add(this.singleDeviceRadioButton);
            this.groupBox1.Location = new System.Drawing.Point(15, 91);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(214, 69);
            this.groupBox1.TabIndex = 4;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Device selection";
            // 
            // multiDeviceRadioButton
            // 
            this.multiDeviceRadioButton.AutoSize = true;
            this.multiDeviceRadioButton.Location = new System.Drawing.Point(6, 42);
            this.multiDeviceRadioButton.Name = "multiDeviceRadioButton";
            this.multiDeviceRadioButton.Size = new System.Drawing.Size(198, 17);
            this.multiDeviceRadioButton.TabIndex = 1;
            this.multiDeviceRadioButton.Text = "Allow multiple devices to be selected";
            this.multiDeviceRadioButton.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.writeLockRadioButton);
            this.groupBox2.Controls.Add(this.readLockRadioButton);
            this.groupBox2.Controls.Add(this.noLockRadioButton);
            this.groupBox2.Location = new System.Drawing.Point(12, 166);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(217, 94);
            this.groupBox2.TabIndex = 5;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Device lock";
            // 
            // writeLockRadioButton
            // 
            this.writeLockRadioButton.AutoSize = true;
            this.writeLockRadioButton.Checked = true;
            this.writeLockRadioButton.Location = new System.Drawing.Point(6, 65);
            this.writeLockRadioButton.Name = "writeLockRadioButton";
            this.writeLockRadioButton.Size = new System.Drawing.Size(111, 17);
            this.writeLockRadioButton.TabIndex = 2;
            this.writeLockRadioButton.TabStop = true;
            this.writeLockRadioButton.Text = "Write lock wanted";
            this.writeLockRadioButton.UseVisualStyleBackColor = true;
            // 
            // readLockRadioButton
            // 
            this.readLockRadioButton.AutoSize = true;
            this.readLockRadioButton.Location = new System.Drawing.Point(6, 42);
            this.readLockRadioButton.Name = "readLockRadioButton";
            this.readLockRadioButton.Size = new System.Drawing.Size(112, 17);
            this.readLockRadioButton.TabIndex = 1;
            this.readLockRadioButton.Text = "Read lock wanted";
            this.readLockRadioButton.UseVisualStyleBackColor = true;
            // 
            // noLockRadioButton
            // 
            this.noLockRadioButton.AutoSize = true;
            this.noLockRadioButton.Location = new System.Drawing.Point(6, 19);
            this.noLockRadioButton.Name = "noLockRadioButton";
            this.noLockRadioButton.Size = new System.Drawing.Size(135, 17);
            this.noLockRadioButton.TabIndex = 0;
            this.noLockRadioButton.Text = "No device lock wanted";
            this.noLockRadioButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Location = new System.Drawing.Point(73, 266);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 6;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(154, 266);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 7;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // AddDeviceGroupForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoValidate = System.Windows.Forms.AutoValidate.EnableAllowFocusChange;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(239, 299);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.deviceTypeCombo);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.descriptionEdit);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AddDeviceGroupForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Add Run Sequence Device";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
        #endregion

    }
}
