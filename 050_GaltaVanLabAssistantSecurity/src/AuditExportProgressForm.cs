/*
 * Shows an audit trail export in progress by polling the operation every 200 ms on a UI timer.
 * Each tick shows the number of entries written, and the form closes with OK once the operation
 * reports IsDone. Cancel only asks the operation to stop, so the form still waits for IsDone
 * before it closes.
 */
namespace GaltaVan.LabAssistant.Security
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Shows the progress of an audit trail export while it runs and closes when it is done;
	/// Cancel stops the export.
	/// </summary>
	public class AuditExportProgressForm : Form
	{
		private IAuditExportOperation operation;
		private Label progressLabel;
		private ProgressBar progressBar;
		private Button cancelButton;
		private Timer timer;

		public AuditExportProgressForm(IAuditExportOperation operation)
		{
			this.operation = operation;
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.progressLabel = new Label();
			this.progressLabel.Location = new Point(12, 12);
			this.progressLabel.Size = new Size(328, 20);
			this.progressLabel.Text = "Exporting to " + operation.Filename;
			this.progressBar = new ProgressBar();
			this.progressBar.Location = new Point(12, 38);
			this.progressBar.Size = new Size(328, 20);
			this.progressBar.Style = ProgressBarStyle.Marquee;
			this.cancelButton = new Button();
			this.cancelButton.Location = new Point(265, 68);
			this.cancelButton.Text = "Cancel";
			this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
			this.timer = new Timer();
			this.timer.Interval = 200;
			this.timer.Tick += new EventHandler(this.timer_Tick);

			this.Controls.AddRange(new Control[] { this.progressLabel, this.progressBar, this.cancelButton });
			this.CancelButton = this.cancelButton;
			this.ClientSize = new Size(352, 102);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "AuditExportProgressForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Exporting Audit Trail";
			this.ResumeLayout(false);
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// Polling starts only once the form loads.
			timer.Start();
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			progressLabel.Text = string.Format("{0} entries written to {1}", operation.NumEntriesWritten, operation.Filename);
			if(operation.IsDone)
			{
				timer.Stop();
				// Closes the form with OK even when the export stopped because it was cancelled.
				DialogResult = DialogResult.OK;
			}
		}

		private void cancelButton_Click(object sender, EventArgs e)
		{
			// The form is not closed here; it closes when the next tick sees IsDone, and the
			// button is disabled so cancel is requested only once.
			operation.Cancel();
			cancelButton.Enabled = false;
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
				timer.Dispose();
			base.Dispose(disposing);
		}
	}
}
