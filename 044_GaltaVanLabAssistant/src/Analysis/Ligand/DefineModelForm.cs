/*
 * Designer-built form that lays out a reactions panel holding two reaction editors, an image
 * button beside each, an Add reaction button, and a Reaction label. No event handlers are attached
 * in this code, so the form only displays the controls.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using GaltaVan.LabAssistant.UI;

namespace GaltaVan.LabAssistant.Analysis.Ligand
{
	public class DefineModelForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel reactionsPanel;
		private DevExpress.XtraEditors.SimpleButton simpleButton2;
		private GaltaVan.LabAssistant.Analysis.ChemModel.ReactionEdit reactionEdit1;
		private GaltaVan.LabAssistant.Analysis.ChemModel.ReactionEdit defaultReactionEdit;
		private DevExpress.XtraEditors.SimpleButton simpleButton1;
		private DevExpress.XtraEditors.SimpleButton simpleButton3;
		private System.Windows.Forms.Label label2;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public DefineModelForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			// The designer's component container is released only on the managed disposal path;
			// the base class then disposes the form and its child controls.
			if( disposing )
			{
				if(components != null)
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DefineModelForm));
			this.reactionsPanel = new System.Windows.Forms.Panel();
			this.simpleButton2 = new DevExpress.XtraEditors.SimpleButton();
			this.reactionEdit1 = new GaltaVan.LabAssistant.Analysis.ChemModel.ReactionEdit();
			this.defaultReactionEdit = new GaltaVan.LabAssistant.Analysis.ChemModel.ReactionEdit();
			this.simpleButton1 = new DevExpress.XtraEditors.SimpleButton();
			this.simpleButton3 = new DevExpress.XtraEditors.SimpleButton();
			this.label2 = new System.Windows.Forms.Label();
			this.reactionsPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// reactionsPanel
			// 
			this.reactionsPanel.Controls.Add(this.simpleButton2);
			this.reactionsPanel.Controls.Add(this.reactionEdit1);
			this.reactionsPanel.Controls.Add(this.defaultReactionEdit);
			this.reactionsPanel.Controls.Add(this.simpleButton1);
			this.reactionsPanel.Controls.Add(this.simpleButton3);
			this.reactionsPanel.Location = new System.Drawing.Point(14, 58);
			this.reactionsPanel.Name = "reactionsPanel";
			this.reactionsPanel.Size = new System.Drawing.Size(630, 82);
			this.reactionsPanel.TabIndex = 8;
			this.reactionsPanel.Text = "scrollPanel1";
			// 
			// simpleButton2
			// 
			this.simpleButton2.Image = ((System.Drawing.Image)(resources.GetObject("simpleButton2.Image")));
			this.simpleButton2.Location = new System.Drawing.Point(6, 36);
			this.simpleButton2.Name = "simpleButton2";
			this.simpleButton2.Size = new System.Drawing.Size(17, 17);
			this.simpleButton2.TabIndex = 23;
			// 
			// reactionEdit1
			// 
			this.reactionEdit1.Font = new System.Drawing.Font("Arial", 10F);
			this.reactionEdit1.Location = new System.Drawing.Point(24, 32);
			this.reactionEdit1.Name = "reactionEdit1";
			this.reactionEdit1.Size = new System.Drawing.Size(206, 23);
			this.reactionEdit1.TabIndex = 20;
			// 
			// defaultReactionEdit
			// 
			this.defaultReactionEdit.Font = new System.Drawing.Font("Arial", 10F);
			this.defaultReactionEdit.Location = new System.Drawing.Point(24, 6);
			this.defaultReactionEdit.Name = "defaultReactionEdit";
			this.defaultReactionEdit.Size = new System.Drawing.Size(204, 23);
			this.defaultReactionEdit.TabIndex = 8;
			// 
			// simpleButton1
			// 
			this.simpleButton1.Image = ((System.Drawing.Image)(resources.GetObject("simpleButton1.Image")));
			this.simpleButton1.Location = new System.Drawing.Point(6, 8);
			this.simpleButton1.Name = "simpleButton1";
			this.simpleButton1.Size = new System.Drawing.Size(17, 17);
			this.simpleButton1.TabIndex = 1;
			// 
			// simpleButton3
			// 
			this.simpleButton3.Image = ((System.Drawing.Image)(resources.GetObject("simpleButton3.Image")));
			this.simpleButton3.Location = new System.Drawing.Point(6, 58);
			this.simpleButton3.Name = "simpleButton3";
			this.simpleButton3.Size = new System.Drawing.Size(98, 20);
			this.simpleButton3.TabIndex = 24;
			this.simpleButton3.Text = "Add reaction";
			// 
			// label2
			// 
			this.label2.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.label2.Location = new System.Drawing.Point(42, 42);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(102, 16);
			this.label2.TabIndex = 9;
			this.label2.Text = "Reaction";
			// 
			// DefineModelForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(986, 266);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.reactionsPanel);
			this.Name = "DefineModelForm";
			this.Text = "DefineModelForm";
			this.reactionsPanel.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
