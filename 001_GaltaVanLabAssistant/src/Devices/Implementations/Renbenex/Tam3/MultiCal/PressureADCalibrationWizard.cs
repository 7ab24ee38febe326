/*
 * One-page wizard that writes manually entered pressure AD constants to a fixed set of channels.
 * The constructor copies the channel indexes, clears both edits and shows page 0. Each edit change
 * re-evaluates the wizard buttons, and of these only Finish can ever be enabled. Finish sends the
 * same two values to every channel and closes with OK.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal
{
	using System;
	using System.Windows.Forms;

	using GaltaVan.Util;

	using GaltaVan.LabAssistant.UI;

	/// <summary>
	/// Sets the pressure AD constants of the selected channels as entered: the AD reading at zero
	/// volts (a fraction of full scale) and the voltage span of the full scale. Finish is offered
	/// once both are entered and the span is positive.
	/// </summary>
	public class PressureADCalibrationWizard : WizardForm
	{
		private readonly MultiCalorimeterDevice m_device;
		private readonly int[] m_indexChannels;

		private GaltaVan.LabAssistant.UI.WizardPage pageEnterConstants;
		private System.Windows.Forms.Label labelIntro;
		private System.Windows.Forms.Label labelAdOffset;
		private System.Windows.Forms.Label labelUSpan;
		private GaltaVan.UI.FormattedEdit editAdOffset;
		private GaltaVan.UI.FormattedEdit editUSpan;

		public PressureADCalibrationWizard(MultiCalorimeterDevice device, int[] indexChannels)
		{
			m_device = device;
			// Copied so that a later change to the caller's array does not change which channels
			// Finish sets.
			m_indexChannels = (int[]) indexChannels.Clone();

			InitializeComponent();

			// Must match the page number that Start shows.
			pageEnterConstants.Id = 0;
			editAdOffset.ValueEx = DoubleEx.Undefined;
			editUSpan.ValueEx = DoubleEx.Undefined;

			// Runs inside the constructor, so the page is already showing before the form is
			// displayed.
			Start();
		}

		public override void Start()
		{
			ShowPage(0, WizardDirection.Forward);
		}

		public override void Finish()
		{
			try
			{
				foreach (int indexChannel in m_indexChannels)
				{
					// Channels are set one at a time. If one throws, the channels before it keep
					// their new constants, the dialog stays open and the failure is reported.
					m_device.SetPressureADConstants(indexChannel, PressureADCalibrationType.ManuallyEntered,
						editAdOffset.Value, editUSpan.Value);
				}
				DialogResult = DialogResult.OK;
				Close();
			}
			catch (Exception ex)
			{
				GaltaVan.LabAssistant.Devices.DeviceExceptionManager.ActionFailed(ex);
			}
		}

		public override bool IsFirstPage { get { return true; } }

		public override bool IsLastPage { get { return true; } }

		public override bool NextEnabled { get { return false; } }

		public override bool PreviousEnabled { get { return false; } }

		public override bool FinishEnabled
		{
			get { return !editAdOffset.Undefined && !editUSpan.Undefined && editUSpan.Value > 0; }
		}

		private void edit_TextChanged(object sender, System.EventArgs e)
		{
			// Re-reads FinishEnabled on each keystroke. For example, a span of 0 keeps Finish off,
			// while a span of 5 turns it on once the offset is also entered.
			UpdateWizardButtons();
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.pageEnterConstants = new GaltaVan.LabAssistant.UI.WizardPage();
			this.labelIntro = new System.Windows.Forms.Label();
			this.labelAdOffset = new System.Windows.Forms.Label();
			this.labelUSpan = new System.Windows.Forms.Label();
			this.editAdOffset = new GaltaVan.UI.FormattedEdit();
			this.editUSpan = new GaltaVan.UI.FormattedEdit();
			this.pageEnterConstants.SuspendLayout();
			this.SuspendLayout();
			// 
			// pageEnterConstants
			// 
			this.pageEnterConstants.Controls.Add(this.labelIntro);
			this.pageEnterConstants.Controls.Add(this.labelAdOffset);
			this.pageEnterConstants.Controls.Add(this.editAdOffset);
			this.pageEnterConstants.Controls.Add(this.labelUSpan);
			this.pageEnterConstants.Controls.Add(this.editUSpan);
			this.pageEnterConstants.Location = new System.Drawing.Point(0, 0);
			this.pageEnterConstants.Name = "pageEnterConstants";
			this.pageEnterConstants.Size = new System.Drawing.Size(414, 164);
			this.pageEnterConstants.Visible = false;
			// 
			// labelIntro
			// 
			this.labelIntro.Location = new System.Drawing.Point(12, 9);
			this.labelIntro.Size = new System.Drawing.Size(390, 40);
			this.labelIntro.Text = "Enter the AD constants of the pressure sensor input of the selected channels.";
			// 
			// labelAdOffset
			// 
			this.labelAdOffset.Location = new System.Drawing.Point(24, 64);
			this.labelAdOffset.Size = new System.Drawing.Size(140, 14);
			this.labelAdOffset.Text = "AD reading at 0 V:";
			// 
			// editAdOffset
			// 
			this.editAdOffset.Location = new System.Drawing.Point(170, 60);
			this.editAdOffset.Name = "editAdOffset";
			this.editAdOffset.Size = new System.Drawing.Size(90, 20);
			this.editAdOffset.TabIndex = 0;
			this.editAdOffset.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// labelUSpan
			// 
			this.labelUSpan.Location = new System.Drawing.Point(24, 94);
			this.labelUSpan.Size = new System.Drawing.Size(140, 14);
			this.labelUSpan.Text = "Full scale span [V]:";
			// 
			// editUSpan
			// 
			this.editUSpan.Location = new System.Drawing.Point(170, 90);
			this.editUSpan.Name = "editUSpan";
			this.editUSpan.Size = new System.Drawing.Size(90, 20);
			this.editUSpan.TabIndex = 1;
			this.editUSpan.TextChanged += new System.EventHandler(this.edit_TextChanged);
			// 
			// PressureADCalibrationWizard
			// 
			this.ClientSize = new System.Drawing.Size(414, 204);
			this.Controls.Add(this.pageEnterConstants);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "PressureADCalibrationWizard";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Pressure AD Calibration";
			this.Controls.SetChildIndex(this.pageEnterConstants, 0);
			this.pageEnterConstants.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion
	}
}
