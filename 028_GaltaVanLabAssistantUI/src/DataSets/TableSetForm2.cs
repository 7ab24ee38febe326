/*
 * Builds a Windows Forms window with a plot control under three group boxes: curve selectors,
 * event selectors and a label for series left out of the graph. The constructor only calls
 * InitializeComponent, which creates each control, sets its position, colors and text, nests it
 * into panels and group boxes, and adds the top-level ones to the form. All of this runs between
 * SuspendLayout and ResumeLayout, so layout is done once at the end. Only the form's Load event
 * and the Curves group's Enter event are wired, both to handlers in this class.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Web;

using GaltaVan.UI;
using GaltaVan.Util;
using GaltaVan.UI.Plots;

using GaltaVan.LabAssistant;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.DataSets;

namespace GaltaVan.LabAssistant.UI.DataSets
{
    /// <summary>
    /// Summary description for TableSetForm2.
    /// </summary>
    public class TableSetForm2 : System.Windows.Forms.Form
    {
        /// <summary>
        /// The plot sits at y 176 with height 312, so it fills the bottom of the 488-pixel-high
        /// client area exactly (176 + 312 = 488).
        /// </summary>
        private GaltaVan.UI.Plots.PlotControl plotControl1;
        private System.Windows.Forms.GroupBox Curves;
        /// <summary>
        /// panel1 scrolls because its checkboxes stand in three columns at x 8, 108 and 212, with
        /// rows down to y 94. The lowest row ends at 114, past the panel's height of 78.
        /// </summary>
        private System.Windows.Forms.Panel panel1;
        private GaltaVan.UI.LegendCheckbox legendCheckbox14;
        private GaltaVan.UI.LegendCheckbox legendCheckbox15;
        private GaltaVan.UI.LegendCheckbox legendCheckbox16;
        private GaltaVan.UI.LegendCheckbox legendCheckbox17;
        private GaltaVan.UI.LegendCheckbox legendCheckbox18;
        private GaltaVan.UI.LegendCheckbox legendCheckbox19;
        private GaltaVan.UI.LegendCheckbox legendCheckbox10;
        private GaltaVan.UI.LegendCheckbox legendCheckbox11;
        private GaltaVan.UI.LegendCheckbox legendCheckbox12;
        private GaltaVan.UI.LegendCheckbox legendCheckbox13;
        private GaltaVan.UI.LegendCheckbox legendCheckbox6;
        private GaltaVan.UI.LegendCheckbox legendCheckbox7;
        private GaltaVan.UI.LegendCheckbox legendCheckbox8;
        private GaltaVan.UI.LegendCheckbox legendCheckbox9;
        private GaltaVan.UI.LegendCheckbox legendCheckbox5;
        private GaltaVan.UI.LegendCheckbox legendCheckbox4;
        private GaltaVan.UI.LegendCheckbox legendCheckbox3;
        private GaltaVan.UI.LegendCheckbox legendCheckbox2;
        private GaltaVan.UI.LegendCheckbox legendCheckbox1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Panel panel2;
        private GaltaVan.UI.LegendCheckbox legendCheckbox25;
        private GaltaVan.UI.LegendCheckbox legendCheckbox20;
        /// <summary>
        /// The four radio buttons share the Curves group box as their container, so checking one
        /// clears the others.
        /// </summary>
        private System.Windows.Forms.RadioButton radioButton4;
        private System.Windows.Forms.RadioButton radioButton3;
        private System.Windows.Forms.RadioButton radioButton2;
        private System.Windows.Forms.RadioButton radioButton1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label2;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Every control field stays null until InitializeComponent has run, so no code may touch a
        /// control before this call.
        /// </summary>
        public TableSetForm2()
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
            if( disposing )
            {
                // components is never assigned in InitializeComponent, so this check keeps Dispose
                // from dereferencing null; the child controls are disposed by the base Form.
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
            this.plotControl1 = new GaltaVan.UI.Plots.PlotControl();
            this.Curves = new System.Windows.Forms.GroupBox();
            this.radioButton4 = new System.Windows.Forms.RadioButton();
            this.radioButton3 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.button2 = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            this.legendCheckbox14 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox15 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox16 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox17 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox18 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox19 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox10 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox11 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox12 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox13 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox6 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox7 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox8 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox9 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox5 = new GaltaVan.UI.LegendCheckbox();
            this.legendCheckbox4 = new GaltaVan.UI.LegendCheckbox();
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
            this.plotControl1.PlotMode = GaltaVan.UI.Plots.StandardPlotMode.Limits;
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
            this.Curves.Size = new System.Drawing.Size(562, 92);
            this.Curves.TabIndex = 15;
            this.Curves.TabStop = false;
            this.Curves.Text = "Curves";
            this.Curves.Enter += new System.EventHandler(this.Curves_Enter);
            // 
            // radioButton4
            // 
            this.radioButton4.Location = new System.Drawing.Point(434, 62);
            this.radioButton4.Name = "radioButton4";
            this.radioButton4.Size = new System.Drawing.Size(118, 16);
            this.radioButton4.TabIndex = 27;
            this.radioButton4.Text = "Normalized heat";
            // 
            // radioButton3
            // 
            this.radioButton3.Location = new System.Drawing.Point(434, 30);
            this.radioButton3.Name = "radioButton3";
            this.radioButton3.Size = new System.Drawing.Size(126, 16);
            this.radioButton3.TabIndex = 26;
            this.radioButton3.Text = "Normalized heatflow";
            // 
            // radioButton2
            // 
            this.radioButton2.Location = new System.Drawing.Point(434, 46);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.Size = new System.Drawing.Size(104, 16);
            this.radioButton2.TabIndex = 25;
            this.radioButton2.Text = "Heat";
            // 
            // radioButton1
            // 
            this.radioButton1.Location = new System.Drawing.Point(434, 14);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.Size = new System.Drawing.Size(104, 16);
            this.radioButton1.TabIndex = 24;
            this.radioButton1.Text = "Heatflow";
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(354, 38);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(72, 23);
            this.button2.TabIndex = 23;
            this.button2.Text = "Deselect all";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(354, 12);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(72, 23);
            this.button1.TabIndex = 22;
            this.button1.Text = "Select all";
            // 
            // panel1
            // 
            this.panel1.AutoScroll = true;
            this.panel1.Controls.Add(this.legendCheckbox14);
            this.panel1.Controls.Add(this.legendCheckbox15);
            this.panel1.Controls.Add(this.legendCheckbox16);
            this.panel1.Controls.Add(this.legendCheckbox17);
            this.panel1.Controls.Add(this.legendCheckbox18);
            this.panel1.Controls.Add(this.legendCheckbox19);
            this.panel1.Controls.Add(this.legendCheckbox10);
            this.panel1.Controls.Add(this.legendCheckbox11);
            this.panel1.Controls.Add(this.legendCheckbox12);
            this.panel1.Controls.Add(this.legendCheckbox13);
            this.panel1.Controls.Add(this.legendCheckbox6);
            this.panel1.Controls.Add(this.legendCheckbox7);
            this.panel1.Controls.Add(this.legendCheckbox8);
            this.panel1.Controls.Add(this.legendCheckbox9);
            this.panel1.Controls.Add(this.legendCheckbox5);
            this.panel1.Controls.Add(this.legendCheckbox4);
            this.panel1.Controls.Add(this.legendCheckbox3);
            this.panel1.Controls.Add(this.legendCheckbox2);
            this.panel1.Controls.Add(this.legendCheckbox1);
            this.panel1.Location = new System.Drawing.Point(4, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(344, 78);
            this.panel1.TabIndex = 15;
            // 
            // legendCheckbox14
            // 
            this.legendCheckbox14.Checked = false;
            this.legendCheckbox14.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox14.Location = new System.Drawing.Point(108, 76);
            this.legendCheckbox14.Name = "legendCheckbox14";
            this.legendCheckbox14.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox14.TabIndex = 32;
            this.legendCheckbox14.Text = "Signal, Ch1";
            // 
            // legendCheckbox15
            // 
            this.legendCheckbox15.Checked = false;
            this.legendCheckbox15.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox15.Location = new System.Drawing.Point(108, 94);
            this.legendCheckbox15.Name = "legendCheckbox15";
            this.legendCheckbox15.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox15.TabIndex = 31;
            this.legendCheckbox15.Text = "Signal, Ch1";
            // 
            // legendCheckbox16
            // 
            this.legendCheckbox16.Checked = false;
            this.legendCheckbox16.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox16.Location = new System.Drawing.Point(212, 76);
            this.legendCheckbox16.Name = "legendCheckbox16";
            this.legendCheckbox16.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox16.TabIndex = 30;
            this.legendCheckbox16.Text = "Signal, Ch1";
            // 
            // legendCheckbox17
            // 
            this.legendCheckbox17.Checked = false;
            this.legendCheckbox17.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox17.Location = new System.Drawing.Point(212, 94);
            this.legendCheckbox17.Name = "legendCheckbox17";
            this.legendCheckbox17.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox17.TabIndex = 29;
            this.legendCheckbox17.Text = "Signal, Ch1";
            // 
            // legendCheckbox18
            // 
            this.legendCheckbox18.Checked = false;
            this.legendCheckbox18.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox18.Location = new System.Drawing.Point(8, 76);
            this.legendCheckbox18.Name = "legendCheckbox18";
            this.legendCheckbox18.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox18.TabIndex = 28;
            this.legendCheckbox18.Text = "Signal, Ch1";
            // 
            // legendCheckbox19
            // 
            this.legendCheckbox19.Checked = false;
            this.legendCheckbox19.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox19.Location = new System.Drawing.Point(8, 94);
            this.legendCheckbox19.Name = "legendCheckbox19";
            this.legendCheckbox19.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox19.TabIndex = 27;
            this.legendCheckbox19.Text = "Signal, Ch1";
            // 
            // legendCheckbox10
            // 
            this.legendCheckbox10.Checked = false;
            this.legendCheckbox10.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox10.Location = new System.Drawing.Point(108, 40);
            this.legendCheckbox10.Name = "legendCheckbox10";
            this.legendCheckbox10.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox10.TabIndex = 26;
            this.legendCheckbox10.Text = "Signal, Ch1";
            // 
            // legendCheckbox11
            // 
            this.legendCheckbox11.Checked = false;
            this.legendCheckbox11.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox11.Location = new System.Drawing.Point(108, 58);
            this.legendCheckbox11.Name = "legendCheckbox11";
            this.legendCheckbox11.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox11.TabIndex = 25;
            this.legendCheckbox11.Text = "Signal, Ch1";
            // 
            // legendCheckbox12
            // 
            this.legendCheckbox12.Checked = false;
            this.legendCheckbox12.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox12.Location = new System.Drawing.Point(108, 22);
            this.legendCheckbox12.Name = "legendCheckbox12";
            this.legendCheckbox12.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox12.TabIndex = 24;
            this.legendCheckbox12.Text = "Signal, Ch1";
            // 
            // legendCheckbox13
            // 
            this.legendCheckbox13.Checked = false;
            this.legendCheckbox13.LegendColors = new System.Drawing.Color[] {
                                                                                System.Drawing.Color.Red};
            this.legendCheckbox13.Location = new System.Drawing.Point(108, 4);
            this.legendCheckbox13.Name = "legendCheckbox13";
            this.legendCheckbox13.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox13.TabIndex = 23;
            this.legendCheckbox13.Text = "Signal, Ch1";
            // 
            // legendCheckbox6
            // 
            this.legendCheckbox6.Checked = false;
            this.legendCheckbox6.LegendColors = new System.Drawing.Color[] {
                                                                               System.Drawing.Color.Red};
            this.legendCheckbox6.Location = new System.Drawing.Point(212, 40);
            this.legendCheckbox6.Name = "legendCheckbox6";
            this.legendCheckbox6.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox6.TabIndex = 22;
            this.legendCheckbox6.Text = "Signal, Ch1";
            // 
            // legendCheckbox7
            // 
            this.legendCheckbox7.Checked = false;
            this.legendCheckbox7.LegendColors = new System.Drawing.Color[] {
                                                                               System.Drawing.Color.Red};
            this.legendCheckbox7.Location = new System.Drawing.Point(212, 58);
            this.legendCheckbox7.Name = "legendCheckbox7";
            this.legendCheckbox7.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox7.TabIndex = 21;
            this.legendCheckbox7.Text = "Signal, Ch1";
            // 
            // legendCheckbox8
            // 
            this.legendCheckbox8.Checked = false;
            this.legendCheckbox8.LegendColors = new System.Drawing.Color[] {
                                                                               System.Drawing.Color.Red};
            this.legendCheckbox8.Location = new System.Drawing.Point(212, 22);
            this.legendCheckbox8.Name = "legendCheckbox8";
            this.legendCheckbox8.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox8.TabIndex = 20;
            this.legendCheckbox8.Text = "Signal, Ch1";
            // 
            // legendCheckbox9
            // 
            this.legendCheckbox9.Checked = false;
            this.legendCheckbox9.LegendColors = new System.Drawing.Color[] {
                                                                               System.Drawing.Color.Red};
            this.legendCheckbox9.Location = new System.Drawing.Point(212, 4);
            this.legendCheckbox9.Name = "legendCheckbox9";
            this.legendCheckbox9.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox9.TabIndex = 19;
            this.legendCheckbox9.Text = "Signal, Ch1";
            // 
            // legendCheckbox5
            // 
            this.legendCheckbox5.Checked = false;
            this.legendCheckbox5.LegendColors = new System.Drawing.Color[] {
                                                                               System.Drawing.Color.Red};
            this.legendCheckbox5.Location = new System.Drawing.Point(8, 40);
            this.legendCheckbox5.Name = "legendCheckbox5";
            this.legendCheckbox5.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox5.TabIndex = 18;
            this.legendCheckbox5.Text = "Signal, Ch1";
            // 
            // legendCheckbox4
            // 
            this.legendCheckbox4.Checked = false;
            this.legendCheckbox4.LegendColors = new System.Drawing.Color[] {
                                                                               System.Drawing.Color.Red};
            this.legendCheckbox4.Location = new System.Drawing.Point(8, 58);
            this.legendCheckbox4.Name = "legendCheckbox4";
            this.legendCheckbox4.Size = new System.Drawing.Size(102, 20);
            this.legendCheckbox4.TabIndex = 17;
            this.legendCheckbox4.Text = "Signal, Ch1";
            // 
            // legendCheckbox3
            // 
            this.legendCheckbox3.Checked = false;
            this.legendCheckbox3.LegendColors = new System.Drawing.Color[] {
                                                                               System.Drawing.Color.Red};
            this.legendCheckbox3.Location = new System.Drawing.Point(8, 22);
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
            this.legendCheckbox2.Location = new System.Drawing.Point(212, 32);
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
            this.label1.Font = new System.Drawing.Font("Times New Roman", 11.25F, ( (System.Drawing.FontStyle) ( (System.Drawing.FontStyle.Regular | System.Drawing.FontStyle.Bold) ) ), System.Drawing.GraphicsUnit.Point, ( (System.Byte) ( 0 ) ));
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
            // TableSetForm2
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(578, 488);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.plotControl1);
            this.Controls.Add(this.Curves);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Name = "TableSetForm2";
            this.Text = "TableSetForm2";
            this.Load += new System.EventHandler(this.TableSetForm2_Load);
            this.Curves.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void legendCheckbox10_Click(object sender, System.EventArgs e)
        {
        
        }

        /// <summary>
        /// Runs each time focus moves into the Curves group box.
        /// </summary>
        private void Curves_Enter(object sender, System.EventArgs e)
        {
        
        }

        /// <summary>
        /// Runs once, when the form is loaded before it is first shown.
        /// </summary>
        private void TableSetForm2_Load(object sender, System.EventArgs e)
        {
        
        }
    }

}
