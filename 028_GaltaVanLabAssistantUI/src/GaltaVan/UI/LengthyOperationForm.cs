/*
 * Shows a borderless wait message that can be opened on one thread and closed from another, in
 * either order. ShowIfNotClosed and InvokeClose share closeLock and the isOpened/isClosed flags.
 * If the close comes first, the later show skips its modal dialog. If the close comes after the
 * show, it is marshalled to the form's thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;

namespace GaltaVan.UI
{
    public class LengthyOperationForm : Form
	{
		private System.Windows.Forms.Label messageLabel;
		private BorderedControl borderedControl1;
		private BorderedControl borderedControl2;
        private System.ComponentModel.Container components = null;

        private int maximumLabelWidth;
        private Size orgFormSize;
        private Size orgLabelSize;

        // Was form opened/closed?
        private bool isOpened = false;
        private bool isClosed = false;
        private readonly object closeLock = new object();

		public LengthyOperationForm()
		{
			InitializeComponent();

            // The Message setter lays text out within three times the designer label width, so 318
            // px for the 106 px label, before trimming.
            maximumLabelWidth = 3 * messageLabel.Width;
            orgFormSize = Size;
            orgLabelSize = messageLabel.Size;
		}

        public string Message
        {
            get
            {
                return messageLabel.Text;
            }

            set
            {
                messageLabel.Width = maximumLabelWidth;
                messageLabel.Text = value;
                ControlTrimmer.trim(messageLabel);

                // Growth is clamped at zero, so the form never gets smaller than its designer
                // size. For example, a trimmed 200x32 label against the original 106x16 turns the
                // 198x86 form into 292x102 and centres the label at (46, 35).
                int changeWidth = Math.Max(messageLabel.Width - orgLabelSize.Width, 0);
                int changeHeight = Math.Max(messageLabel.Height - orgLabelSize.Height, 0);

                Size = new Size(orgFormSize.Width + changeWidth, orgFormSize.Height + changeHeight);


                Size size = ClientSize;
                messageLabel.Location = new Point((size.Width - messageLabel.Width) / 2, (size.Height - messageLabel.Height) / 2);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        public void ShowIfNotClosed(IWin32Window owner)
        {
            bool closed;
            lock( closeLock )
            {
                // The handle must exist before isOpened is set so that other threads marshal.
                IntPtr handle = Handle;
                isOpened = true;
                closed = isClosed;
            }
            if( !closed )
                ShowDialog(owner);
        }

        private void DoClose()
        {
			isClosed = true;
			if( isOpened )
				Close();
        }

        public void InvokeClose()
        {
            lock( closeLock )
            {
                // InvokeRequired is false here in two cases: on the form's own thread, or before
                // ShowIfNotClosed has created the handle. Invoke runs outside the lock, so this
                // thread does not hold closeLock while it waits on the form's thread.
                if(!InvokeRequired)
                {
                    DoClose();
                    return;
                }
            }
            Invoke( new ThreadStart( DoClose ));
        }

        private void InitializeComponent()
        {
            this.messageLabel = new System.Windows.Forms.Label();
            this.borderedControl1 = new GaltaVan.UI.BorderedControl();
            this.borderedControl2 = new GaltaVan.UI.BorderedControl();
            this.SuspendLayout();
            // 
            // messageLabel
            // 
            this.messageLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte)( 0 ) ));
            this.messageLabel.Location = new System.Drawing.Point(46, 35);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(106, 16);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "Please wait...";
            // 
            // borderedControl1
            // 
            this.borderedControl1.BorderStyle = GaltaVan.UI.ControlBorderStyle.Flat;
            this.borderedControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.borderedControl1.Location = new System.Drawing.Point(0, 0);
            this.borderedControl1.Name = "borderedControl1";
			this.borderedControl1.Size = new System.Drawing.Size(198, 86);
            this.borderedControl1.TabIndex = 1;
            this.borderedControl1.Text = "borderedControl1";
            // 
            // borderedControl2
            // 
            this.borderedControl2.Anchor = ( (System.Windows.Forms.AnchorStyles)( ( ( (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left )
						| System.Windows.Forms.AnchorStyles.Right ) ) );
            this.borderedControl2.BorderStyle = GaltaVan.UI.ControlBorderStyle.RaisedInner;
            this.borderedControl2.Location = new System.Drawing.Point(2, 4);
            this.borderedControl2.Name = "borderedControl2";
			this.borderedControl2.Size = new System.Drawing.Size(192, 78);
            this.borderedControl2.TabIndex = 2;
            this.borderedControl2.Text = "borderedControl2";
            // 
            // LengthyOperationForm
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(198, 86);
            this.Controls.Add(this.messageLabel);
            this.Controls.Add(this.borderedControl2);
            this.Controls.Add(this.borderedControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Location = new System.Drawing.Point(100, 100);
            this.Name = "LengthyOperationForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "LengthyOperationForm";
            this.ResumeLayout(false);

		}
    }

}
