/*
 * Shows a progress bar for the experiment's data reduction, polled from the client cache on a
 * WinForms timer. The timer runs only while the page is shown. The IDisplayStateListener callbacks
 * start and stop it, and a flag keeps repeated show or hide calls from having any further effect.
 * Dispose stops the timer too. Each tick maps the experiment's HugeReductionProgress fraction onto
 * the bar's 0 to 10000 range.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using DevExpress.XtraEditors;
using DevExpress.Utils;
using Microsoft.Win32;
using GaltaVan.DataSets;
using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.UI;
using GaltaVan.Documents;
using GaltaVan.LabAssistant;

using GaltaVan.LabAssistant.Experiments;
using System.IO.Compression;

namespace GaltaVan.LabAssistant.Experiments
{
	using GaltaVan.LabAssistant.Experiments.Controllers;

	public class HugeReductionProgressPage : Form, IDisplayStateListener
	{
		#region Members
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ProgressBar progressBar;
		private IContainer components;
		private GaltaVan.LabAssistant.Experiments.Controllers.ExperimentControllerClientCache clientCache;
		private System.Windows.Forms.Timer timer;
		private System.Windows.Forms.Label label38;


		#endregion
		#region Constructors
		public HugeReductionProgressPage(GaltaVan.LabAssistant.Experiments.Controllers.ExperimentControllerClientCache clientCache)
		{
			InitializeComponent();
			progressBar.Value = 0;
			this.clientCache = clientCache;
		}
		#endregion

		#region DisplayStateListener implementation

		void IDisplayStateListener.OnShow()
		{
			if (!shown) {
				shown = true;
				this.timer.Enabled = true;
			}
		}

		void IDisplayStateListener.OnHide()
		{
			if (shown) {
				shown = false;
				this.timer.Enabled = false;
			}
		}

		#endregion

		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				this.timer.Enabled = false;

				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}


		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.label1 = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.timer = new System.Windows.Forms.Timer(this.components);
			this.label38 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.label1.Location = new System.Drawing.Point(10, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(598, 20);
			this.label1.TabIndex = 0;
			this.label1.Text = "Please wait while experiment data is being reduced...";
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar.Location = new System.Drawing.Point(26, 70);
			this.progressBar.Maximum = 10000;
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(556, 23);
			this.progressBar.TabIndex = 1;
			// 
			// timer
			// 
			this.timer.Tick += new System.EventHandler(this.timer_Tick);
			// 
			// label38
			// 
			this.label38.Font = new System.Drawing.Font("Arial", 10F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold))));
			this.label38.Location = new System.Drawing.Point(10, 6);
			this.label38.Name = "label38";
			this.label38.Size = new System.Drawing.Size(458, 22);
			this.label38.TabIndex = 6;
			this.label38.Text = "Reducing experiment data";
			// 
			// HugeReductionProgressPage
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(622, 476);
			this.Controls.Add(this.label38);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.label1);
			this.Name = "HugeReductionProgressPage";
			this.Text = "HugeReductionProgressPage";
			this.ResumeLayout(false);

		}

		private void timer_Tick(object sender, EventArgs e)
		{
			// The fraction is truncated rather than rounded; for example, 0.42375 gives 4237.
			double d = this.clientCache.Experiment.HugeReductionProgress;
			int intProgress = (int)(d * 10000);		// clientside ProgressBar control uses scale 0-10000 with 10000 indicating 100% progress
			// The bar is written only when the integer value has changed since the last tick.
			if (intProgress != this.lastSetIntProgress) {
				this.lastSetIntProgress = intProgress;
				this.progressBar.Value = intProgress;
			}
		}
		/// <summary>
		/// Starts at -1, which no non-negative fraction produces, so the first tick always sets the
		/// bar.
		/// </summary>
		private int lastSetIntProgress = -1;
		private bool shown = false;
	}
}
