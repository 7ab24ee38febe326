namespace GaltaVan.LabAssistant.WatchDog.Updater {
    partial class SystemUpdaterStatusForm {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose( bool disposing ) {
            if( disposing ) {
                if (systemUpdater != null) {
                    systemUpdater.UpdateCompleted -= new System.EventHandler(systemUpdater_UpdateCompleted);
                    systemUpdater.ErrorOccured -= new SystemUpdaterErrorEventHandler(systemUpdater_ErrorOccured);
                    systemUpdater.StatusChanged -= new SystemUpdaterStatusEventHandler(systemUpdater_StatusChanged);
                }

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
        private void InitializeComponent() {
            this.button1 = new System.Windows.Forms.Button();
            this.statusTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Enabled = false;
            this.button1.Location = new System.Drawing.Point(235, 118);
            this.button1.Name = "button1";
            this.button1.TabIndex = 0;
            this.button1.Text = "Cancel";
            // 
            // statusTextBox
            // 
            this.statusTextBox.BackColor = System.Drawing.SystemColors.Control;
            this.statusTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.statusTextBox.Location = new System.Drawing.Point(12, 8);
            this.statusTextBox.Multiline = true;
            this.statusTextBox.Name = "statusTextBox";
            this.statusTextBox.ReadOnly = true;
            this.statusTextBox.Size = new System.Drawing.Size(518, 98);
            this.statusTextBox.TabIndex = 1;
            this.statusTextBox.Text = "";
            // 
            // SystemUpdaterStatusForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(544, 146);
            this.Controls.Add(this.statusTextBox);
            this.Controls.Add(this.button1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "SystemUpdaterStatusForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Please wait, updating TAM III system...";
            this.ResumeLayout(false);
        }
        #endregion

        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.TextBox statusTextBox;
        private SystemUpdater systemUpdater;
    }
}
