using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices.RunSequences;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	/// <summary>
	/// The form itself is never shown; callers use its static methods, which display standard
	/// message boxes owned by the given window.
	/// </summary>
	public class TableCalcValidationErrorsPrompt : Form
	{
		private System.ComponentModel.IContainer components;

		public TableCalcValidationErrorsPrompt()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		public static void PromptErrors(IWin32Window owner, ValidationErrors errors)
		{
			// Each error message is embedded whole in the message box text, so a long list makes
			// the box that much taller.
			string errsString = errors.GetFullErrorString();

			MessageBox.Show(owner, String.Format(System.Globalization.CultureInfo.CurrentCulture, "It is not possible to apply the changes due to the following errors in the table settings: \r\n\r\n{0}", errsString), LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}

		/// <summary>
		/// Returns <code>true</code> if the changes should be discarded,
		/// <code>false</code> if they should be kept.
		/// </summary>
		public static bool PromptErrorsDiscard(IWin32Window owner, ValidationErrors errors)
		{
			string errsString = errors.GetFullErrorString();

			DialogResult result = MessageBox.Show(owner, String.Format(System.Globalization.CultureInfo.CurrentCulture, "You have made changes to the table settings, but it is not possible to apply them due to errors. Do you want to discard the changes?\r\nErrors:\r\n\r\n{0}", errsString), LabAssistantCore.ApplicationName, MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation);

			// OK on this prompt means discard, so only OK returns true; Cancel or closing the box
			// keeps the changes.
			return result == DialogResult.OK;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// Managed components are released only on an explicit Dispose, not when the finalizer
			// runs.
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Text = "ValidationErrorsPrompt";
		}
		#endregion
	}
}
