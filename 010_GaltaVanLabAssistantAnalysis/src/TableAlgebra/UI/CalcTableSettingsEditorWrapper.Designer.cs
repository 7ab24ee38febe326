using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra.UI
{
	partial class CalcTableSettingsEditorWrapper
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		#region Component Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent ()
		{
			this.buttonCancel = new System.Windows.Forms.Button ();
			this.buttonApply = new System.Windows.Forms.Button ();
			this.panelProperties = new System.Windows.Forms.Panel ();
			this.SuspendLayout ();
			// 
			// buttonCancel
			// 
			this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonCancel.Location = new System.Drawing.Point (532, 439);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size (75, 23);
			this.buttonCancel.TabIndex = 0;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler (this.buttonCancel_Click);
			// 
			// buttonApply
			// 
			this.buttonApply.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonApply.Location = new System.Drawing.Point (451, 439);
			this.buttonApply.Name = "buttonApply";
			this.buttonApply.Size = new System.Drawing.Size (75, 23);
			this.buttonApply.TabIndex = 1;
			this.buttonApply.Text = "Apply";
			this.buttonApply.UseVisualStyleBackColor = true;
			this.buttonApply.Click += new System.EventHandler (this.buttonApply_Click);
			// 
			// panelProperties
			// 
			this.panelProperties.Anchor = ((System.Windows.Forms.AnchorStyles)
            ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelProperties.Location = new System.Drawing.Point (0, 0);
			this.panelProperties.Name = "panelProperties";
			this.panelProperties.Size = new System.Drawing.Size (614, 433);
			this.panelProperties.TabIndex = 2;
			// 
			// CalcTableSettingsEditorWrapper
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF (6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add (this.panelProperties);
			this.Controls.Add (this.buttonApply);
			this.Controls.Add (this.buttonCancel);
			this.Name = "CalcTableSettingsEditorWrapper";
			this.Size = new System.Drawing.Size (614, 468);
			this.ResumeLayout (false);

		}
		#endregion

		private Button buttonCancel;
		private Button buttonApply;
		private Panel panelProperties;
	}
}
