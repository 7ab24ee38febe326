namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
    partial class MultiCalConfigurationForm
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            System.Windows.Forms.ListViewGroup listViewGroup1 = new System.Windows.Forms.ListViewGroup("Unit 210", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup2 = new System.Windows.Forms.ListViewGroup("Unit 211", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewGroup listViewGroup3 = new System.Windows.Forms.ListViewGroup("Unit 212", System.Windows.Forms.HorizontalAlignment.Left);
            System.Windows.Forms.ListViewItem listViewItem1 = new System.Windows.Forms.ListViewItem(new string[] { "AD 1", "AD 1" }, -1);
            System.Windows.Forms.ListViewItem listViewItem2 = new System.Windows.Forms.ListViewItem(new string[] { "AD 2", "AD 2" }, -1);
            System.Windows.Forms.ListViewItem listViewItem3 = new System.Windows.Forms.ListViewItem(new string[] { "AD 3", "AD 3" }, -1);
            System.Windows.Forms.ListViewItem listViewItem4 = new System.Windows.Forms.ListViewItem("AD 4");
            System.Windows.Forms.ListViewItem listViewItem5 = new System.Windows.Forms.ListViewItem("AD 5");
            System.Windows.Forms.ListViewItem listViewItem6 = new System.Windows.Forms.ListViewItem("AD 6");
            System.Windows.Forms.ListViewItem listViewItem7 = new System.Windows.Forms.ListViewItem("AD 7");
            System.Windows.Forms.ListViewItem listViewItem8 = new System.Windows.Forms.ListViewItem("AD 8");
            System.Windows.Forms.ListViewItem listViewItem9 = new System.Windows.Forms.ListViewItem("AD 9");
            System.Windows.Forms.ListViewItem listViewItem10 = new System.Windows.Forms.ListViewItem("AD 10");
            System.Windows.Forms.ListViewItem listViewItem11 = new System.Windows.Forms.ListViewItem("AD 11");
            System.Windows.Forms.ListViewItem listViewItem12 = new System.Windows.Forms.ListViewItem("AD 12");
            System.Windows.Forms.ListViewItem listViewItem13 = new System.Windows.Forms.ListViewItem("AD 1");
            System.Windows.Forms.ListViewItem listViewItem14 = new System.Windows.Forms.ListViewItem("AD 2");
            System.Windows.Forms.ListViewItem listViewItem15 = new System.Windows.Forms.ListViewItem(new string[] { "1", "210", "1" }, -1);
            System.Windows.Forms.ListViewItem listViewItem16 = new System.Windows.Forms.ListViewItem(new string[] { "2", "210", "2" }, -1);
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOK = new System.Windows.Forms.Button();
            this.listAvailableADs = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.tabDevices = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.listViewTest = new System.Windows.Forms.ListView();
            this.columnCalorimeter = new System.Windows.Forms.ColumnHeader();
            this.columnSN = new System.Windows.Forms.ColumnHeader();
            this.columnAD = new System.Windows.Forms.ColumnHeader();
            this.button2 = new System.Windows.Forms.Button();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.buttonAddDevice = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonAutoconfigure = new System.Windows.Forms.Button();
            this.tabDevices.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Location = new System.Drawing.Point(549, 403);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 0;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Location = new System.Drawing.Point(468, 403);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(75, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.UseVisualStyleBackColor = true;
            // 
            // listAvailableADs
            // 
            this.listAvailableADs.AllowDrop = true;
            this.listAvailableADs.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1});
            this.listAvailableADs.FullRowSelect = true;
            listViewGroup1.Header = "Unit 210";
            listViewGroup1.Name = "group210";
            listViewGroup2.Header = "Unit 211";
            listViewGroup2.Name = "group211";
            listViewGroup3.Header = "Unit 212";
            listViewGroup3.Name = "group212";
            this.listAvailableADs.Groups.AddRange(new System.Windows.Forms.ListViewGroup[] {
            listViewGroup1,
            listViewGroup2,
            listViewGroup3});
            this.listAvailableADs.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.None;
            listViewItem1.Group = listViewGroup1;
            listViewItem2.Group = listViewGroup1;
            listViewItem3.Group = listViewGroup1;
            listViewItem4.Group = listViewGroup1;
            listViewItem5.Group = listViewGroup1;
            listViewItem6.Group = listViewGroup1;
            listViewItem7.Group = listViewGroup1;
            listViewItem8.Group = listViewGroup1;
            listViewItem9.Group = listViewGroup1;
            listViewItem10.Group = listViewGroup1;
            listViewItem11.Group = listViewGroup1;
            listViewItem12.Group = listViewGroup1;
            listViewItem13.Group = listViewGroup2;
            listViewItem14.Group = listViewGroup2;
            this.listAvailableADs.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem1,
            listViewItem2,
            listViewItem3,
            listViewItem4,
            listViewItem5,
            listViewItem6,
            listViewItem7,
            listViewItem8,
            listViewItem9,
            listViewItem10,
            listViewItem11,
            listViewItem12,
            listViewItem13,
            listViewItem14});
            this.listAvailableADs.Location = new System.Drawing.Point(12, 12);
            this.listAvailableADs.Name = "listAvailableADs";
            this.listAvailableADs.Size = new System.Drawing.Size(171, 381);
            this.listAvailableADs.TabIndex = 2;
            this.listAvailableADs.UseCompatibleStateImageBehavior = false;
            this.listAvailableADs.View = System.Windows.Forms.View.Details;
            this.listAvailableADs.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this.listAvailableUnits_QueryContinueDrag);
            this.listAvailableADs.DragEnter += new System.Windows.Forms.DragEventHandler(this.listAvailableUnits_DragEnter);
            this.listAvailableADs.DragDrop += new System.Windows.Forms.DragEventHandler(this.listAvailableUnits_DragDrop);
            this.listAvailableADs.DragOver += new System.Windows.Forms.DragEventHandler(this.listAvailableUnits_DragOver);
            this.listAvailableADs.DragLeave += new System.EventHandler(this.listAvailableUnits_DragLeave);
            this.listAvailableADs.GiveFeedback += new System.Windows.Forms.GiveFeedbackEventHandler(this.listAvailableUnits_GiveFeedback);
            this.listAvailableADs.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this.listAvailableUnits_ItemDrag);
            this.listAvailableADs.Click += new System.EventHandler(this.listAvailableADs_Click);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "AD";
            this.columnHeader1.Width = 150;
            // 
            // tabDevices
            // 
            this.tabDevices.Controls.Add(this.tabPage1);
            this.tabDevices.Controls.Add(this.tabPage2);
            this.tabDevices.Location = new System.Drawing.Point(314, 12);
            this.tabDevices.Name = "tabDevices";
            this.tabDevices.SelectedIndex = 0;
            this.tabDevices.Size = new System.Drawing.Size(310, 349);
            this.tabDevices.TabIndex = 3;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.listViewTest);
            this.tabPage1.Controls.Add(this.button2);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(302, 323);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Device 314";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // listViewTest
            // 
            this.listViewTest.AllowDrop = true;
            this.listViewTest.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnCalorimeter,
            this.columnSN,
            this.columnAD});
            this.listViewTest.FullRowSelect = true;
            this.listViewTest.Items.AddRange(new System.Windows.Forms.ListViewItem[] {
            listViewItem15,
            listViewItem16});
            this.listViewTest.Location = new System.Drawing.Point(6, 35);
            this.listViewTest.Name = "listViewTest";
            this.listViewTest.Size = new System.Drawing.Size(296, 282);
            this.listViewTest.TabIndex = 1;
            this.listViewTest.UseCompatibleStateImageBehavior = false;
            this.listViewTest.View = System.Windows.Forms.View.Details;
            this.listViewTest.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this.listViewTest_QueryContinueDrag);
            this.listViewTest.DragEnter += new System.Windows.Forms.DragEventHandler(this.listViewTest_DragEnter);
            this.listViewTest.DragDrop += new System.Windows.Forms.DragEventHandler(this.listViewTest_DragDrop);
            this.listViewTest.DragOver += new System.Windows.Forms.DragEventHandler(this.listViewTest_DragOver);
            this.listViewTest.DragLeave += new System.EventHandler(this.listViewTest_DragLeave);
            this.listViewTest.GiveFeedback += new System.Windows.Forms.GiveFeedbackEventHandler(this.listViewTest_GiveFeedback);
            // 
            // columnCalorimeter
            // 
            this.columnCalorimeter.Text = "Calorimeter";
            this.columnCalorimeter.Width = 78;
            // 
            // columnSN
            // 
            this.columnSN.Text = "Unit SN";
            // 
            // columnAD
            // 
            this.columnAD.Text = "AD";
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(6, 6);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(103, 23);
            this.button2.TabIndex = 0;
            this.button2.Text = "Remove device...";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // tabPage2
            // 
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage2.Size = new System.Drawing.Size(302, 323);
            this.tabPage2.TabIndex = 1;
            this.tabPage2.Text = "Device 315";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // buttonAddDevice
            // 
            this.buttonAddDevice.Location = new System.Drawing.Point(314, 370);
            this.buttonAddDevice.Name = "buttonAddDevice";
            this.buttonAddDevice.Size = new System.Drawing.Size(93, 23);
            this.buttonAddDevice.TabIndex = 4;
            this.buttonAddDevice.Text = "Add device...";
            this.buttonAddDevice.UseVisualStyleBackColor = true;
            this.buttonAddDevice.Click += new System.EventHandler(this.buttonAddDevice_Click);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(189, 69);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(119, 107);
            this.label1.TabIndex = 5;
            this.label1.Text = "Create association by dragging the lines representing the AD converters to the appropriate device and calorimeter slot.";
            // 
            // buttonAutoconfigure
            // 
            this.buttonAutoconfigure.Location = new System.Drawing.Point(314, 403);
            this.buttonAutoconfigure.Name = "buttonAutoconfigure";
            this.buttonAutoconfigure.Size = new System.Drawing.Size(93, 23);
            this.buttonAutoconfigure.TabIndex = 6;
            this.buttonAutoconfigure.Text = "Autoconfigure...";
            this.buttonAutoconfigure.UseVisualStyleBackColor = true;
            this.buttonAutoconfigure.Click += new System.EventHandler(this.buttonAutoconfigure_Click);
            // 
            // MultiCalConfigurationForm
            // 
            this.AcceptButton = this.buttonOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(636, 438);
            this.Controls.Add(this.buttonAutoconfigure);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonAddDevice);
            this.Controls.Add(this.tabDevices);
            this.Controls.Add(this.listAvailableADs);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.buttonCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MultiCalConfigurationForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Minicalorimeter Configuration";
            this.tabDevices.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.ListView listAvailableADs;
        private System.Windows.Forms.TabControl tabDevices;
        private System.Windows.Forms.TabPage tabPage1;
        private System.Windows.Forms.TabPage tabPage2;
        private System.Windows.Forms.Button buttonAddDevice;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ListView listViewTest;
        private System.Windows.Forms.ColumnHeader columnSN;
        private System.Windows.Forms.ColumnHeader columnAD;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ColumnHeader columnCalorimeter;
        private System.Windows.Forms.Button buttonAutoconfigure;
    }
}
