/*
 * Modal dialog asking for a new table's name, readable and presettable through LocalizedName,
 * which trims on read.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Asks for the name of a new table. OK is enabled only while the name is not empty.
	/// </summary>
	public class TableNameForm : Form
	{
		private Label nameLabel;
		private TextBox nameTextBox;
		private Button okButton;
		private Button cancelButton;

		public TableNameForm()
		{
			InitializeComponent();
		}

		public string LocalizedName
		{
			// Surrounding spaces are dropped, so a name of only spaces reads as empty.
			get { return this.nameTextBox.Text.Trim(); }
			// Setting Text raises TextChanged when the value changes, which updates OK. SelectAll
			// lets typing replace the preset name.
			set { this.nameTextBox.Text = value; this.nameTextBox.SelectAll(); }
		}

		private void nameTextBox_TextChanged(object sender, EventArgs e)
		{
			// Fires on every edit, so OK tracks the trimmed text as it changes.
			this.okButton.Enabled = this.LocalizedName.Length > 0;
		}

		private void InitializeComponent()
		{
			this.nameLabel = new Label();
			this.nameTextBox = new TextBox();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.SuspendLayout();
			//
			// nameLabel
			//
			this.nameLabel.AutoSize = true;
			this.nameLabel.Location = new Point(12, 15);
			this.nameLabel.Name = "nameLabel";
			this.nameLabel.Text = "Table name:";
			//
			// nameTextBox
			//
			this.nameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.nameTextBox.Location = new Point(90, 12);
			this.nameTextBox.Name = "nameTextBox";
			this.nameTextBox.Size = new Size(230, 20);
			this.nameTextBox.TabIndex = 0;
			this.nameTextBox.TextChanged += new EventHandler(this.nameTextBox_TextChanged);
			//
			// okButton
			//
			this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(164, 46);
			this.okButton.Name = "okButton";
			this.okButton.Size = new Size(75, 23);
			this.okButton.TabIndex = 1;
			this.okButton.Text = "OK";
			//
			// cancelButton
			//
			this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.cancelButton.DialogResult = DialogResult.Cancel;
			this.cancelButton.Location = new Point(245, 46);
			this.cancelButton.Name = "cancelButton";
			this.cancelButton.Size = new Size(75, 23);
			this.cancelButton.TabIndex = 2;
			this.cancelButton.Text = "Cancel";
			//
			// TableNameForm
			//
			this.AcceptButton = this.okButton;
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(332, 81);
			this.Controls.Add(this.nameLabel);
			this.Controls.Add(this.nameTextBox);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.cancelButton);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TableNameForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "New table";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
