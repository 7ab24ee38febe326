/*
 * Lays out a Windows Forms dialog with two groups of axis controls. The time group holds an
 * autoscaling combo box, start and end date pickers and a range edit. The heat flow group, labeled
 * in watts, holds an autoscaling combo box and min, max and range edits. The constructor only
 * builds these controls through InitializeComponent, so every control starts with its designer
 * default.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

using GaltaVan;
using GaltaVan.Collections;
using GaltaVan.Util;
using GaltaVan.UI.Plots;
using GaltaVan.UI.Plots.Drawing;
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI.Plots {
	/// <summary>
	/// Form that is used to view and change the axis settings in the Plotter.
	/// </summary>
	public class PlotterAxisSettingsForm : Form {
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox comboBox1;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label4;
		/// <summary>
		/// Time-axis start, shown in the custom "MMM dd, yyyy H:mm:ss" format; it sits beside the
		/// "X-min:" label.
		/// </summary>
		private GaltaVan.UI.FormattedDateTimePicker formattedDateTimePicker1;
		/// <summary>
		/// Time-axis end in the same format, beside "X-max:".
		/// </summary>
		private GaltaVan.UI.FormattedDateTimePicker formattedDateTimePicker2;
		/// <summary>
		/// Time range edit, formatted as days, hours, minutes and seconds.
		/// </summary>
		private GaltaVan.UI.FormattedEdit formattedEdit1;
		private System.Windows.Forms.Label label5;
		private System.Windows.Forms.Label label6;
		private System.Windows.Forms.Label label7;
		private System.Windows.Forms.Label label8;
		private System.Windows.Forms.ComboBox comboBox2;
		private System.Windows.Forms.Label label9;
		private System.Windows.Forms.Label label10;
		/// <summary>
		/// Positioned beside "Y-min:", although the field names run 5, 3, 2 from top to bottom.
		/// </summary>
		private GaltaVan.UI.FormattedEdit formattedEdit5;
		/// <summary>
		/// Beside the Y "Range:" label, with the watt unit and a metric prefix enabled.
		/// </summary>
		private GaltaVan.UI.FormattedEdit formattedEdit2;
		/// <summary>
		/// Beside "Y-max:", with the watt unit and prefix like the range edit.
		/// </summary>
		private GaltaVan.UI.FormattedEdit formattedEdit3;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// InitializeComponent must run before any control field is touched, because it creates all
		/// of them.
		/// </summary>
		public PlotterAxisSettingsForm(){
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			// The container is disposed only on explicit disposal, not from the finalizer path.
			if( disposing ){
				if (components != null) {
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
		private void InitializeComponent(){
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.formattedDateTimePicker1 = new GaltaVan.UI.FormattedDateTimePicker();
            this.formattedDateTimePicker2 = new GaltaVan.UI.FormattedDateTimePicker();
            this.formattedEdit1 = new GaltaVan.UI.FormattedEdit();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.formattedEdit5 = new GaltaVan.UI.FormattedEdit();
            this.formattedEdit2 = new GaltaVan.UI.FormattedEdit();
            this.formattedEdit3 = new GaltaVan.UI.FormattedEdit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(6, 8);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(258, 16);
            this.label1.TabIndex = 0;
            this.label1.Text = "Time:";
            // 
            // label2
            // 
            this.label2.Location = new System.Drawing.Point(38, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(74, 16);
            this.label2.TabIndex = 1;
            this.label2.Text = "Autoscaling:";
            // 
            // comboBox1
            // 
            this.comboBox1.Location = new System.Drawing.Point(114, 28);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(150, 21);
            this.comboBox1.TabIndex = 2;
            this.comboBox1.Text = "Max (range fixed)";
            // 
            // label3
            // 
            this.label3.Location = new System.Drawing.Point(40, 56);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(60, 16);
            this.label3.TabIndex = 4;
            this.label3.Text = "X-min:";
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(40, 80);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(60, 16);
            this.label4.TabIndex = 6;
            this.label4.Text = "X-max:";
            // 
            // formattedDateTimePicker1
            // 
            this.formattedDateTimePicker1.CustomFormat = "MMM dd, yyyy H:mm:ss";
            this.formattedDateTimePicker1.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.formattedDateTimePicker1.Location = new System.Drawing.Point(114, 54);
            this.formattedDateTimePicker1.Modified = false;
            this.formattedDateTimePicker1.Name = "formattedDateTimePicker1";
            this.formattedDateTimePicker1.Size = new System.Drawing.Size(150, 20);
            this.formattedDateTimePicker1.TabIndex = 7;
            this.formattedDateTimePicker1.Value = new System.DateTime(2003, 8, 5, 13, 0, 0, 0);
            // 
            // formattedDateTimePicker2
            // 
            this.formattedDateTimePicker2.CustomFormat = "MMM dd, yyyy H:mm:ss";
            this.formattedDateTimePicker2.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this.formattedDateTimePicker2.Location = new System.Drawing.Point(114, 78);
            this.formattedDateTimePicker2.Modified = false;
            this.formattedDateTimePicker2.Name = "formattedDateTimePicker2";
            this.formattedDateTimePicker2.Size = new System.Drawing.Size(150, 20);
            this.formattedDateTimePicker2.TabIndex = 8;
            this.formattedDateTimePicker2.Value = new System.DateTime(2003, 8, 5, 14, 0, 0, 0);
            // 
            // formattedEdit1
            // 
            this.formattedEdit1.Format = "# dd 0h 0m 0s";
            this.formattedEdit1.Location = new System.Drawing.Point(114, 100);
            this.formattedEdit1.Name = "formattedEdit1";
            this.formattedEdit1.ParsePrefix = false;
            this.formattedEdit1.Size = new System.Drawing.Size(148, 20);
            this.formattedEdit1.TabIndex = 9;
            this.formattedEdit1.Undefined = false;
            this.formattedEdit1.Value = 360000D;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(40, 104);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(52, 16);
            this.label5.TabIndex = 10;
            this.label5.Text = "Range:";
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(42, 226);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(52, 16);
            this.label6.TabIndex = 19;
            this.label6.Text = "Range:";
            // 
            // label7
            // 
            this.label7.Location = new System.Drawing.Point(42, 202);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(60, 16);
            this.label7.TabIndex = 15;
            this.label7.Text = "Y-max:";
            // 
            // label8
            // 
            this.label8.Location = new System.Drawing.Point(42, 178);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(60, 16);
            this.label8.TabIndex = 14;
            this.label8.Text = "Y-min:";
            // 
            // comboBox2
            // 
            this.comboBox2.Location = new System.Drawing.Point(116, 150);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new System.Drawing.Size(150, 21);
            this.comboBox2.TabIndex = 13;
            this.comboBox2.Text = "Max (min fixed)";
            // 
            // label9
            // 
            this.label9.Location = new System.Drawing.Point(40, 154);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(74, 16);
            this.label9.TabIndex = 12;
            this.label9.Text = "Autoscaling:";
            // 
            // label10
            // 
            this.label10.Location = new System.Drawing.Point(8, 130);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(258, 16);
            this.label10.TabIndex = 11;
            this.label10.Text = "Heatflow (W)";
            // 
            // formattedEdit5
            // 
            this.formattedEdit5.Format = "#.###";
            this.formattedEdit5.Location = new System.Drawing.Point(116, 176);
            this.formattedEdit5.Name = "formattedEdit5";
            this.formattedEdit5.Size = new System.Drawing.Size(148, 20);
            // 
            // formattedEdit2
            // 
            this.formattedEdit2.Format = "#.###";
            this.formattedEdit2.Location = new System.Drawing.Point(116, 224);
            this.formattedEdit2.Name = "formattedEdit2";
            this.formattedEdit2.Size = new System.Drawing.Size(148, 20);
            this.formattedEdit2.TabIndex = 23;
            this.formattedEdit2.Undefined = false;
            this.formattedEdit2.UsePrefix = true;
            this.formattedEdit2.Value = 9.9E-05D;
            this.formattedEdit2.WantedUnit = "W";
            // 
            // formattedEdit3
            // 
            this.formattedEdit3.Format = "#.###";
            this.formattedEdit3.Location = new System.Drawing.Point(116, 200);
            this.formattedEdit3.Name = "formattedEdit3";
            this.formattedEdit3.Size = new System.Drawing.Size(148, 20);
            this.formattedEdit3.TabIndex = 24;
            this.formattedEdit3.Undefined = false;
            this.formattedEdit3.UsePrefix = true;
            this.formattedEdit3.Value = 0.0001D;
            this.formattedEdit3.WantedUnit = "W";
            // 
            // PlotterAxisSettingsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(566, 286);
            this.Controls.Add(this.formattedEdit3);
            this.Controls.Add(this.formattedEdit2);
            this.Controls.Add(this.formattedEdit5);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.comboBox2);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.formattedEdit1);
            this.Controls.Add(this.formattedDateTimePicker2);
            this.Controls.Add(this.formattedDateTimePicker1);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Name = "PlotterAxisSettingsForm";
            this.Text = "PlotterAxisSettingsForm";
            this.ResumeLayout(false);

        }
		#endregion
	}
}
