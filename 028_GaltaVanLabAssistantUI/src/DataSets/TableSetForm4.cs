/*
 * A fixed, designer-built layout summarising a data series. A bold heading sits at the top,
 * followed by a Curves group with legend checkboxes, select and deselect buttons and four
 * plot-quantity radio buttons. Below that are an Events group and a group for items left out of
 * the graph, and a plot control fills the lower part. All controls are created and positioned in
 * InitializeComponent, and the constructor does nothing else.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.DataSets;
using GaltaVan.Util;

using GaltaVan.UI;
using GaltaVan.UI.DataSets;
using GaltaVan.UI.Undo;
using GaltaVan.UI.Plots;

namespace GaltaVan.LabAssistant.UI.DataSets
{
	/// <summary>
	/// Summary description for TableSetForm4.
	/// </summary>
	public class TableSetForm4 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Placed at y = 176, just below the Events and Others groups, which start at y = 124 and
		/// are 48 high, ending at 172. At 312 high it reaches the 488-pixel client height.
		/// </summary>
		private GaltaVan.UI.Plots.PlotControl plotControl1;
		private System.Windows.Forms.GroupBox Curves;
		private System.Windows.Forms.Panel panel1;
		private GaltaVan.UI.LegendCheckbox legendCheckbox1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Panel panel2;
		private GaltaVan.UI.LegendCheckbox legendCheckbox25;
		private GaltaVan.UI.LegendCheckbox legendCheckbox20;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Label label2;
		private GaltaVan.UI.LegendCheckbox legendCheckbox2;
		private GaltaVan.UI.LegendCheckbox legendCheckbox3;
		/// <summary>
		/// All four radio buttons are children of the Curves group, so WinForms treats them as one
		/// exclusive group: checking one unchecks the others.
		/// </summary>
		private System.Windows.Forms.RadioButton radioButton1;
		private System.Windows.Forms.RadioButton radioButton2;
		private System.Windows.Forms.RadioButton radioButton3;
		private System.Windows.Forms.RadioButton radioButton4;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Button button1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public TableSetForm4()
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
			// Only an explicit dispose releases the components container. Base.Dispose runs in
			// both cases and handles the form's own controls.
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
			this.plotControl1 = new GaltaVan.UI.Plots.PlotControl();
			this.Curves = new System.Windows.Forms.GroupBox();
			this.radioButton4 = new System.Windows.Forms.RadioButton();
			this.radioButton3 = new System.Windows.Forms.RadioButton();
			this.radioButton2 = new System.Windows.Forms.RadioButton();
			this.radioButton1 = new System.Windows.Forms.RadioButton();
			this.button2 = new System.Windows.Forms.Button();
			this.button1 = new System.Windows.Forms.Button();
			this.panel1 = new System.Windows.Forms.Panel();
			this.legendCheckbox3 = new GaltaVan.UI.LegendCheckbox();
			this.legendCheckbox2 = new GaltaVan.UI.LegendCheckbox();
			this.legendCheckbox1 = new GaltaVan.UI.LegendCheckbox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.panel2 = new System.Windows.Forms.Panel();
			this.legendCheckbox20 = new GaltaVan.UI.LegendCheckbox();
			this.legendCheckbox25 = new GaltaVan.UI.LegendCheckbox();
			this.label1 = new System.Windows.Forms.Label();
			this.groupBox2 = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.Curves.SuspendLayout();
			this.panel1.SuspendLayout();
			this.groupBox1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.groupBox2.SuspendLayout();
			this.SuspendLayout();
			// 
			// plotControl1
			// 
			this.plotControl1.BackColor = System.Drawing.Color.Black;
			this.plotControl1.BoundingRectColor = System.Drawing.Color.White;
			this.plotControl1.Location = new System.Drawing.Point(0, 176);
			this.plotControl1.MajorGridLineColor = System.Drawing.Color.Green;
			this.plotControl1.MajorTickColor = System.Drawing.Color.White;
			this.plotControl1.MinorGridLineColor = System.Drawing.Color.Green;
			this.plotControl1.MinorTickColor = System.Drawing.Color.White;
			this.plotControl1.Name = "plotControl1";
			this.plotControl1.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Selection;
			this.plotControl1.Size = new System.Drawing.Size(574, 312);
			this.plotControl1.TabIndex = 0;
			this.plotControl1.TickTextColor = System.Drawing.Color.White;
			this.plotControl1.ZoomRectColor = System.Drawing.Color.White;
			// 
			// Curves
			// 
			this.Curves.Controls.Add(this.radioButton4);
			this.Curves.Controls.Add(this.radioButton3);
			this.Curves.Controls.Add(this.radioButton2);
			this.Curves.Controls.Add(this.radioButton1);
			this.Curves.Controls.Add(this.button2);
			this.Curves.Controls.Add(this.button1);
			this.Curves.Controls.Add(this.panel1);
			this.Curves.Location = new System.Drawing.Point(10, 28);
			this.Curves.Name = "Curves";
			this.Curves.Size = new System.Drawing.Size(562, 68);
			this.Curves.TabIndex = 15;
			this.Curves.TabStop = false;
			this.Curves.Text = "Curves";
			this.Curves.Enter += new System.EventHandler(this.Curves_Enter);
			// 
			// radioButton4
			// 
			this.radioButton4.Location = new System.Drawing.Point(426, 28);
			this.radioButton4.Name = "radioButton4";
			this.radioButton4.Size = new System.Drawing.Size(118, 16);
			this.radioButton4.TabIndex = 27;
			this.radioButton4.Text = "Normalized heat";
			// 
			// radioButton3
			// 
			this.radioButton3.Location = new System.Drawing.Point(302, 28);
			this.radioButton3.Name = "radioButton3";
			this.radioButton3.Size = new System.Drawing.Size(126, 16);
			this.radioButton3.TabIndex = 26;
			this.radioButton3.Text = "Normalized heatflow";
			// 
			// radioButton2
			// 
			this.radioButton2.Location = new System.Drawing.Point(426, 12);
			this.radioButton2.Name = "radioButton2";
			this.radioButton2.Size = new System.Drawing.Size(104, 16);
			this.radioButton2.TabIndex = 25;
			this.radioButton2.Text = "Heat";
			// 
			// radioButton1
			// 
			this.radioButton1.Location = new System.Drawing.Point(302, 12);
			this.radioButton1.Name = "radioButton1";
			this.radioButton1.Size = new System.Drawing.Size(104, 16);
			this.radioButton1.TabIndex = 24;
			this.radioButton1.Text = "Heatflow";
			// 
			// button2
			// 
			this.button2.Location = new System.Drawing.Point(226, 38);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(72, 23);
			this.button2.TabIndex = 23;
			this.button2.Text = "Deselect all";
			// 
			// button1
			// 
			this.button1.Location = new System.Drawing.Point(226, 12);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(72, 23);
			this.button1.TabIndex = 22;
			this.button1.Text = "Select all";
			// 
			// panel1
			// 
			this.panel1.AutoScroll = true;
			this.panel1.Controls.Add(this.legendCheckbox3);
			this.panel1.Controls.Add(this.legendCheckbox2);
			this.panel1.Controls.Add(this.legendCheckbox1);
			this.panel1.Location = new System.Drawing.Point(4, 12);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(214, 48);
			this.panel1.TabIndex = 15;
			this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
			// 
			// legendCheckbox3
			// 
			this.legendCheckbox3.Checked = false;
			this.legendCheckbox3.LegendColors = new System.Drawing.Color[] {
																			   System.Drawing.Color.Red};
			this.legendCheckbox3.Location = new System.Drawing.Point(8, 24);
			this.legendCheckbox3.Name = "legendCheckbox3";
			this.legendCheckbox3.Size = new System.Drawing.Size(102, 20);
			this.legendCheckbox3.TabIndex = 16;
			this.legendCheckbox3.Text = "Signal, Ch1";
			// 
			// legendCheckbox2
			// 
			this.legendCheckbox2.Checked = false;
			this.legendCheckbox2.LegendColors = new System.Drawing.Color[] {
																			   System.Drawing.Color.Red};
			this.legendCheckbox2.Location = new System.Drawing.Point(106, 6);
			this.legendCheckbox2.Name = "legendCheckbox2";
			this.legendCheckbox2.Size = new System.Drawing.Size(102, 20);
			this.legendCheckbox2.TabIndex = 15;
			this.legendCheckbox2.Text = "Signal, Ch1";
			// 
			// legendCheckbox1
			// 
			this.legendCheckbox1.Checked = false;
			this.legendCheckbox1.LegendColors = new System.Drawing.Color[] {
																			   System.Drawing.Color.Red};
			this.legendCheckbox1.Location = new System.Drawing.Point(8, 4);
			this.legendCheckbox1.Name = "legendCheckbox1";
			this.legendCheckbox1.Size = new System.Drawing.Size(102, 20);
			this.legendCheckbox1.TabIndex = 14;
			this.legendCheckbox1.Text = "Signal, Ch1";
			// 
			// groupBox1
			// 
			this.groupBox1.Controls.Add(this.panel2);
			this.groupBox1.Location = new System.Drawing.Point(10, 124);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(300, 48);
			this.groupBox1.TabIndex = 16;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "Events";
			// 
			// panel2
			// 
			this.panel2.AutoScroll = true;
			this.panel2.Controls.Add(this.legendCheckbox20);
			this.panel2.Controls.Add(this.legendCheckbox25);
			this.panel2.Location = new System.Drawing.Point(4, 12);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(240, 30);
			this.panel2.TabIndex = 15;
			// 
			// legendCheckbox20
			// 
			this.legendCheckbox20.Checked = false;
			this.legendCheckbox20.LegendColors = new System.Drawing.Color[] {
																				System.Drawing.Color.Red};
			this.legendCheckbox20.Location = new System.Drawing.Point(112, 5);
			this.legendCheckbox20.Name = "legendCheckbox20";
			this.legendCheckbox20.Size = new System.Drawing.Size(120, 20);
			this.legendCheckbox20.TabIndex = 28;
			this.legendCheckbox20.Text = "Comments";
			// 
			// legendCheckbox25
			// 
			this.legendCheckbox25.Checked = false;
			this.legendCheckbox25.LegendColors = new System.Drawing.Color[] {
																				System.Drawing.Color.Red};
			this.legendCheckbox25.Location = new System.Drawing.Point(4, 4);
			this.legendCheckbox25.Name = "legendCheckbox25";
			this.legendCheckbox25.Size = new System.Drawing.Size(120, 20);
			this.legendCheckbox25.TabIndex = 27;
			this.legendCheckbox25.Text = "Time markers";
			// 
			// label1
			// 
			this.label1.Font = new System.Drawing.Font("Times New Roman", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.Location = new System.Drawing.Point(10, 6);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(572, 16);
			this.label1.TabIndex = 17;
			this.label1.Text = "Data series (summary)";
			// 
			// groupBox2
			// 
			this.groupBox2.Controls.Add(this.label2);
			this.groupBox2.Location = new System.Drawing.Point(316, 124);
			this.groupBox2.Name = "groupBox2";
			this.groupBox2.Size = new System.Drawing.Size(256, 48);
			this.groupBox2.TabIndex = 17;
			this.groupBox2.TabStop = false;
			this.groupBox2.Text = "Others (not included in graph)";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(10, 22);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(100, 16);
			this.label2.TabIndex = 0;
			this.label2.Text = "Executed profile";
			// 
			// TableSetForm4
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(578, 488);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.plotControl1);
			this.Controls.Add(this.Curves);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.groupBox2);
			this.Name = "TableSetForm4";
			this.Text = "TableSetForm2";
			this.Load += new System.EventHandler(this.TableSetForm2_Load);
			this.Curves.ResumeLayout(false);
			this.panel1.ResumeLayout(false);
			this.groupBox1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.groupBox2.ResumeLayout(false);
			this.ResumeLayout(false);

		}


		private void legendCheckbox10_Click(object sender, System.EventArgs e)
		{
		}

		private void Curves_Enter(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Wired to this form's Load event in InitializeComponent, despite the name.
		/// </summary>
		private void TableSetForm2_Load(object sender, System.EventArgs e)
		{
			
		}

		private void panel1_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
		
		}



		#endregion
	}
}
