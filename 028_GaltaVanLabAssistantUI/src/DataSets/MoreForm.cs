/*
 * Shows a fixed dialog that lists the given data sets through a DataSetLayout, which fills
 * scrollPanel with the extra values instead of the standard ones. It then sizes the window to fit
 * those controls, up to MAX_HEIGHT. The constructor starts the layout and Dispose stops it, so the
 * form owns the layout for its whole life.
 */
namespace GaltaVan.LabAssistant.UI.DataSets {
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	using GaltaVan;
	using GaltaVan.Util;
	using GaltaVan.DataSets;


	internal class MoreForm : Form {
        const int MAX_HEIGHT = 450;
		DataSetLayout layout;
		private System.Windows.Forms.Button closeButton;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Panel scrollPanel;
        
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container(); 
		
		public MoreForm(string name, DataSet[] dataSets,
						DataSet[] baseDataSets, string dataSetPath, 
						IMultiDataSetFilter filter, bool isReadonly,
						AcceptEventHandler checkoutHandler) {
			InitializeComponent();

			GaltaVan.UI.DisplayStateTracker.TrackForm(this);

			Text = name;

			layout = new DataSetLayout(dataSets,scrollPanel);
			layout.SetBaseDataSets(baseDataSets, dataSetPath);
			layout.IncludeMoreValues = true;
			layout.IncludeStdValues = false;
			layout.LayoutAction = LayoutAction.None;
			layout.Filter = filter;
			layout.IsReadonly = isReadonly;
			layout.SetCheckout(checkoutHandler);
			layout.Start();
			// Finds the lowest control bottom inside the panel, then grows or shrinks the form by
			// the gap to the panel's own bottom plus 18 pixels; the anchored group box and panel
			// follow the new height. Example: idealHeight 400, panel bottom 228 and Height 310
			// give 500, which is clamped to 450.
			int idealHeight=0;
			for (int i = 0; i < scrollPanel.Controls.Count; i++) {
				idealHeight = Math.Max(idealHeight, 
						scrollPanel.Controls[i].Bottom);
			}
			int newHeight = Math.Min(MAX_HEIGHT,  idealHeight - scrollPanel.Bottom + 18 + Height);
			Height = newHeight;
		}

		protected override void Dispose(bool disposing) {
			if (disposing) {
				layout.Stop();
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.closeButton = new System.Windows.Forms.Button();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.scrollPanel = new System.Windows.Forms.Panel();
			// 
			// closeButton
			// 
			this.closeButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.closeButton.Location = new System.Drawing.Point(494, 250);
			this.closeButton.Size = new System.Drawing.Size(75, 23);
			this.closeButton.TabIndex = 0;
			this.closeButton.Text = "Close";
			this.closeButton.DialogResult = DialogResult.OK;
			// 
			// MoreForm
			// 
			this.Text = "";
			AcceptButton = this.closeButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.AutoScroll = true;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			CancelButton = this.closeButton;
			ClientSize = new System.Drawing.Size(578, 282);
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Location = new System.Drawing.Point(10, 10);
			this.groupBox1.Size = new System.Drawing.Size(560, 230);
			this.groupBox1.TabIndex = 1;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "";
			// 
			// scrollPanel
			// 
			this.scrollPanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.scrollPanel.Location = new System.Drawing.Point(2, 8);
			this.scrollPanel.Size = new System.Drawing.Size(554, 220);
			this.scrollPanel.TabIndex = 0;
			this.scrollPanel.Text = "scrollPanel1";
			this.scrollPanel.AutoScrollMargin = new System.Drawing.Size(0, 10);
			this.scrollPanel.AutoScroll = true;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.groupBox1,
																		  this.closeButton});
			this.groupBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																					this.scrollPanel});
		
		}
		#endregion
	}
}
