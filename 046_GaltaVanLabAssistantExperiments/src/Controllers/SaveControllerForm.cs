/*
 * Dialog that collects a name, category and description for saving a customised controller, and
 * turns them into a file path. The constructor lists every known category and selects the one
 * whose name matches. Otherwise it puts the given category text in the combo. The Local/Shared
 * choice is hidden when no shared data folder is configured. The OK button closes the dialog only
 * when both name and category are filled in; the caller can then read the fields and GetFilePath.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Experiments.Controllers;

namespace GaltaVan.LabAssistant.Experiments.Controllers {
	internal class SaveControllerForm : GaltaVan.UI.DialogForm {
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.TextBox tbName;
		private System.Windows.Forms.ComboBox cbCategory;
		private System.Windows.Forms.RadioButton rbLocal;
		private System.Windows.Forms.RadioButton rbShared;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.TextBox tbDescr;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private ExperimentController controller = null;

		public SaveControllerForm(string controllerName, string controllerCategory, string controllerDescr, ExperimentController controller)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			this.controller = controller;

			ExperimentControllerCategory[] cats = ExperimentControllerClientManager.GetAllCategories();
			cbCategory.Items.AddRange(cats);
			tbName.Text = controllerName;
			tbDescr.Text = controllerDescr;

			// The first category whose getName equals the given text is selected; with no match,
			// the text is typed into the combo, so ControllerCategory still returns it.
			for (int i = 0; i < cats.Length; i++) {
				if (controllerCategory == cats[i].getName()) {
					cbCategory.SelectedIndex = i;
					break;
				}
			}
			if (cbCategory.SelectedIndex < 0)
				cbCategory.Text = controllerCategory;

			// With the radio buttons hidden, rbLocal stays checked as designed, so GetFilePath
			// uses the local folder.
			if (LabAssistantSettings.SharedApplicationDataFolder.Length == 0) {
				rbLocal.Visible = false;
				rbShared.Visible = false;
			}
		}

		public string ControllerName {
			get { return tbName.Text;  }
		}

		public string ControllerCategory {
			get { return cbCategory.Text;  }
		}

		public string ControllerDescription {
			get { return tbDescr.Text;  }
		}

		/// <summary>
		/// Builds base folder + \Controllers\ + category + \ + name + .xctrl. For example, base
		/// D:\Data, category Tests and name Run1 give D:\Data\Controllers\Tests\Run1.xctrl. It
		/// throws InvalidOperationException when the name or base folder is empty, and returns null
		/// when ValidateFolderPath returns null.
		/// </summary>
		internal string GetFilePath() {
			string file = tbName.Text;
			string folder = null;
			
			if (rbLocal.Checked)
				folder = LabAssistantSettings.ApplicationDataFolder;
			else
				folder = LabAssistantSettings.SharedApplicationDataFolder;

			if (file.Length == 0 || folder.Length == 0) {
				throw new InvalidOperationException("Name not entered or base path not found.");
			}
			else {
				folder = folder + @"\Controllers\" + cbCategory.Text;
				folder = FileUtilities.ValidateFolderPath(folder, true);
				if (folder != null)
					return folder + @"\" + file + ".xctrl";
				else
					return null;
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		private void InitializeComponent() {
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.tbName = new System.Windows.Forms.TextBox();
			this.cbCategory = new System.Windows.Forms.ComboBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.rbShared = new System.Windows.Forms.RadioButton();
			this.rbLocal = new System.Windows.Forms.RadioButton();
			this.tbDescr = new System.Windows.Forms.TextBox();
			this.label3 = new System.Windows.Forms.Label();
			this.groupBox1.SuspendLayout();
			this.SuspendLayout();
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.None;
			this.okButton.Location = new System.Drawing.Point(110, 236);
			this.okButton.Visible = true;
			this.okButton.Click += new System.EventHandler(this.okButton_Click);
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(190, 236);
			this.cancelButton.Visible = true;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(14, 18);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(100, 14);
			this.label1.TabIndex = 2;
			this.label1.Text = "Name:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 22);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(150, 14);
			this.label2.TabIndex = 3;
			this.label2.Text = "Category:";
			// 
			// tbName
			// 
			this.tbName.Location = new System.Drawing.Point(14, 36);
			this.tbName.Name = "tbName";
			this.tbName.Size = new System.Drawing.Size(244, 20);
			this.tbName.TabIndex = 4;
			this.tbName.Text = "";
			// 
			// cbCategory
			// 
			this.cbCategory.Location = new System.Drawing.Point(10, 40);
			this.cbCategory.Name = "cbCategory";
			this.cbCategory.Size = new System.Drawing.Size(234, 21);
			this.cbCategory.TabIndex = 5;
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.rbShared,
																					this.rbLocal,
																					this.cbCategory,
																					this.label2});
			this.groupBox1.Location = new System.Drawing.Point(14, 128);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(252, 96);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Location";
			// 
			// rbShared
			// 
			this.rbShared.Location = new System.Drawing.Point(82, 66);
			this.rbShared.Name = "rbShared";
			this.rbShared.Size = new System.Drawing.Size(96, 24);
			this.rbShared.TabIndex = 1;
			this.rbShared.Text = "Shared";
			// 
			// rbLocal
			// 
			this.rbLocal.Checked = true;
			this.rbLocal.Location = new System.Drawing.Point(12, 66);
			this.rbLocal.Name = "rbLocal";
			this.rbLocal.Size = new System.Drawing.Size(62, 24);
			this.rbLocal.TabIndex = 0;
			this.rbLocal.TabStop = true;
			this.rbLocal.Text = "Local";
			// 
			// tbDescr
			// 
			this.tbDescr.Location = new System.Drawing.Point(14, 90);
			this.tbDescr.Name = "tbDescr";
			this.tbDescr.Size = new System.Drawing.Size(244, 20);
			this.tbDescr.TabIndex = 8;
			this.tbDescr.Text = "";
			// 
			// label3
			// 
			this.label3.Location = new System.Drawing.Point(14, 72);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(180, 14);
			this.label3.TabIndex = 7;
			this.label3.Text = "Description:";
			// 
			// SaveControllerForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(276, 268);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.cancelButton,
																		  this.okButton,
																		  this.tbDescr,
																		  this.label3,
																		  this.groupBox1,
																		  this.tbName,
																		  this.label1});
			this.Name = "SaveControllerForm";
			this.Text = "Save Customized Controller";
			this.groupBox1.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// okButton has DialogResult None, so the dialog closes only when this handler sets OK
		/// after both checks pass.
		/// </summary>
		private void okButton_Click(object sender, EventArgs e) {
			
			if (tbName.Text.Length == 0) {
				MessageBox.Show(this, LabAssistantResources.GetDefaultString("scf_NoName"), LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else if (cbCategory.Text.Length == 0) {
				MessageBox.Show(this, LabAssistantResources.GetDefaultString("scf_NoCategory"), LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			else
				DialogResult = DialogResult.OK;
		}

	}

}
