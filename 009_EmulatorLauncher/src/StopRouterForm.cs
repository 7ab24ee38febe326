using System.Drawing;
using System.Windows.Forms;

namespace EmulatorLauncher
{
	/// <summary>
	/// The notice that the launcher shows while it stops the emulated server, which keeps the
	/// window's thread busy until the server has stopped.
	/// </summary>
	public class StopRouterForm : Form
	{
		private Label lblStopping;

		public StopRouterForm()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.lblStopping = new Label();
			this.SuspendLayout();
			// 
			// lblStopping
			// 
			this.lblStopping.Dock = DockStyle.Fill;
			this.lblStopping.Name = "lblStopping";
			this.lblStopping.Text = "Stopping the emulated instrument server, please wait...";
			this.lblStopping.TextAlign = ContentAlignment.MiddleCenter;
			// 
			// StopRouterForm
			// 
			this.ClientSize = new Size(360, 80);
			this.ControlBox = false;
			this.Controls.Add(this.lblStopping);
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.Name = "StopRouterForm";
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "Lab Assistant Emulation Launcher";
			this.ResumeLayout(false);
		}
	}
}
