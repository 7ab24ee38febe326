/*
 * Builds a small, centered message window without a maximize box. It holds a single label whose
 * text is set here only to a placeholder.
 */
#region Using directives

using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Resources;
using System.Security.Permissions;
using System.Runtime.CompilerServices;

#endregion

namespace GaltaVan.LabAssistant.UI {
	internal class TAM2MsgForm : System.Windows.Forms.Form {
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Label label1;

		public TAM2MsgForm() {
			InitializeComponent();
		}

		/// <summary>
		/// Releases the designer component container when disposing, then lets the base form
		/// dispose its controls.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (disposing) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent() {
			this.label1 = new System.Windows.Forms.Label();
			// 
			// TAM2Msg
			// 
			this.Text = "TAM2MsgForm";
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(366, 218);
			this.MaximizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(70, 38);
			this.label1.Size = new System.Drawing.Size(228, 104);
			this.label1.TabIndex = 0;
			this.label1.TabStop = false;
			this.label1.Text = "label1";

			this.Controls.AddRange(new System.Windows.Forms.Control[] {
									  this.label1});
		}
	}
}
