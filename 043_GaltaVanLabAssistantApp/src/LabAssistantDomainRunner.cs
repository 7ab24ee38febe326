using System.Windows.Forms;

using GaltaVan.LabAssistant.AppBase;

namespace GaltaVan.LabAssistant.App
{
    /// <summary>
    /// Runs a user interface domain of the client: its main window is the MDI form.
    /// </summary>
    public class LabAssistantDomainRunner : DomainRunner
    {
        protected override Form CreateMainForm()
        {
            return new MainMDIForm();
        }

        protected override bool IsEmbedded
        {
            get { return false; }
        }
    }
}
