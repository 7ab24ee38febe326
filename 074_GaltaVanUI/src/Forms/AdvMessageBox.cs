/*
 * Builds a modal dialog that stands in for MessageBox: a two-column table holds the optional
 * system icon, the wrapped message text and a right-anchored row of buttons. Each button carries
 * the DialogResult it answers, so clicking it closes the form with that result through ShowDialog.
 * The buttons and the icon come from the MessageBoxButtons and MessageBoxIcon values through two
 * lookup methods. The default button becomes the accept button and takes focus, and the static
 * Show builds, shows and disposes a box in one call.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>
    /// A message box that, unlike MessageBox, is an object of its own: it can be closed by the
    /// program while it is shown (answering Cancel).
    /// </summary>
    public class AdvMessageBox : Form
    {
        public AdvMessageBox(string text, string caption, MessageBoxButtons buttons,
            MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // CenterParent takes effect when an owner is passed to ShowDialog, as the static Show
            // does.
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);

            TableLayoutPanel layout = new TableLayoutPanel();
            layout.AutoSize = true;
            layout.ColumnCount = 2;
            layout.RowCount = 2;
            // IconOf gives null for None and for any unmatched value, so then no picture is added
            // and column 0 stays empty.
            Icon image = IconOf(icon);
            if (image != null)
            {
                PictureBox picture = new PictureBox();
                picture.Image = image.ToBitmap();
                picture.SizeMode = PictureBoxSizeMode.AutoSize;
                layout.Controls.Add(picture, 0, 0);
            }
            Label label = new Label();
            label.Text = text;
            label.AutoSize = true;
            // A maximum height of 0 means no height limit, so the text wraps at 480 pixels and the
            // label grows downward.
            label.MaximumSize = new Size(480, 0);
            label.Margin = new Padding(8);
            layout.Controls.Add(label, 1, 0);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.AutoSize = true;
            buttonPanel.Anchor = AnchorStyles.Right;
            DialogResult[] results = ResultsOf(buttons);
            for (int i = 0; i < results.Length; i++)
            {
                Button button = new Button();
                // The caption is the enum name, for example "OK", "Yes" or "Retry".
                button.Text = results[i].ToString();
                button.DialogResult = results[i];
                buttonPanel.Controls.Add(button);
                // MessageBoxDefaultButton has Button1 = 0, Button2 = 0x100 and Button3 = 0x200, so
                // dividing by 0x100 gives the button index; Button2 selects index 1. If the index
                // is past the last button, no accept button is set.
                if (i == (int)defaultButton / 0x100)
                    AcceptButton = button;
                // Escape maps to Cancel, or to OK when OK is the only button. YesNo and
                // AbortRetryIgnore get no cancel button, so Escape does nothing there.
                if (results[i] == DialogResult.Cancel || (results.Length == 1 && results[i] == DialogResult.OK))
                    CancelButton = button;
            }
            layout.Controls.Add(buttonPanel, 1, 1);
            Controls.Add(layout);
            // The accept button gets initial focus, so pressing Enter or Space answers with it.
            if (AcceptButton != null)
                ActiveControl = (Control)AcceptButton;
        }

        private static DialogResult[] ResultsOf(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                // OK and any value not listed give a single OK button.
                default: return new[] { DialogResult.OK };
            }
        }

        private static Icon IconOf(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return SystemIcons.Error;
                case MessageBoxIcon.Warning: return SystemIcons.Warning;
                case MessageBoxIcon.Information: return SystemIcons.Information;
                case MessageBoxIcon.Question: return SystemIcons.Question;
                default: return null;
            }
        }

        /// <summary>Shows the box modally and gives the button chosen (Cancel when it was closed).</summary>
        public new DialogResult Show()
        {
            // This hides Form.Show, so calling Show on a box always shows it modally and waits for
            // the answer.
            return ShowDialog();
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption,
            MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            // The using block disposes the box after ShowDialog returns, whichever button closed
            // it.
            using (AdvMessageBox box = new AdvMessageBox(text, caption, buttons, icon, defaultButton))
                return box.ShowDialog(owner);
        }
    }
}
