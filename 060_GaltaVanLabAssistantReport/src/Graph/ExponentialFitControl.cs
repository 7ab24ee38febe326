/*
 * Shows the exponential fitter's settings as two radio groups. One group chooses decay or growth
 * and the tau or k form; the other chooses whether C is fitted or locked to a typed value. The
 * constructor copies the fitter mode's current state into the controls while the initializing flag
 * is set, so the change events raised by that copying do not write back. After that, each user
 * change calls SetFitType or SetFixedC on that same fitter mode object.
 */
#region Using directives

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.UI.Plots;

#endregion


namespace GaltaVan.LabAssistant.Report.Graph
{
	/// <summary>
	/// Settings control for the exponential fitter mode.
	/// </summary>
	public class ExponentialFitControl : System.Windows.Forms.UserControl
	{
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.RadioButton rbGrowthK;
		private System.Windows.Forms.RadioButton rbGrowthTau;
		private System.Windows.Forms.RadioButton rbDecayTau;
		private GaltaVan.UI.FormattedEdit editFixedC;
		private System.Windows.Forms.RadioButton rbFitC;
		private System.Windows.Forms.RadioButton rbLockC;

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private ExponentialGraphFitterMode fitterMode;
		/// <summary>
		/// True only while the constructor loads the fitter's state into the controls; every event
		/// handler returns early while it is set.
		/// </summary>
		private bool initializing;

