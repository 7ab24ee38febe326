namespace GaltaVan.LabAssistant.AppBase
{
    partial class PickSourceColumnControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelSourceColumn = new System.Windows.Forms.Panel();
            this.comboBoxColumn = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.radioResults = new System.Windows.Forms.RadioButton();
            this.radioExperiment = new System.Windows.Forms.RadioButton();
            this.radioDevice = new System.Windows.Forms.RadioButton();
            this.comboBoxResultsFiles = new System.Windows.Forms.ComboBox();
            this.buttonBrowseResults = new System.Windows.Forms.Button();
            this.comboBoxExperiments = new System.Windows.Forms.ComboBox();
            this.comboBoxDevices = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.comboBoxTable = new System.Windows.Forms.ComboBox();
            this.panelSourceColumnPair = new System.Windows.Forms.Panel();
            this.comboBoxPairDataColumn = new System.Windows.Forms.ComboBox();
            this.comboBoxPairCoordColumn = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.checkBoxSubtractBaseline = new System.Windows.Forms.CheckBox();
            this.panelSourceColumn.SuspendLayout();
            this.panelSourceColumnPair.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelSourceColumn
            // 
            this.panelSourceColumn.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelSourceColumn.Controls.Add(this.comboBoxColumn);
            this.panelSourceColumn.Controls.Add(this.label5);
            this.panelSourceColumn.Location = new System.Drawing.Point(0, 146);
            this.panelSourceColumn.Name = "panelSourceColumn";
            this.panelSourceColumn.Size = new System.Drawing.Size(556, 58);
            this.panelSourceColumn.TabIndex = 25;
            // 
            // comboBoxColumn
            // 
            this.comboBoxColumn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxColumn.FormattingEnabled = true;
            this.comboBoxColumn.Location = new System.Drawing.Point(136, 13);
            this.comboBoxColumn.Name = "comboBoxColumn";
            this.comboBoxColumn.Size = new System.Drawing.Size(201, 21);
            this.comboBoxColumn.TabIndex = 3;
            this.comboBoxColumn.SelectedIndexChanged += new System.EventHandler(this.comboBoxColumn_SelectedIndexChanged);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 16);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(45, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Column:";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(41, 13);
            this.label1.TabIndex = 14;
            this.label1.Text = "Source";
            // 
            // radioResults
            // 
            this.radioResults.AutoSize = true;
            this.radioResults.Checked = true;
            this.radioResults.Location = new System.Drawing.Point(40, 35);
            this.radioResults.Name = "radioResults";
            this.radioResults.Size = new System.Drawing.Size(76, 17);
            this.radioResults.TabIndex = 15;
            this.radioResults.TabStop = true;
            this.radioResults.Text = "Results file";
            this.radioResults.UseVisualStyleBackColor = true;
            this.radioResults.CheckedChanged += new System.EventHandler(this.sourceRadio_CheckedChanged);
            // 
            // radioExperiment
            // 
            this.radioExperiment.AutoSize = true;
            this.radioExperiment.Location = new System.Drawing.Point(40, 62);
            this.radioExperiment.Name = "radioExperiment";
            this.radioExperiment.Size = new System.Drawing.Size(77, 17);
            this.radioExperiment.TabIndex = 16;
            this.radioExperiment.Text = "Experiment";
            this.radioExperiment.UseVisualStyleBackColor = true;
            this.radioExperiment.CheckedChanged += new System.EventHandler(this.sourceRadio_CheckedChanged);
            // 
            // radioDevice
            // 
            this.radioDevice.AutoSize = true;
            this.radioDevice.Location = new System.Drawing.Point(40, 89);
            this.radioDevice.Name = "radioDevice";
            this.radioDevice.Size = new System.Drawing.Size(59, 17);
            this.radioDevice.TabIndex = 17;
            this.radioDevice.Text = "Device";
            this.radioDevice.UseVisualStyleBackColor = true;
            this.radioDevice.CheckedChanged += new System.EventHandler(this.sourceRadio_CheckedChanged);
            // 
            // comboBoxResultsFiles
            // 
            this.comboBoxResultsFiles.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxResultsFiles.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxResultsFiles.FormattingEnabled = true;
            this.comboBoxResultsFiles.Location = new System.Drawing.Point(136, 34);
            this.comboBoxResultsFiles.Name = "comboBoxResultsFiles";
            this.comboBoxResultsFiles.Size = new System.Drawing.Size(325, 21);
            this.comboBoxResultsFiles.TabIndex = 18;
            this.comboBoxResultsFiles.SelectedIndexChanged += new System.EventHandler(this.comboBoxResultsFiles_SelectedIndexChanged);
            // 
            // buttonBrowseResults
            // 
            this.buttonBrowseResults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowseResults.Location = new System.Drawing.Point(467, 33);
            this.buttonBrowseResults.Name = "buttonBrowseResults";
            this.buttonBrowseResults.Size = new System.Drawing.Size(75, 23);
            this.buttonBrowseResults.TabIndex = 19;
            this.buttonBrowseResults.Text = "Browse...";
            this.buttonBrowseResults.UseVisualStyleBackColor = true;
            this.buttonBrowseResults.Click += new System.EventHandler(this.buttonBrowseResults_Click);
            // 
            // comboBoxExperiments
            // 
            this.comboBoxExperiments.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxExperiments.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxExperiments.FormattingEnabled = true;
            this.comboBoxExperiments.Location = new System.Drawing.Point(136, 61);
            this.comboBoxExperiments.Name = "comboBoxExperiments";
            this.comboBoxExperiments.Size = new System.Drawing.Size(325, 21);
            this.comboBoxExperiments.TabIndex = 20;
            this.comboBoxExperiments.SelectedIndexChanged += new System.EventHandler(this.comboBoxExperiments_SelectedIndexChanged);
            // 
            // comboBoxDevices
            // 
            this.comboBoxDevices.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxDevices.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxDevices.FormattingEnabled = true;
            this.comboBoxDevices.Location = new System.Drawing.Point(136, 88);
            this.comboBoxDevices.Name = "comboBoxDevices";
            this.comboBoxDevices.Size = new System.Drawing.Size(325, 21);
            this.comboBoxDevices.TabIndex = 21;
            this.comboBoxDevices.SelectedIndexChanged += new System.EventHandler(this.comboBoxDevices_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 122);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(37, 13);
            this.label2.TabIndex = 22;
            this.label2.Text = "Table:";
            // 
            // comboBoxTable
            // 
            this.comboBoxTable.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBoxTable.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxTable.FormattingEnabled = true;
            this.comboBoxTable.Location = new System.Drawing.Point(136, 119);
            this.comboBoxTable.Name = "comboBoxTable";
            this.comboBoxTable.Size = new System.Drawing.Size(325, 21);
            this.comboBoxTable.TabIndex = 23;
            this.comboBoxTable.SelectedIndexChanged += new System.EventHandler(this.comboBoxTable_SelectedIndexChanged);
            // 
            // panelSourceColumnPair
            // 
            this.panelSourceColumnPair.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panelSourceColumnPair.Controls.Add(this.checkBoxSubtractBaseline);
            this.panelSourceColumnPair.Controls.Add(this.comboBoxPairDataColumn);
            this.panelSourceColumnPair.Controls.Add(this.comboBoxPairCoordColumn);
            this.panelSourceColumnPair.Controls.Add(this.label4);
            this.panelSourceColumnPair.Controls.Add(this.label3);
            this.panelSourceColumnPair.Location = new System.Drawing.Point(0, 146);
            this.panelSourceColumnPair.Name = "panelSourceColumnPair";
            this.panelSourceColumnPair.Size = new System.Drawing.Size(556, 84);
            this.panelSourceColumnPair.TabIndex = 24;
            // 
            // comboBoxPairDataColumn
            // 
            this.comboBoxPairDataColumn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPairDataColumn.FormattingEnabled = true;
            this.comboBoxPairDataColumn.Location = new System.Drawing.Point(138, 37);
            this.comboBoxPairDataColumn.Name = "comboBoxPairDataColumn";
            this.comboBoxPairDataColumn.Size = new System.Drawing.Size(201, 21);
            this.comboBoxPairDataColumn.TabIndex = 3;
            this.comboBoxPairDataColumn.SelectedIndexChanged += new System.EventHandler(this.comboBoxPairDataColumn_SelectedIndexChanged);
            // 
            // comboBoxPairCoordColumn
            // 
            this.comboBoxPairCoordColumn.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxPairCoordColumn.FormattingEnabled = true;
            this.comboBoxPairCoordColumn.Location = new System.Drawing.Point(138, 13);
            this.comboBoxPairCoordColumn.Name = "comboBoxPairCoordColumn";
            this.comboBoxPairCoordColumn.Size = new System.Drawing.Size(201, 21);
            this.comboBoxPairCoordColumn.TabIndex = 2;
            this.comboBoxPairCoordColumn.SelectedIndexChanged += new System.EventHandler(this.comboBoxPairCoordColumn_SelectedIndexChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 40);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(70, 13);
            this.label4.TabIndex = 1;
            this.label4.Text = "Data column:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 16);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(98, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "Coordinate column:";
            // 
            // checkBoxSubtractBaseline
            // 
            this.checkBoxSubtractBaseline.AutoSize = true;
            this.checkBoxSubtractBaseline.Location = new System.Drawing.Point(15, 64);
            this.checkBoxSubtractBaseline.Name = "checkBoxSubtractBaseline";
            this.checkBoxSubtractBaseline.Size = new System.Drawing.Size(108, 17);
            this.checkBoxSubtractBaseline.TabIndex = 4;
            this.checkBoxSubtractBaseline.Text = "Subtract baseline";
            this.checkBoxSubtractBaseline.UseVisualStyleBackColor = true;
            // 
            // PickSourceColumnControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.panelSourceColumnPair);
            this.Controls.Add(this.panelSourceColumn);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.radioResults);
            this.Controls.Add(this.radioExperiment);
            this.Controls.Add(this.radioDevice);
            this.Controls.Add(this.comboBoxResultsFiles);
            this.Controls.Add(this.buttonBrowseResults);
            this.Controls.Add(this.comboBoxExperiments);
            this.Controls.Add(this.comboBoxDevices);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.comboBoxTable);
            this.Name = "PickSourceColumnControl";
            this.Size = new System.Drawing.Size(556, 240);
            this.panelSourceColumn.ResumeLayout(false);
            this.panelSourceColumn.PerformLayout();
            this.panelSourceColumnPair.ResumeLayout(false);
            this.panelSourceColumnPair.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Panel panelSourceColumn;
        private System.Windows.Forms.ComboBox comboBoxColumn;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton radioResults;
        private System.Windows.Forms.RadioButton radioExperiment;
        private System.Windows.Forms.RadioButton radioDevice;
        private System.Windows.Forms.ComboBox comboBoxResultsFiles;
        private System.Windows.Forms.Button buttonBrowseResults;
        private System.Windows.Forms.ComboBox comboBoxExperiments;
        private System.Windows.Forms.ComboBox comboBoxDevices;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox comboBoxTable;
        private System.Windows.Forms.Panel panelSourceColumnPair;
        private System.Windows.Forms.ComboBox comboBoxPairDataColumn;
        private System.Windows.Forms.ComboBox comboBoxPairCoordColumn;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.CheckBox checkBoxSubtractBaseline;
    }
}
