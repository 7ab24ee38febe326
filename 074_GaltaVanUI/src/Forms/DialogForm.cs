using System.Windows.Forms;

namespace GaltaVan.UI
{
    /// <summary>A dialog window: fixed border, no minimize or maximize box, not in the task bar, centred on its owner.</summary>
    public class DialogForm : TopLevelForm
    {
        public DialogForm()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
        }
    }
}
