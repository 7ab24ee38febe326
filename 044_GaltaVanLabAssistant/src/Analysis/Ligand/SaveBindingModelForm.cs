/*
 * A dialog for naming a binding model and choosing the folder it is saved in. The constructor
 * pre-fills the fields, hides the internal-folder options below the Professional user level, and
 * disables the shared choice when no shared folder is set. After the dialog closes, the caller
 * reads getFilePath, Title and getLanguage.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;

using GaltaVan.Util;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	public class SaveBindingModelForm : Form
	{
  		private GroupBox groupBox1;
		private TextBox modelNameEdit;
		private GroupBox groupBox2;
		private RadioButton localButton;
		private RadioButton sharedButton;
		private RadioButton internalButton;
		private Button okButton;
		private Button cancelButton;
		private Button helpButton;
		private Label languageLabel;
		private TextBox languageEdit;
		private Label fileNameLabel;
		private TextBox fileNameEdit;

		private System.ComponentModel.Container components = new System.ComponentModel.Container();

		/// <summary>
		/// With no title and not internal, the model name is derived from fileName. The internal
		/// case also pre-fills the language and file-name fields.
		/// </summary>
		public SaveBindingModelForm(string fileName, string title, string language, bool _internal)
		{
			InitializeComponent();

			if (LabAssistantSettings.UserLevel < UserLevel.Professional)
			{
				internalButton.Visible = false;
				fileNameLabel.Visible = false;
				fileNameEdit.Visible = false;
				languageLabel.Visible = false;
				languageEdit.Visible = false;
			}

			string appDataFolder = LabAssistantSettings.SharedApplicationDataFolder;
			if ((appDataFolder == null) || (appDataFolder.Length == 0))
			{
				sharedButton.Enabled = false;
			}

			if ((title == null) && !_internal)
			{
				modelNameEdit.Text = FileUtilities.getFileNameFromFilePath(fileName, true);
			}
			else
			{
				modelNameEdit.Text = title;
			}
			if (_internal)
			{
				languageEdit.Text = language;
				fileNameEdit.Text = FileUtilities.getFileNameFromFilePath(fileName, true);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Copies the text between invalid file-name characters and skips each invalid character
		/// itself; "my/model" becomes "mymodel", and an empty name stays empty.
		/// </summary>
		private static string StripIllegalChars(string filename)
		{
			char[] illegalChars = Path.GetInvalidFileNameChars();
			StringBuilder strippedBuilder = new StringBuilder();
			int i = 0;
			while (i < filename.Length)
			{
				int nextIllegal = filename.IndexOfAny(illegalChars, i);
				if (nextIllegal < 0) nextIllegal = filename.Length;
					
				if (nextIllegal > i)
					strippedBuilder.Append(filename.Substring(i, nextIllegal - i));
				i = nextIllegal + 1;
			}
			return strippedBuilder.ToString();
		}
		
		/// <summary>
		/// Local and shared use the model name. Internal uses the file-name field instead. An empty
		/// name or folder returns null, meaning do not save. Otherwise the result is
		/// folder\Binding\name.binding; for example, name "A/B" gives ...\Binding\AB.binding.
		/// </summary>
		public string getFilePath()
		{
			string bindingModelName = modelNameEdit.Text;
			string folder = null;
			if (localButton.Checked)
			{
				folder = LabAssistantSettings.ApplicationDataFolder;
			}
			else if (sharedButton.Checked)
			{
				folder = LabAssistantSettings.SharedApplicationDataFolder;
			}
			else if (internalButton.Checked)
			{
				folder = LabAssistantSettings.InternalApplicationDataFolder;
				bindingModelName = fileNameEdit.Text;
			}
				
			if ((bindingModelName == null) || (bindingModelName.Length == 0) || (folder == null) || (folder.Length == 0))
			{
				// don't save
				return null;
			}
			else
			{
				string strippedBindingModelName = StripIllegalChars(bindingModelName);
				return folder + "\\Binding\\" + strippedBindingModelName + ".binding";
			}
		}

		public string Title
		{
			get
			{
				return modelNameEdit.Text;
			}
		}

		/// <summary>
		/// An empty language field gives null instead of an empty string.
		/// </summary>
		public string getLanguage()
		{
			string language = languageEdit.Text;
			if ((language == null) || (language.Length == 0))
			{
				// don't save
				return null;
			}
			else
			{
				return language;
			}
		}

		/// <summary>
		/// The file-name and language fields start disabled and are enabled only while the internal
		/// folder is selected.
		/// </summary>
		private void internalButton_checkedChanged(object source, System.EventArgs e)
		{
			bool receiveText = internalButton.Checked;
				
			fileNameLabel.Enabled = receiveText;
			fileNameEdit.Enabled = receiveText;
			languageLabel.Enabled = receiveText;
			languageEdit.Enabled = receiveText;
		}

		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.modelNameEdit = new System.Windows.Forms.TextBox();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.fileNameEdit = new System.Windows.Forms.TextBox();
			this.fileNameLabel = new System.Windows.Forms.Label();
			this.languageEdit = new System.Windows.Forms.TextBox();
			this.languageLabel = new System.Windows.Forms.Label();
			this.internalButton = new System.Windows.Forms.RadioButton();
			this.sharedButton = new System.Windows.Forms.RadioButton();
			this.localButton = new System.Windows.Forms.RadioButton();
			this.okButton = new System.Windows.Forms.Button();
			this.cancelButton = new System.Windows.Forms.Button();
			this.helpButton = new System.Windows.Forms.Button();
			this.groupBox1.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.modelNameEdit);
			this.groupBox1.Location = new System.Drawing.Point(10, 10);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(574, 60);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Name of binding model";
			// 
			// modelNameEdit
			// 
			this.modelNameEdit.Location = new System.Drawing.Point(18, 24);
			this.modelNameEdit.Name = "modelNameEdit";
			this.modelNameEdit.Size = new System.Drawing.Size(548, 20);
			this.modelNameEdit.TabIndex = 0;
			this.modelNameEdit.Text = "";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.fileNameEdit,
																					this.fileNameLabel,
																					this.languageEdit,
																					this.languageLabel,
																					this.internalButton,
																					this.sharedButton,
																					this.localButton});
			this.groupBox2.Location = new System.Drawing.Point(10, 78);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(574, 58);
			this.groupBox2.TabIndex = 1;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Save in...";
			// 
			// fileNameEdit
			// 
			this.fileNameEdit.Enabled = false;
			this.fileNameEdit.Location = new System.Drawing.Point(464, 10);
			this.fileNameEdit.Name = "fileNameEdit";
			this.fileNameEdit.TabIndex = 4;
			this.fileNameEdit.Text = "";
			// 
			// fileNameLabel
			// 
			this.fileNameLabel.Enabled = false;
			this.fileNameLabel.Location = new System.Drawing.Point(410, 14);
			this.fileNameLabel.Name = "fileNameLabel";
			this.fileNameLabel.Size = new System.Drawing.Size(52, 18);
			this.fileNameLabel.TabIndex = 6;
			this.fileNameLabel.Text = "Filename";
			// 
			// languageEdit
			// 
			this.languageEdit.Enabled = false;
			this.languageEdit.Location = new System.Drawing.Point(464, 34);
			this.languageEdit.Name = "languageEdit";
			this.languageEdit.TabIndex = 5;
			this.languageEdit.Text = "";
			// 
			// languageLabel
			// 
			this.languageLabel.Enabled = false;
			this.languageLabel.Location = new System.Drawing.Point(410, 32);
			this.languageLabel.Name = "languageLabel";
			this.languageLabel.Size = new System.Drawing.Size(56, 16);
			this.languageLabel.TabIndex = 3;
			this.languageLabel.Text = "Language";
			// 
			// internalButton
			// 
			this.internalButton.Location = new System.Drawing.Point(292, 22);
			this.internalButton.Name = "internalButton";
			this.internalButton.Size = new System.Drawing.Size(122, 23);
			this.internalButton.TabIndex = 2;
			this.internalButton.Text = "Internal data folder";
			this.internalButton.CheckedChanged += new System.EventHandler(this.internalButton_checkedChanged);
			// 
			// sharedButton
			// 
			this.sharedButton.Location = new System.Drawing.Point(136, 22);
			this.sharedButton.Name = "sharedButton";
			this.sharedButton.Size = new System.Drawing.Size(118, 23);
			this.sharedButton.TabIndex = 1;
			this.sharedButton.Text = "Shared data folder";
			// 
			// localButton
			// 
			this.localButton.Checked = true;
			this.localButton.Location = new System.Drawing.Point(8, 22);
			this.localButton.Name = "localButton";
			this.localButton.Size = new System.Drawing.Size(112, 23);
			this.localButton.TabIndex = 0;
			this.localButton.TabStop = true;
			this.localButton.Text = "Local data folder";
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(354, 146);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			// 
			// cancelButton
			// 
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancelButton.Location = new System.Drawing.Point(432, 146);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			// 
			// helpButton
			// 
			this.helpButton.Location = new System.Drawing.Point(510, 146);
			this.helpButton.Name = "helpButton";
			this.helpButton.TabIndex = 4;
			this.helpButton.Text = "Help";
			// 
			// SaveBindingModelForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.cancelButton;
			this.ClientSize = new System.Drawing.Size(594, 175);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.helpButton,
																		  this.cancelButton,
																		  this.okButton,
																		  this.groupBox2,
																		  this.groupBox1});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.HelpButton = true;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SaveBindingModelForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Save Binding Model";
			this.groupBox1.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}
	}
}
