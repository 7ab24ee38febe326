namespace GaltaVan.LabAssistant.UI.Plots
{
    public class InteractiveIntegrateForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private GaltaVan.UI.Layouts.GridFlowLayout gridFlowLayout;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel3;
        internal System.Windows.Forms.Label msgLabel;
        internal System.Windows.Forms.Label plotLabel;
        internal GaltaVan.UI.RichTextLabel integralLabel;
        internal System.Windows.Forms.Button buttonAddToTable;
        private System.ComponentModel.Container components = null;

        public InteractiveIntegrateForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }
        #region InitializeComponent

        private void InitializeComponent()
        {
            this.gridFlowLayout = new GaltaVan.UI.Layouts.GridFlowLayout();
            this.panel1 = new System.Windows.Forms.Panel();
            this.integralLabel = new GaltaVan.UI.RichTextLabel();
            this.panel3 = new System.Windows.Forms.Panel();
            this.msgLabel = new System.Windows.Forms.Label();
            this.plotLabel = new System.Windows.Forms.Label();
            this.buttonAddToTable = new System.Windows.Forms.Button();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // gridFlowLayout
            // 
            this.gridFlowLayout.AutoResizeTarget = GaltaVan.UI.AutoResize.TRIM_AND_GROW;
            this.gridFlowLayout.BottomMargin = 2;
            this.gridFlowLayout.Columns = new GaltaVan.UI.Layouts.GridColumn[0];
            this.gridFlowLayout.FillColumns = false;
            this.gridFlowLayout.FillRows = true;
            this.gridFlowLayout.FixedHeight = false;
            this.gridFlowLayout.FixedWidth = false;
            this.gridFlowLayout.FlowDirection = GaltaVan.UI.FlowDirection.HORIZONTAL;
            this.gridFlowLayout.HorizontalAlignment = System.Windows.Forms.HorizontalAlignment.Left;
            this.gridFlowLayout.HorizontalGap = 4;
            this.gridFlowLayout.HorizontalMargin = 8;
            this.gridFlowLayout.MaxColumns = 1;
            this.gridFlowLayout.MaxRows = 0;
            this.gridFlowLayout.MinColumns = 2;
            this.gridFlowLayout.MinRows = 1;
            this.gridFlowLayout.Rows = new GaltaVan.UI.Layouts.GridRow[] {
        new GaltaVan.UI.Layouts.GridRow(GaltaVan.UI.VerticalAlignment.CENTER, true)};
            this.gridFlowLayout.Target = null;
            this.gridFlowLayout.TopMargin = 2;
            this.gridFlowLayout.TrimChildren = true;
            this.gridFlowLayout.VerticalAlignment = GaltaVan.UI.VerticalAlignment.TOP;
            this.gridFlowLayout.VerticalGap = 1;
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.buttonAddToTable);
            this.panel1.Controls.Add(this.integralLabel);
            this.panel1.Controls.Add(this.panel3);
            this.panel1.Controls.Add(this.msgLabel);
            this.panel1.Controls.Add(this.plotLabel);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(174, 124);
            this.panel1.TabIndex = 1;
            this.panel1.Text = "panel1";
            this.panel1.Paint += new System.Windows.Forms.PaintEventHandler(this.panel1_Paint);
            // 
            // integralLabel
            // 
            this.integralLabel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.integralLabel.HorizontalVisible = GaltaVan.UI.ScrollBarVisible.NEVER;
            this.integralLabel.Location = new System.Drawing.Point(6, 68);
            this.integralLabel.Name = "integralLabel";
            this.integralLabel.Size = new System.Drawing.Size(116, 23);
            this.integralLabel.TabIndex = 10;
            this.integralLabel.VerticalVisible = GaltaVan.UI.ScrollBarVisible.NEVER;
            // 
            // panel3
            // 
            this.panel3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel3.Location = new System.Drawing.Point(-17, 58);
            this.panel3.Name = "panel3";
            this.panel3.Size = new System.Drawing.Size(239, 1);
            this.panel3.TabIndex = 9;
            this.panel3.Text = "panel3";
            // 
            // msgLabel
            // 
            this.msgLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.msgLabel.Location = new System.Drawing.Point(6, 24);
            this.msgLabel.Name = "msgLabel";
            this.msgLabel.Size = new System.Drawing.Size(160, 34);
            this.msgLabel.TabIndex = 8;
            this.msgLabel.Text = "Integration done, mark range of new integral";
            // 
            // plotLabel
            // 
            this.plotLabel.Location = new System.Drawing.Point(4, 4);
            this.plotLabel.Name = "plotLabel";
            this.plotLabel.Size = new System.Drawing.Size(136, 15);
            this.plotLabel.TabIndex = 4;
            this.plotLabel.Text = "<No plot>";
            this.plotLabel.UseMnemonic = false;
            // 
            // buttonAddToTable
            // 
            this.buttonAddToTable.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonAddToTable.Location = new System.Drawing.Point(86, 97);
            this.buttonAddToTable.Name = "buttonAddToTable";
            this.buttonAddToTable.Size = new System.Drawing.Size(83, 21);
            this.buttonAddToTable.TabIndex = 12;
            this.buttonAddToTable.Text = "Add to table...";
            this.buttonAddToTable.UseVisualStyleBackColor = true;
            this.buttonAddToTable.Click += new System.EventHandler(this.buttonAddToTable_Click);
            // 
            // InteractiveIntegrateForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.SystemColors.Info;
            this.ClientSize = new System.Drawing.Size(174, 124);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InteractiveIntegrateForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "InteractiveIntegrateForm";
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private void panel1_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
        {
        
        }

        private void buttonAddToTable_Click(object sender, System.EventArgs e)
        {
        }
    }
}
