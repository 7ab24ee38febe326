using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// The login dialog shown while the user's session is suspended: the user (or another) logs in
    /// again on the current security server to go on.
    /// </summary>
    public class SuspendLoginForm : LoginForm
    {
        public SuspendLoginForm()
        {
            UserManager = UserManagerProxy.Current;
            Text = LabAssistantResources.GetDefaultString("sessionSuspended");
        }
    }
}
