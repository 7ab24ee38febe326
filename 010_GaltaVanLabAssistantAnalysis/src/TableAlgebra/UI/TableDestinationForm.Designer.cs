using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	partial class TableDestinationForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose (bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose ();
			}
			base.Dispose (disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.panel1 = new System.Windows.Forms.Panel ();
			this.buttonOK = new System.Windows.Forms.Button ();
			this.buttonCancel = new System.Windows.Forms.Button ();
			this.panelDestinationControl = new System.Windows.Forms.Panel ();
			this.panel1.SuspendLayout ();
			this.SuspendLayout ();
			// 
			// panel1
			// 
			this.panel1.Controls.Add (this.buttonOK);
			this.panel1.Controls.Add (this.buttonCancel);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point (0, 118);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size (492, 38);
			this.panel1.TabIndex = 0;
			// 
			// buttonOK
			// 
			this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.buttonOK.Location = new System.Drawing.Point (324, 3);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size (75, 23);
			this.buttonOK.TabIndex = 1;
			this.buttonOK.Text = "OK";
			this.buttonOK.UseVisualStyleBackColor = true;
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point (405, 3);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size (75, 23);
			this.buttonCancel.TabIndex = 0;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			// 
			// panelDestinationControl
			// 
			this.panelDestinationControl.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelDestinationControl.Location = new System.Drawing.Point (0, 0);
			this.panelDestinationControl.Name = "panelDestinationControl";
			this.panelDestinationControl.Size = new System.Drawing.Size (492, 118);
			this.panelDestinationControl.TabIndex = 1;
			// 
			// TableDestinationForm
			// 
			this.AcceptButton = this.buttonOK;
			this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size (492, 156);
			this.Controls.Add (this.panelDestinationControl);
			this.Controls.Add (this.panel1);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "TableDestinationForm";
			this.ShowIcon = false;
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Table Destination";
			this.panel1.ResumeLayout (false);
			this.ResumeLayout (false);

		}

		#endregion

		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Panel panelDestinationControl;
	}
}
