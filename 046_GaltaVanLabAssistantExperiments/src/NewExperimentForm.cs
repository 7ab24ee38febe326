/*
 * Lets the user pick an experiment controller, name and location for a new experiment, and record
 * whether its results file must be signed. ControllerBrowserHelper drives the category tree, the
 * controller list, the name, location and operator fields and the OK and Cancel buttons; this form
 * forwards the helper's results and adds the signing choice. The signing group is enabled only
 * while the destination is a LabAssistantFile, and closing with OK is refused until a choice is
 * made there. ShowMustSign can hide the choice, which also drops that requirement.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;

using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.Documents;
using GaltaVan.Documents.Local;
using GaltaVan.Documents.Db;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Security.Controllers;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Info;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.Results.Db;
using GaltaVan.LabAssistant.ResultsDb.Model;


namespace GaltaVan.LabAssistant.Experiments
{
    public sealed class NewExperimentForm : System.Windows.Forms.Form, IExperimentControllerBrowser
    {
        private ControllerBrowserHelper controllerBrowser;
        private System.Windows.Forms.RadioButton rbMustSign;
        private System.Windows.Forms.RadioButton rbNoSign;
        private System.Windows.Forms.TextBox operatorEdit;
        private System.Windows.Forms.GroupBox signingGroup;
        private System.Windows.Forms.Panel bottomPanel;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.TextBox description;
        private System.Windows.Forms.TreeView categoriesTree;
        private System.Windows.Forms.ListView controllers;
        /// <summary>
        /// Stays unset until a signing radio button is checked while the destination is a
        /// LabAssistantFile; OnClosing checks Valid to see whether a choice exists.
        /// </summary>
        private BooleanEx mustSign;

        private System.ComponentModel.Container components;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.CheckedListBox requiredEquipment;
        private System.Windows.Forms.TextBox expNameEdit;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox expLocation;
        private System.Windows.Forms.Button nameBrowseButton;

        private bool showMustSign = true;

        public NewExperimentForm()
        {
            InitializeComponent();

            // The helper receives every control it drives; its init call is deferred to
            // OnHandleCreated.
            controllerBrowser = new ControllerBrowserHelper(this, categoriesTree, controllers, description,
                expNameEdit, nameBrowseButton, expLocation, operatorEdit, okButton, cancelButton);

            controllerBrowser.DestinationChanged += new EventHandler(controllerBrowser_DestinationChanged);

            // Sets the signing group's starting state the same way DestinationChanged does later.
            if (controllerBrowser.CurrentDestination == FileDestination.LabAssistantFile)
                UIUtil.setEnabledRecursive(signingGroup, true);
            else
            {
                UIUtil.setEnabledRecursive(signingGroup, false);

                rbMustSign.Checked = false;
                rbNoSign.Checked = false;
            }
        }
        
        public AbstractFile ExperimentFile
        {
            get
            {
                return controllerBrowser.ExperimentFile;
            }
        }

        public string getOperator()
        {
            return controllerBrowser.getOperator();
        }
        public bool MustSign
        {
            // This is false for any other destination, whatever was chosen, so callers need not
            // check the destination themselves.
            get { return controllerBrowser.CurrentDestination == FileDestination.LabAssistantFile && (bool)mustSign; }
        }

        public FileDestination CurrentDestination
        {
            get
            {
                return controllerBrowser.CurrentDestination;
            }
        }

        [System.ComponentModel.DefaultValue(true)]
        public bool ShowMustSign
        {
            get
            {
                return showMustSign;
            }
            set
            {
                if (showMustSign != value)
                {
                    // The bottom panel is docked to the bottom, so growing or shrinking it by the
                    // group's height of 66 moves that space to or from the filling panel above;
                    // for example, hiding the group takes the panel from 190 to 124.
                    if (value)
                    {
                        signingGroup.Visible = true;
                        bottomPanel.Height += signingGroup.Height;
                    }
                    else
                    {
                        signingGroup.Visible = false;
                        bottomPanel.Height -= signingGroup.Height;
                    }

                    showMustSign = value;
                }
            }
        }

        public bool OnlyAllowDbFiles
        {
            get
            {
                return controllerBrowser.OnlyAllowDbFiles;
            }
            set
            {
                controllerBrowser.OnlyAllowDbFiles = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public ExperimentControllerInfo getSelectedController()
        {
            return controllerBrowser.getSelectedController();
        }

        public bool getSkipAllPages()
        {
            return false;
        }

        private void requiredEquipment_itemCheck(object source, System.Windows.Forms.ItemCheckEventArgs e)
        {
            e.NewValue = e.CurrentValue;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // Browser initialisation runs once a window handle exists, after the constructor has
            // wired up the helper.
            controllerBrowser.init();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // OK is refused only when all of these hold: OK was pressed, the destination is a
            // LabAssistantFile, the choice is shown, and no option has been chosen.
            if ((DialogResult == DialogResult.OK) && (controllerBrowser.CurrentDestination == FileDestination.LabAssistantFile) && showMustSign && !mustSign.Valid)
            {
                MessageBox.Show(this, "You must decide on signing before you can create a new experiment.", LabAssistantCore.ApplicationName,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);

                e.Cancel = true;
                // Resetting the result along with Cancel keeps the dialog open with no OK result
                // recorded.
                DialogResult = DialogResult.None;

                return;
            }

            base.OnClosing(e);
        }


        #region Designerkoden
        private void InitializeComponent()
        {
            this.label4 = new System.Windows.Forms.Label();
            this.bottomPanel = new System.Windows.Forms.Panel();
            this.signingGroup = new System.Windows.Forms.GroupBox();
            this.rbNoSign = new System.Windows.Forms.RadioButton();
            this.rbMustSign = new System.Windows.Forms.RadioButton();
            this.nameBrowseButton = new System.Windows.Forms.Button();
            this.expLocation = new System.Windows.Forms.TextBox();
            this.expNameEdit = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.operatorEdit = new System.Windows.Forms.TextBox();
            this.requiredEquipment = new System.Windows.Forms.CheckedListBox();
            this.panel2 = new System.Windows.Forms.Panel();
            this.description = new System.Windows.Forms.TextBox();
            this.categoriesTree = new System.Windows.Forms.TreeView();
            this.controllers = new System.Windows.Forms.ListView();
            this.bottomPanel.SuspendLayout();
            this.signingGroup.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(16, 36);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(100, 14);
            this.label4.TabIndex = 2;
            this.label4.Text = "Location:";
            // 
            // bottomPanel
            // 
            this.bottomPanel.Controls.Add(this.signingGroup);
            this.bottomPanel.Controls.Add(this.nameBrowseButton);
            this.bottomPanel.Controls.Add(this.expLocation);
            this.bottomPanel.Controls.Add(this.label4);
            this.bottomPanel.Controls.Add(this.expNameEdit);
            this.bottomPanel.Controls.Add(this.label3);
            this.bottomPanel.Controls.Add(this.label2);
            this.bottomPanel.Controls.Add(this.cancelButton);
            this.bottomPanel.Controls.Add(this.okButton);
            this.bottomPanel.Controls.Add(this.operatorEdit);
            this.bottomPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.bottomPanel.Location = new System.Drawing.Point(0, 302);
            this.bottomPanel.Name = "bottomPanel";
            this.bottomPanel.Size = new System.Drawing.Size(531, 190);
            this.bottomPanel.TabIndex = 1;
            this.bottomPanel.Text = "panel1";
            // 
            // signingGroup
            // 
            this.signingGroup.Controls.Add(this.rbNoSign);
            this.signingGroup.Controls.Add(this.rbMustSign);
            this.signingGroup.Location = new System.Drawing.Point(16, 86);
            this.signingGroup.Name = "signingGroup";
            this.signingGroup.Size = new System.Drawing.Size(504, 66);
            this.signingGroup.TabIndex = 10;
            this.signingGroup.TabStop = false;
            this.signingGroup.Text = "Decide on experiment signing...";
            // 
            // rbNoSign
            // 
            this.rbNoSign.Location = new System.Drawing.Point(8, 42);
            this.rbNoSign.Name = "rbNoSign";
            this.rbNoSign.Size = new System.Drawing.Size(388, 18);
            this.rbNoSign.TabIndex = 2;
            this.rbNoSign.Text = "Results file does not need to be signed";
            this.rbNoSign.CheckedChanged += new System.EventHandler(this.rbNoSign_CheckedChanged);
            // 
            // rbMustSign
            // 
            this.rbMustSign.Location = new System.Drawing.Point(8, 22);
            this.rbMustSign.Name = "rbMustSign";
            this.rbMustSign.Size = new System.Drawing.Size(388, 18);
            this.rbMustSign.TabIndex = 0;
            this.rbMustSign.Text = "Results file must be signed before being stored.";
            this.rbMustSign.CheckedChanged += new System.EventHandler(this.rbMustSign_CheckedChanged);
            // 
            // nameBrowseButton
            // 
            this.nameBrowseButton.Location = new System.Drawing.Point(446, 6);
            this.nameBrowseButton.Name = "nameBrowseButton";
            this.nameBrowseButton.Size = new System.Drawing.Size(74, 24);
            this.nameBrowseButton.TabIndex = 8;
            this.nameBrowseButton.Text = "&Browse...";
            // 
            // expLocation
            // 
            this.expLocation.BackColor = System.Drawing.SystemColors.Control;
            this.expLocation.Location = new System.Drawing.Point(124, 32);
            this.expLocation.Name = "expLocation";
            this.expLocation.ReadOnly = true;
            this.expLocation.Size = new System.Drawing.Size(396, 20);
            this.expLocation.TabIndex = 4;
            this.expLocation.Text = "<local>";
            // 
            // expNameEdit
            // 
            this.expNameEdit.Location = new System.Drawing.Point(124, 8);
            this.expNameEdit.Name = "expNameEdit";
            this.expNameEdit.Size = new System.Drawing.Size(320, 20);
            this.expNameEdit.TabIndex = 6;
            this.expNameEdit.Text = "";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(16, 58);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(80, 16);
            this.label3.TabIndex = 5;
            this.label3.Text = "Operator:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(16, 12);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(100, 14);
            this.label2.TabIndex = 3;
            this.label2.Text = "Experiment name:";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(445, 158);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(367, 158);
            this.okButton.Name = "okButton";
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            // 
            // operatorEdit
            // 
            this.operatorEdit.Location = new System.Drawing.Point(124, 56);
            this.operatorEdit.Name = "operatorEdit";
            this.operatorEdit.ReadOnly = true;
            this.operatorEdit.Size = new System.Drawing.Size(396, 20);
            this.operatorEdit.TabIndex = 11;
            this.operatorEdit.Text = "textBox1";
            // 
            // requiredEquipment
            // 
            this.requiredEquipment.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.requiredEquipment.IntegralHeight = false;
            this.requiredEquipment.Location = new System.Drawing.Point(348, 26);
            this.requiredEquipment.Name = "requiredEquipment";
            this.requiredEquipment.Size = new System.Drawing.Size(166, 166);
            this.requiredEquipment.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.description);
            this.panel2.Controls.Add(this.categoriesTree);
            this.panel2.Controls.Add(this.controllers);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(0, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(531, 302);
            this.panel2.TabIndex = 2;
            // 
            // description
            // 
            this.description.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.description.BackColor = System.Drawing.SystemColors.Control;
            this.description.Location = new System.Drawing.Point(4, 276);
            this.description.Name = "description";
            this.description.ReadOnly = true;
            this.description.Size = new System.Drawing.Size(518, 20);
            this.description.TabIndex = 13;
            this.description.Text = "";
            // 
            // categoriesTree
            // 
            this.categoriesTree.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this.categoriesTree.HideSelection = false;
            this.categoriesTree.ImageIndex = -1;
            this.categoriesTree.Indent = 19;
            this.categoriesTree.Location = new System.Drawing.Point(4, 8);
            this.categoriesTree.Name = "categoriesTree";
            this.categoriesTree.SelectedImageIndex = -1;
            this.categoriesTree.Size = new System.Drawing.Size(142, 262);
            this.categoriesTree.TabIndex = 12;
            this.categoriesTree.Text = "treeView1";
            // 
            // controllers
            // 
            this.controllers.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.controllers.HideSelection = false;
            this.controllers.Location = new System.Drawing.Point(152, 8);
            this.controllers.MultiSelect = false;
            this.controllers.Name = "controllers";
            this.controllers.Size = new System.Drawing.Size(370, 264);
            this.controllers.TabIndex = 14;
            this.controllers.Text = "listView1";
            // 
            // NewExperimentForm
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(531, 492);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.bottomPanel);
            this.HelpButton = true;
            this.Location = new System.Drawing.Point(30, 30);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "NewExperimentForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "New Experiment";
            this.bottomPanel.ResumeLayout(false);
            this.signingGroup.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void controllerBrowser_DestinationChanged(object sender, EventArgs e)
        {
            // Leaving the LabAssistantFile destination disables the group and clears both radio
            // buttons.
            if (controllerBrowser.CurrentDestination == FileDestination.LabAssistantFile)
                UIUtil.setEnabledRecursive(signingGroup, true);
            else
            {
                UIUtil.setEnabledRecursive(signingGroup, false);

                rbMustSign.Checked = false;
                rbNoSign.Checked = false;
            }
        }

        private void rbMustSign_CheckedChanged(object sender, EventArgs e)
        {
            // Only a check sets the value, never an uncheck, and only for a LabAssistantFile
            // destination; together the two buttons give true, false or no choice.
            if (controllerBrowser.CurrentDestination == FileDestination.LabAssistantFile)
                if (rbMustSign.Checked)
                    mustSign = true;
        }

        private void rbNoSign_CheckedChanged(object sender, EventArgs e)
        {
            if (controllerBrowser.CurrentDestination == FileDestination.LabAssistantFile)
                if (rbNoSign.Checked)
                    mustSign = false;
        }

        /// <summary>
        /// Forwards to Form.ShowDialog, so callers holding the browser interface get this modal
        /// dialog.
        /// </summary>
        DialogResult IExperimentControllerBrowser.ShowDialog(IWin32Window owner) {
            return ShowDialog(owner);
        }
    }

}
