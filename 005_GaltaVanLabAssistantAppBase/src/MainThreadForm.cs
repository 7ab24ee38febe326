using System.Windows.Forms;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// A window that is never shown, made on the main thread: calls are marshalled to that thread
    /// through it (DelegateDispatcher.MainThreadInvoker).
    /// </summary>
    public class MainThreadForm : Form
    {
        public MainThreadForm()
        {
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.None;
            Text = "MainThreadForm";
        }

        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(false);
        }
    }
}
