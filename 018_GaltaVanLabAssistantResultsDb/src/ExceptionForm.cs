/*
 * Reports an unexpected exception in a resizable dialog: the message heads the form and the full
 * exception text fills a read-only box below it. The caller learns the choice from DialogResult:
 * Ignore for Continue, Abort for Quit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Shows an unexpected exception: its message, with the full text below it. Continue closes
	/// the dialog with DialogResult.Ignore; Quit with DialogResult.Abort, which the callers take as
	/// leaving the program.
	/// </summary>
	public class ExceptionForm : Form
	{
		private Label messageLabel;
		private TextBox detailsTextBox;
		private Button continueButton;
		private Button quitButton;

		public ExceptionForm(Exception exception)
		{
			InitializeComponent();
			this.messageLabel.Text = "An unexpected error occurred in the application: " + exception.Message
				+ "\n\nContinue to go on working, or Quit to close the application.";
			// The multiline TextBox breaks lines only on Environment.NewLine.
			this.detailsTextBox.Text = exception.ToString().Replace("\n", Environment.NewLine);
		}

		/// <summary>
		/// Continue is both the accept and the cancel button, so Enter, Esc and closing the window
		/// all count as Continue.
		/// </summary>
		private void InitializeComponent()
		{
			this.messageLabel = new Label();
			this.detailsTextBox = new TextBox();
			this.continueButton = new Button();
			this.quitButton = new Button();
			this.SuspendLayout();
			//
			// messageLabel
			//
			this.messageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			this.messageLabel.Location = new Point(12, 12);
			this.messageLabel.Name = "messageLabel";
			this.messageLabel.Size = new Size(456, 60);
			//
			// detailsTextBox
			//
			this.detailsTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			this.detailsTextBox.Location = new Point(12, 78);
			this.detailsTextBox.Multiline = true;
			this.detailsTextBox.Name = "detailsTextBox";
			this.detailsTextBox.ReadOnly = true;
			this.detailsTextBox.ScrollBars = ScrollBars.Both;
			this.detailsTextBox.Size = new Size(456, 180);
			this.detailsTextBox.WordWrap = false;
			//
			// continueButton
			//
			this.continueButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.continueButton.DialogResult = DialogResult.Ignore;
			this.continueButton.Location = new Point(312, 268);
			this.continueButton.Name = "continueButton";
			this.continueButton.Size = new Size(75, 23);
			this.continueButton.Text = "Continue";
			//
			// quitButton
			//
			this.quitButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.quitButton.DialogResult = DialogResult.Abort;
			this.quitButton.Location = new Point(393, 268);
			this.quitButton.Name = "quitButton";
			this.quitButton.Size = new Size(75, 23);
			this.quitButton.Text = "Quit";
			//
			// ExceptionForm
			//
			this.AcceptButton = this.continueButton;
			this.CancelButton = this.continueButton;
			this.ClientSize = new Size(480, 303);
			this.Controls.Add(this.messageLabel);
			this.Controls.Add(this.detailsTextBox);
			this.Controls.Add(this.continueButton);
			this.Controls.Add(this.quitButton);
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			this.Name = "ExceptionForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Error";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
	}
}
