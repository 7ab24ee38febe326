/*
 * A fixed-size modal dialog that tells the user an analysis cannot run and shows the error details
 * as rich text beneath a fixed caption. Callers fill ErrorRtf before showing it. The single OK
 * button is both the accept and the cancel button, so Enter and Escape each close it with
 * DialogResult.OK.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.UI.RichTexts;

namespace GaltaVan.LabAssistant.Analysis {
	public class AnalysisErrorForm : System.Windows.Forms.Form {
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button okButton;
		private GaltaVan.UI.RichTextLabel errorLabel;

		public AnalysisErrorForm() {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Reads and writes the RTF of the bordered label directly, with no conversion or
		/// validation.
		/// </summary>
		public string ErrorRtf {
			get {
				return this.errorLabel.RTF;
			}
			set {
				this.errorLabel.RTF = value;
			}
		}


		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if( components != null ) {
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
		private void InitializeComponent() {
			this.label1 = new System.Windows.Forms.Label();
			this.errorLabel = new GaltaVan.UI.RichTextLabel();
			this.okButton = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(10, 20);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(342, 23);
			this.label1.TabIndex = 0;
			this.label1.Text = "Analysis cannot be performed due to the following error(s):";
			// 
			// errorLabel
			// 
			this.errorLabel.BorderStyle = GaltaVan.UI.ControlBorderStyle.Inset;
			this.errorLabel.Location = new System.Drawing.Point(10, 46);
			this.errorLabel.Name = "errorLabel";
			this.errorLabel.RTF = null;
			this.errorLabel.Size = new System.Drawing.Size(478, 164);
			this.errorLabel.TabIndex = 1;
			// 
			// okButton
			// 
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.okButton.Location = new System.Drawing.Point(213, 228);
			this.okButton.Name = "okButton";
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			// 
			// AnalysisErrorForm
			// 
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.okButton;
			this.ClientSize = new System.Drawing.Size(500, 260);
			this.Controls.Add(this.okButton);
			this.Controls.Add(this.errorLabel);
			this.Controls.Add(this.label1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "AnalysisErrorForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Invalid analysis input";
			this.ResumeLayout(false);

		}
		#endregion
	}
}
