/*
 * Shows a resizable dialog listing the given error messages, closed by OK or Esc.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	/// <summary>
	/// Lists the reasons why a binding calculation cannot start.
	/// </summary>
	public class BindingCalculationErrorForm : Form
	{
		private Label messageLabel;
		private ListBox errorList;
		private Button okButton;

		public BindingCalculationErrorForm(string[] errors)
		{
			InitializeComponent();
			// Each string becomes one list item, in the given order.
			errorList.Items.AddRange(errors);
		}

		private void InitializeComponent()
		{
			this.messageLabel = new Label();
			this.errorList = new ListBox();
			this.okButton = new Button();
			this.SuspendLayout();
			this.messageLabel.Location = new Point(8, 8);
			this.messageLabel.Size = new Size(376, 20);
			this.messageLabel.Text = "The calculation cannot start:";
			this.errorList.Location = new Point(8, 32);
			this.errorList.Size = new Size(376, 160);
			this.errorList.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.errorList.HorizontalScrollbar = true;
			this.okButton.Location = new Point(309, 200);
			this.okButton.Size = new Size(75, 23);
			this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.okButton.Text = "OK";
			this.okButton.DialogResult = DialogResult.OK;
			this.AcceptButton = this.okButton;
			this.CancelButton = this.okButton;
			this.ClientSize = new Size(392, 231);
			this.Controls.AddRange(new Control[] { this.messageLabel, this.errorList, this.okButton });
			this.FormBorderStyle = FormBorderStyle.Sizable;
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = LabAssistantCore.ApplicationName;
			this.ResumeLayout(false);
		}
	}
}
