namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
    partial class ManageHeatflowCalibrationsForm
    {
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.Button buttonRemove;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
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
            this.listViewHeatflowPoints = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.buttonRemove = new System.Windows.Forms.Button();
            this.bnReliableCalibration = new System.Windows.Forms.Button();
            this.labelReliablePreview = new System.Windows.Forms.Label();
            this.bnBoldCalibration = new System.Windows.Forms.Button();
            this.labelBoldPreview = new System.Windows.Forms.Label();
            this.bnSameAndAdd = new System.Windows.Forms.Button();
            this.bnRestoreCooler = new System.Windows.Forms.Button();
            this.bnRestoreAbsoluteBath = new System.Windows.Forms.Button();
            this.columnHeader7 = new System.Windows.Forms.ColumnHeader();
            this.SuspendLayout();
            // 
            // listViewHeatflowPoints
            // 
            this.listViewHeatflowPoints.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4,
            this.columnHeader5,
            this.columnHeader6,
            this.columnHeader7});
            this.listViewHeatflowPoints.FullRowSelect = true;
            this.listViewHeatflowPoints.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            new System.Windows.Forms.ListViewItem(new string[] {
                        "25",
                        ".93"}, -1, System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)))),
            new System.Windows.Forms.ListViewItem(new string[] {
                        "150"}, -1, System.Drawing.SystemColors.WindowText, System.Drawing.SystemColors.Window, new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0))))});
            this.listViewHeatflowPoints.Location = new System.Drawing.Point(6, 12);
            this.listViewHeatflowPoints.Name = "listViewHeatflowPoints";
            this.listViewHeatflowPoints.Size = new System.Drawing.Size(494, 200);
            this.listViewHeatflowPoints.TabIndex = 0;
            this.listViewHeatflowPoints.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Temperature";
            this.columnHeader1.Width = 90;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "dT/dt";
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "daFine";
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "daPeltier";
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "daFan";
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "daAdditional";
            this.columnHeader6.Width = 80;
            // 
            // buttonRemove
            // 
            this.buttonRemove.Location = new System.Drawing.Point(514, 106);
            this.buttonRemove.Name = "buttonRemove";
            this.buttonRemove.TabIndex = 1;
            this.buttonRemove.Text = "Remove";
            this.buttonRemove.Click += new System.EventHandler(this.buttonRemove_Click);
            // 
            // bnReliableCalibration
            // 
            this.bnReliableCalibration.Location = new System.Drawing.Point(12, 262);
            this.bnReliableCalibration.Name = "bnReliableCalibration";
            this.bnReliableCalibration.Size = new System.Drawing.Size(154, 23);
            this.bnReliableCalibration.TabIndex = 2;
            this.bnReliableCalibration.Text = "Perform reliable calibration";
            this.bnReliableCalibration.Click += new System.EventHandler(this.bnReliableCalibration_Click);
            // 
            // labelReliablePreview
            // 
            this.labelReliablePreview.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelReliablePreview.Location = new System.Drawing.Point(184, 266);
            this.labelReliablePreview.Name = "labelReliablePreview";
            this.labelReliablePreview.Size = new System.Drawing.Size(392, 34);
            this.labelReliablePreview.TabIndex = 3;
            this.labelReliablePreview.Text = "label1";
            // 
            // bnBoldCalibration
            // 
            this.bnBoldCalibration.Location = new System.Drawing.Point(12, 306);
            this.bnBoldCalibration.Name = "bnBoldCalibration";
            this.bnBoldCalibration.Size = new System.Drawing.Size(154, 23);
            this.bnBoldCalibration.TabIndex = 4;
            this.bnBoldCalibration.Text = "Perform full calibration";
            this.bnBoldCalibration.Click += new System.EventHandler(this.bnBoldCalibration_Click);
            // 
            // labelBoldPreview
            // 
            this.labelBoldPreview.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelBoldPreview.Location = new System.Drawing.Point(184, 310);
            this.labelBoldPreview.Name = "labelBoldPreview";
            this.labelBoldPreview.Size = new System.Drawing.Size(392, 34);
            this.labelBoldPreview.TabIndex = 5;
            this.labelBoldPreview.Text = "label2";
            // 
            // bnSameAndAdd
            // 
            this.bnSameAndAdd.Location = new System.Drawing.Point(12, 220);
            this.bnSameAndAdd.Name = "bnSameAndAdd";
            this.bnSameAndAdd.Size = new System.Drawing.Size(128, 23);
            this.bnSameAndAdd.TabIndex = 6;
            this.bnSameAndAdd.Text = "Sample and add state";
            this.bnSameAndAdd.Click += new System.EventHandler(this.bnSameAndAdd_Click);
            // 
            // bnRestoreCooler
            // 
            this.bnRestoreCooler.Location = new System.Drawing.Point(12, 350);
            this.bnRestoreCooler.Name = "bnRestoreCooler";
            this.bnRestoreCooler.Size = new System.Drawing.Size(236, 23);
            this.bnRestoreCooler.TabIndex = 7;
            this.bnRestoreCooler.Text = "Restore default cooler parameters";
            this.bnRestoreCooler.Click += new System.EventHandler(this.bnRestoreCooler_Click);
            // 
            // bnRestoreAbsoluteBath
            // 
            this.bnRestoreAbsoluteBath.Location = new System.Drawing.Point(12, 382);
            this.bnRestoreAbsoluteBath.Name = "bnRestoreAbsoluteBath";
            this.bnRestoreAbsoluteBath.Size = new System.Drawing.Size(236, 23);
            this.bnRestoreAbsoluteBath.TabIndex = 8;
            this.bnRestoreAbsoluteBath.Text = "Restore absolute bath regulator parameters";
            this.bnRestoreAbsoluteBath.Click += new System.EventHandler(this.bnRestoreAbsoluteBath_Click);
            // 
            // columnHeader7
            // 
            this.columnHeader7.Text = "Prethermostat";
            this.columnHeader7.Width = 80;
            // 
            // ManageHeatflowCalibrationsForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(604, 420);
            this.Controls.Add(this.bnRestoreAbsoluteBath);
            this.Controls.Add(this.bnRestoreCooler);
            this.Controls.Add(this.bnSameAndAdd);
            this.Controls.Add(this.labelBoldPreview);
            this.Controls.Add(this.bnBoldCalibration);
            this.Controls.Add(this.labelReliablePreview);
            this.Controls.Add(this.bnReliableCalibration);
            this.Controls.Add(this.buttonRemove);
            this.Controls.Add(this.listViewHeatflowPoints);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ManageHeatflowCalibrationsForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Platinum Calibration Points";
            this.ResumeLayout(false);

        }
        #endregion

        private System.Windows.Forms.ListView listViewHeatflowPoints;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private System.Windows.Forms.ColumnHeader columnHeader5;
        private System.Windows.Forms.ColumnHeader columnHeader6;
        private System.Windows.Forms.Button bnSameAndAdd;
        private System.Windows.Forms.Button bnReliableCalibration;
        private System.Windows.Forms.Button bnBoldCalibration;
        private System.Windows.Forms.Label labelReliablePreview;
        private System.Windows.Forms.Label labelBoldPreview;
        private System.Windows.Forms.Button bnRestoreCooler;
        private System.Windows.Forms.Button bnRestoreAbsoluteBath;
        private System.Windows.Forms.ColumnHeader columnHeader7;
    }
}
