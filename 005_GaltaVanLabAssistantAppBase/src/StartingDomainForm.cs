/*
 * Borderless, topmost splash window centred on screen, showing one message while a domain starts;
 * the designer text reads "Logging in, please wait...".
 */
using System.Drawing;
using System.Windows.Forms;

using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.AppBase
{
    public class StartingDomainForm : Form
    {
        private Panel panel1;
        private Label msgLabel;
        private System.ComponentModel.Container components = null;

        public StartingDomainForm()
        {
            InitializeComponent();

            // When the user manager runs without security there is no login to wait for, so the
            // text reads "Starting up" instead.
            if( UserManagerProxy.Current.NoSecurity)
            {
                msgLabel.Text = "Starting up, please wait...";
            }
        }

        /// <summary>
        /// Lets callers replace the shown text while the window is open.
        /// </summary>
        public string Message
        {
            get { return msgLabel.Text; }
            set { msgLabel.Text = value; }
        }

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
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
            this.panel1 = new System.Windows.Forms.Panel();
            this.msgLabel = new System.Windows.Forms.Label();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Controls.Add(this.msgLabel);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(292, 172);
            this.panel1.TabIndex = 1;
            // 
            // msgLabel
            // 
            this.msgLabel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.msgLabel.Font = new System.Drawing.Font("Arial Black", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.msgLabel.Location = new System.Drawing.Point(25, 73);
            this.msgLabel.Name = "msgLabel";
            this.msgLabel.Size = new System.Drawing.Size(240, 24);
            this.msgLabel.TabIndex = 1;
            this.msgLabel.Text = "Logging in, please wait...";
            // 
            // StartingDomainForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(292, 172);
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "StartingDomainForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "StartingDomainForm";
            this.TopMost = true;
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
