/*
 * Shows a progress dialog with a bar and a Stop button. setPercent may be called from any thread,
 * and it posts updates to the UI thread with at most one update queued at a time. When the form
 * closes, it interrupts the worker thread it was given and raises Aborted once. ForceClose clears
 * both first, so a forced close does neither. Continuous mode lets a timer sweep the bar while no
 * percent is known.
 */
using System;
using System.Drawing;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.UI
{
	public class SimpleProgressForm : System.Windows.Forms.Form
	{

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button stopButton;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Timer timer;
		/// <summary>
		/// Guards m_pendingPercentUpdate and the timer switch between setPercent and UpdatePercent.
		/// </summary>
		private object m_syncRoot = new object();
		/// <summary>
		/// Counted in steps of the bar, whose Maximum is 1000, so each tick adds 5 percent.
		/// </summary>
		private const int CONTINUOUS_PROGRESS_SPEED = 50;
		public SimpleProgressForm(string title, ThreadEx optimizerThread)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
			this.optimizerThread = optimizerThread;
			this.Text = title;
		}
		public SimpleProgressForm(String title,EventHandler abortHandler) {
			InitializeComponent();
			if(abortHandler != null) {
				Aborted += abortHandler;
			}
			this.Text = title;
		}
		/// <summary>
		/// The cast picks the EventHandler overload.
		/// </summary>
		public SimpleProgressForm(string title) : this(title,(EventHandler)null) {
		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Clearing these before Close means OnClosed neither interrupts the thread nor raises
		/// Aborted.
		/// </summary>
		private void DoForceClose() {
			this.optimizerThread = null;
			ab = null;
			this.Close();
		}
		public void ForceClose() {
			if(this.InvokeRequired) {
				try {
					// An exception from BeginInvoke, for example when the window handle is gone,
					// is swallowed.
					this.BeginInvoke(new ThreadStart(this.DoForceClose));
				}
				catch(Exception) {
				}
			} else {
				DoForceClose();
			}
		}
		protected override void OnClosed(EventArgs e) {
			base.OnClosed(e);
			if(optimizerThread != null) {
				optimizerThread.Interrupt();
				optimizerThread = null;
			}
			if(ab != null) {
				ab(this,EventArgs.Empty);
				ab = null;
			}
		}
		public void setContinuousProgress(bool value) {
			timer.Enabled = value;
		}
		private void UpdatePercent() {
			lock(m_syncRoot) {
				m_pendingPercentUpdate = false;
				timer.Enabled = false;
				// The bar runs from 0 to 1000, so 42.5 percent becomes 425. A percent outside 0 to
				// 100 makes ProgressBar throw. Setting a real value also stops the continuous
				// sweep.
				progressBar.Value = (int)(m_setPercent * 10.0);
			}
		}
		public void setPercent(float percent) {
			// Stored outside the lock, so a queued update shows the latest value set.
			m_setPercent = percent;
			if(this.InvokeRequired) {
				try {
					lock(m_syncRoot) {
						// Coalesces updates: further calls made before the queued update runs only
						// change m_setPercent.
						if(!m_pendingPercentUpdate) {
							m_pendingPercentUpdate = true;
							this.BeginInvoke(new ThreadStart(this.UpdatePercent));
						}
					}
				} catch(Exception) {
				}
			} else {
				UpdatePercent();
			}
		}
		private void timer_timer(object source, EventArgs e)
		{
			int value = progressBar.Value;
			value += CONTINUOUS_PROGRESS_SPEED;
			// Wraps around past the end, for example 980 + 50 = 1030 becomes 30.
			while(value > progressBar.Maximum) {
				value -= progressBar.Maximum;
			}
			progressBar.Value = value;
		}
		private double m_setPercent;
		public event EventHandler Aborted {
			// The handler list is shared with OnClosed and DoForceClose, which invoke it and clear
			// it.
			add{lock(this){ab+=value;}}
			remove{lock(this){ab-=value;}}
		}
		private bool m_pendingPercentUpdate;
		private EventHandler ab;

		ThreadEx optimizerThread;

		#region Windows Form Designer generated code
// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.stopButton = new System.Windows.Forms.Button();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// stopButton
			// 
			this.stopButton.DialogResult = System.Windows.Forms.DialogResult.Abort;
			this.stopButton.Location = new System.Drawing.Point(78, 64);
			this.stopButton.Name = "stopButton";
			this.stopButton.TabIndex = 0;
			this.stopButton.Text = "Stop!";
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(29, 16);
			this.progressBar.Maximum = 1000;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(174, 16);
			this.progressBar.TabIndex = 1;
			this.progressBar.Text = "progressBar1";
			this.progressBar.Value = CONTINUOUS_PROGRESS_SPEED;
			// 
			// timer
			// 
			this.timer.Tick += new System.EventHandler(this.timer_timer);
			// 
			// SimpleProgressForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.stopButton;
			this.ClientSize = new System.Drawing.Size(232, 113);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.progressBar,
																		  this.stopButton});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "SimpleProgressForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}
		#endregion
	}
}
