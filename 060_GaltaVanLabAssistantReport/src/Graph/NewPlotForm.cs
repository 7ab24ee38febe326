/*
 * Dialog for picking one of the predefined plots. The list shows each plot's name and input
 * description. OK and Cancel set the dialog result.
 */
using GaltaVan.UI.Plots;
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.LabAssistant.Report.Graph
{
	public class NewPlotForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox predefinedPlotList;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Button cancelButton;
		private GaltaVan.UI.Plots.PlotControl plotControl1;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = new System.ComponentModel.Container();
	
		public NewPlotForm()
		{			
			InitializeComponent();
			// List rows are added in array order, which getSelectedPlot depends on.
			PredefinedPlot[] p = PredefinedPlots.getPredefinedPlots();
			for(int i = 0; i < p.Length; ++i ) {
				predefinedPlotList.Items.Add( p[i].getName() + " " + p[i].getInputDescription() );
			}
		}

		/// <summary>
		/// Maps the list index back into a fresh getPredefinedPlots array, so that array must keep
		/// the same order between calls. Returns null while nothing is selected (index -1).
		/// </summary>
		public PredefinedPlot getSelectedPlot()
		{
			int index = predefinedPlotList.SelectedIndex;
			if( index >= 0)
			{
				return PredefinedPlots.getPredefinedPlots()[index];
			}
			else
				return null;
		}

					
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing) 
			{
				if(components != null) 
				{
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
		private void InitializeComponent()
		{
			this.predefinedPlotList = new ListBox();
			this.label1 = new Label();
			this.okButton = new Button();
			this.cancelButton = new Button();
			this.plotControl1 = new GaltaVan.UI.Plots.PlotControl();
			// 
			// predefinedPlotList
			// 
			this.predefinedPlotList.Location = new System.Drawing.Point(6, 29);
			this.predefinedPlotList.Size = new System.Drawing.Size(246, 225);

			this.predefinedPlotList.TabIndex = 0;
			this.predefinedPlotList.Text = "listBox1";
			this.predefinedPlotList.UseTabStops = true;
			// 
			// label1
			// 
			
			this.label1.Location = new System.Drawing.Point(6, 10);
			this.label1.Size = new System.Drawing.Size(100, 13);
			
			this.label1.TabIndex = 1;
			this.label1.TabStop = false;
			
			this.label1.Text = "Plot type:";
			// 
			// okButton
			// 
			this.okButton.Location = new System.Drawing.Point(401, 266);
			this.okButton.Size = new System.Drawing.Size(75, 23);
			
			this.okButton.TabIndex = 2;
			this.okButton.Text = "OK";
			this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
			// 
			// cancelButton
			// 
			this.cancelButton.Location = new System.Drawing.Point(480, 266);
			this.cancelButton.Size = new System.Drawing.Size(75, 23);
			
			this.cancelButton.TabIndex = 3;
			this.cancelButton.Text = "Cancel";
			this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			// 
			// this
			// 
			this.Text = "New Plot";
			
						
			this.AcceptButton = this.okButton;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.CancelButton = this.cancelButton;
			
			this.ClientSize = new System.Drawing.Size(564, 300);
			this.StartPosition = FormStartPosition.CenterScreen;

			// 
			// plotControl1
			// 
			this.plotControl1.BackColor = System.Drawing.Color.White;
			
			this.plotControl1.Location = new System.Drawing.Point(261, 29);
			this.plotControl1.Size = new System.Drawing.Size(294, 225);
			
			this.plotControl1.TabIndex = 4;
			this.plotControl1.Text = "plotControl1";
						
			this.plotControl1.DefaultAxisColor = Color.Black;
			this.plotControl1.TickTextColor = Color.Black;
			this.plotControl1.MinorGridLineColor = Color.Green;
			this.plotControl1.MajorGridLineColor = Color.Green;
			this.plotControl1.DrawMinorGridLines = false;
			this.plotControl1.DrawMajorGridLines = false;
			this.plotControl1.MinorTickColor = Color.Black;
			this.plotControl1.MajorTickColor = Color.Black;
			this.plotControl1.PlotPartBackColor = Color.FromArgb(224,224,224);
			this.plotControl1.DrawTicks = true;
			this.plotControl1.DrawTickTexts = true;
			this.plotControl1.DrawAxisTexts = true;
			this.plotControl1.AxisLineWidth = 1;
			this.plotControl1.BoundingRectColor = Color.Black;
			this.plotControl1.DrawBoundingRect = true;
			this.plotControl1.EnableManualZoom = true;
			this.plotControl1.ZoomRectColor = Color.White;
			this.plotControl1.AllowDrag = false;
			this.plotControl1.HasVerticalScroller = false;
			this.plotControl1.HasHorizontalScroller = false;
			this.plotControl1.DrawSizeGrip = false;
			this.plotControl1.ShowDataReaderIndices = false;
			// 
			// NewPlotForm
			// 
			this.Controls.AddRange(new Control[] { this.label1,
													 this.predefinedPlotList,
													 this.okButton,
													 this.cancelButton,
													 this.plotControl1  });
		}		

		#endregion

	}
}
