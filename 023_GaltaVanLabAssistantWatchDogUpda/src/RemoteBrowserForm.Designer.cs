namespace GaltaVan.LabAssistant.WatchDog.Updater {
    partial class RemoteBrowserForm {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            if( disposing ) {
                timer.Enabled = false;

                if (m_activeSystemUpdater != null) {
                    m_activeSystemUpdater.Disconnect();
                    m_activeSystemUpdater = null;
                }
            }

            if( disposing && ( components != null ) ) {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            this.gridBrowser = new DevExpress.XtraGrid.GridControl();
            this.gridViewBrowser = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.columnName = new DevExpress.XtraGrid.Columns.GridColumn();
            this.columnSize = new DevExpress.XtraGrid.Columns.GridColumn();
            this.columnType = new DevExpress.XtraGrid.Columns.GridColumn();
            this.columnDate = new DevExpress.XtraGrid.Columns.GridColumn();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.editPath = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonUp = new System.Windows.Forms.Button();
            this.labelCurrentPath = new System.Windows.Forms.Label();
            this.timer = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.gridBrowser)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewBrowser)).BeginInit();
            this.SuspendLayout();
            // 
            // gridBrowser
            // 
            this.gridBrowser.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.gridBrowser.EmbeddedNavigator.Name = "";
            this.gridBrowser.Location = new System.Drawing.Point(12, 36);
            this.gridBrowser.MainView = this.gridViewBrowser;
            this.gridBrowser.Name = "gridBrowser";
            this.gridBrowser.Size = new System.Drawing.Size(448, 303);
            this.gridBrowser.TabIndex = 0;
            this.gridBrowser.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridViewBrowser});
            this.gridBrowser.DoubleClick += new System.EventHandler(this.gridBrowser_DoubleClick);
            // 
            // gridViewBrowser
            // 
            this.gridViewBrowser.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.columnName,
            this.columnSize,
            this.columnType,
            this.columnDate});
            this.gridViewBrowser.GridControl = this.gridBrowser;
            this.gridViewBrowser.Name = "gridViewBrowser";
            this.gridViewBrowser.OptionsView.ShowGroupPanel = false;
            this.gridViewBrowser.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.gridViewBrowser_FocusedRowChanged);
            this.gridViewBrowser.DoubleClick += new System.EventHandler(this.gridView1_DoubleClick);
            // 
            // columnName
            // 
            this.columnName.Caption = "Name";
            this.columnName.FieldName = "Name";
            this.columnName.Name = "columnName";
            this.columnName.OptionsColumn.AllowEdit = false;
            this.columnName.OptionsColumn.AllowFocus = false;
            this.columnName.OptionsColumn.ReadOnly = true;
            this.columnName.UnboundType = DevExpress.Data.UnboundColumnType.String;
            this.columnName.Visible = true;
            this.columnName.VisibleIndex = 0;
            this.columnName.Width = 195;
            // 
            // columnSize
            // 
            this.columnSize.Caption = "Size";
            this.columnSize.FieldName = "SizeStr";
            this.columnSize.Name = "columnSize";
            this.columnSize.OptionsColumn.AllowEdit = false;
            this.columnSize.OptionsColumn.AllowFocus = false;
            this.columnSize.OptionsColumn.ReadOnly = true;
            this.columnSize.UnboundType = DevExpress.Data.UnboundColumnType.String;
            this.columnSize.Visible = true;
            this.columnSize.VisibleIndex = 1;
            this.columnSize.Width = 98;
            // 
            // columnType
            // 
            this.columnType.Caption = "Type";
            this.columnType.FieldName = "TypeStr";
            this.columnType.Name = "columnType";
            this.columnType.OptionsColumn.AllowEdit = false;
            this.columnType.OptionsColumn.AllowFocus = false;
            this.columnType.OptionsColumn.ReadOnly = true;
            this.columnType.UnboundType = DevExpress.Data.UnboundColumnType.String;
            this.columnType.Visible = true;
            this.columnType.VisibleIndex = 2;
            this.columnType.Width = 53;
            // 
            // columnDate
            // 
            this.columnDate.Caption = "Date";
            this.columnDate.FieldName = "DateStr";
            this.columnDate.Name = "columnDate";
            this.columnDate.OptionsColumn.AllowEdit = false;
            this.columnDate.OptionsColumn.AllowFocus = false;
            this.columnDate.OptionsColumn.ReadOnly = true;
            this.columnDate.UnboundType = DevExpress.Data.UnboundColumnType.String;
            this.columnDate.Visible = true;
            this.columnDate.VisibleIndex = 3;
            this.columnDate.Width = 81;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(385, 345);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(385, 374);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // editPath
            // 
            this.editPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.editPath.Location = new System.Drawing.Point(80, 346);
            this.editPath.Name = "editPath";
            this.editPath.Size = new System.Drawing.Size(299, 20);
            this.editPath.TabIndex = 3;
            // 
            // label1
            // 
            this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 350);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(56, 13);
            this.label1.TabIndex = 4;
            this.label1.Text = "File name:";
            // 
            // buttonUp
            // 
            this.buttonUp.Location = new System.Drawing.Point(12, 7);
            this.buttonUp.Name = "buttonUp";
            this.buttonUp.Size = new System.Drawing.Size(75, 23);
            this.buttonUp.TabIndex = 5;
            this.buttonUp.Text = "Up";
            this.buttonUp.UseVisualStyleBackColor = true;
            this.buttonUp.Click += new System.EventHandler(this.buttonUp_Click);
            // 
            // labelCurrentPath
            // 
            this.labelCurrentPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.labelCurrentPath.Location = new System.Drawing.Point(93, 12);
            this.labelCurrentPath.Name = "labelCurrentPath";
            this.labelCurrentPath.Size = new System.Drawing.Size(367, 18);
            this.labelCurrentPath.TabIndex = 6;
            this.labelCurrentPath.Text = "label2";
            // 
            // timer
            // 
            this.timer.Tick += new System.EventHandler(this.timer_Tick);
            // 
            // RemoteBrowserForm
            // 
            this.AcceptButton = this.buttonOK;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(472, 406);
            this.Controls.Add(this.labelCurrentPath);
            this.Controls.Add(this.buttonUp);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.editPath);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.gridBrowser);
            this.MinimizeBox = false;
            this.Name = "RemoteBrowserForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Remote Browser";
            ((System.ComponentModel.ISupportInitialize)(this.gridBrowser)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridViewBrowser)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private DevExpress.XtraGrid.GridControl gridBrowser;
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewBrowser;
        private DevExpress.XtraGrid.Columns.GridColumn columnName;
        private DevExpress.XtraGrid.Columns.GridColumn columnSize;
        private DevExpress.XtraGrid.Columns.GridColumn columnType;
        private DevExpress.XtraGrid.Columns.GridColumn columnDate;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.TextBox editPath;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonUp;
        private System.Windows.Forms.Label labelCurrentPath;
        private System.Windows.Forms.Timer timer;
    }
}