		public ExponentialFitControl(ExponentialGraphFitterMode fitterMode)
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			this.fitterMode = fitterMode;
			initializing = true;
			// No button stands for decay with k, so in that state all three type buttons stay
			// unchecked.
			if(fitterMode.ExponentialFitType == ExponentialFitType.Decay
				&& fitterMode.UseTau)
				rbDecayTau.Checked = true;
			else if(fitterMode.ExponentialFitType == ExponentialFitType.Growth
				&& fitterMode.UseTau)
				rbGrowthTau.Checked = true;
			else if(fitterMode.ExponentialFitType == ExponentialFitType.Growth
				&& ! fitterMode.UseTau)
				rbGrowthK.Checked = true;
			if(fitterMode.FixedC.Valid) {
				rbLockC.Checked = true;
				editFixedC.Value = fitterMode.FixedC.Value;
			} else {
				rbFitC.Checked = true;
			}
			initializing = false;
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.rbGrowthK = new System.Windows.Forms.RadioButton();
			this.rbGrowthTau = new System.Windows.Forms.RadioButton();
			this.rbDecayTau = new System.Windows.Forms.RadioButton();
			this.groupBox3 = new System.Windows.Forms.GroupBox();
			this.editFixedC = new GaltaVan.UI.FormattedEdit();
			this.rbFitC = new System.Windows.Forms.RadioButton();
			this.rbLockC = new System.Windows.Forms.RadioButton();
			this.groupBox1.SuspendLayout();
			this.groupBox3.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.rbGrowthK,
																					this.rbGrowthTau,
																					this.rbDecayTau});
			this.groupBox1.Location = new System.Drawing.Point(8, 6);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(132, 70);
			this.groupBox1.TabIndex = 26;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Function type";
			// 
			// rbGrowthK
			// 
			this.rbGrowthK.Location = new System.Drawing.Point(6, 48);
			this.rbGrowthK.Name = "rbGrowthK";
			this.rbGrowthK.Size = new System.Drawing.Size(110, 16);
			this.rbGrowthK.TabIndex = 3;
			this.rbGrowthK.Text = "Generic (using k)";
			this.rbGrowthK.CheckedChanged += new System.EventHandler(this.rbType_CheckedChanged);
			// 
			// rbGrowthTau
			// 
			this.rbGrowthTau.Location = new System.Drawing.Point(6, 32);
			this.rbGrowthTau.Name = "rbGrowthTau";
			this.rbGrowthTau.Size = new System.Drawing.Size(116, 16);
			this.rbGrowthTau.TabIndex = 2;
			this.rbGrowthTau.Text = "Growth (using tau)";
			this.rbGrowthTau.CheckedChanged += new System.EventHandler(this.rbType_CheckedChanged);
			// 
			// rbDecayTau
			// 
			this.rbDecayTau.Location = new System.Drawing.Point(6, 16);
			this.rbDecayTau.Name = "rbDecayTau";
			this.rbDecayTau.Size = new System.Drawing.Size(112, 16);
			this.rbDecayTau.TabIndex = 0;
			this.rbDecayTau.Text = "Decay (using tau)";
			this.rbDecayTau.CheckedChanged += new System.EventHandler(this.rbType_CheckedChanged);
			// 
			// groupBox3
			// 
			this.groupBox3.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.editFixedC,
																					this.rbFitC,
																					this.rbLockC});
			this.groupBox3.Location = new System.Drawing.Point(8, 78);
			this.groupBox3.Name = "groupBox3";
			this.groupBox3.Size = new System.Drawing.Size(132, 70);
			this.groupBox3.TabIndex = 25;
			this.groupBox3.TabStop = false;
			// 
			// editFixedC
			// 
			this.editFixedC.Format = "0##. ";
			this.editFixedC.Location = new System.Drawing.Point(78, 20);
			this.editFixedC.Name = "editFixedC";
			this.editFixedC.Size = new System.Drawing.Size(36, 20);
			this.editFixedC.TabIndex = 0;
			this.editFixedC.UsePrefix = true;
			this.editFixedC.TextChanged += new System.EventHandler(this.editFixedC_TextChanged);
			// 
			// rbFitC
			// 
			this.rbFitC.Location = new System.Drawing.Point(6, 44);
			this.rbFitC.Name = "rbFitC";
			this.rbFitC.Size = new System.Drawing.Size(50, 14);
			this.rbFitC.TabIndex = 9;
			this.rbFitC.Text = "Fit C";
			this.rbFitC.CheckedChanged += new System.EventHandler(this.rbFitC_CheckedChanged);
			// 
			// rbLockC
			// 
			this.rbLockC.Location = new System.Drawing.Point(6, 18);
			this.rbLockC.Name = "rbLockC";
			this.rbLockC.Size = new System.Drawing.Size(74, 24);
			this.rbLockC.TabIndex = 6;
			this.rbLockC.Text = "Lock C at:";
			this.rbLockC.CheckedChanged += new System.EventHandler(this.rbFitC_CheckedChanged);
			// 
			// ExponentialFitControl
			// 
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.groupBox1,
																		  this.groupBox3});
			this.Name = "ExponentialFitControl";
			this.Size = new System.Drawing.Size(146, 154);
			this.groupBox1.ResumeLayout(false);
			this.groupBox3.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion

		private void rbType_CheckedChanged(object sender, System.EventArgs e)
		{
			if(initializing)
				return;
			RadioButton rb = (RadioButton)sender;
			// Switching radio buttons raises CheckedChanged both on the button losing its check
			// and on the one gaining it. Acting only on the checked button makes each switch call
			// the fitter once.
			if(rb.Checked) {
				if(rb == rbGrowthTau)
					fitterMode.SetFitType(ExponentialFitType.Growth, true);
				else if(rb == rbGrowthK)
					fitterMode.SetFitType(ExponentialFitType.Growth, false);
				else if(rb == rbDecayTau)
					fitterMode.SetFitType(ExponentialFitType.Decay, true);
			}
		}

		private void rbFitC_CheckedChanged(object sender, System.EventArgs e)
		{
			if(initializing)
				return;
			RadioButton rb = (RadioButton)sender;
			if(rb.Checked) {
				if(rb == rbLockC) {
					DoubleEx fixedC;
					// When the edit box reports Undefined, C is locked as DoubleEx.Undefined
					// rather than as a number.
					if(editFixedC.Undefined)
						fixedC = DoubleEx.Undefined;
					else
						fixedC = editFixedC.Value;
					fitterMode.SetFixedC(true, fixedC);
				} else
					fitterMode.SetFixedC(false, DoubleEx.Undefined);
			}
		}

		private void editFixedC_TextChanged(object sender, System.EventArgs e)
		{
			// Typing updates the fitter only while Lock C is selected. With Fit C chosen, the box
			// is read again once Lock C is checked.
			if(initializing || !rbLockC.Checked)
				return;
			DoubleEx fixedC;
			if(editFixedC.Undefined)
				fixedC = DoubleEx.Undefined;
			else
				fixedC = editFixedC.Value;
			fitterMode.SetFixedC(true, fixedC);
		}
	}
}
