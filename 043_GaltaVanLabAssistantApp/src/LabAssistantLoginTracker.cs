using System;

using GaltaVan.LabAssistant.AppBase;

namespace GaltaVan.LabAssistant.UI.Extensions
{
    /// <summary>
    /// The client's main domain: it starts one user interface domain at once, in which the main
    /// window runs and the user logs in (LabAssistantBase logs in as the client settings say).
    /// When the last domain exits the application shuts down.
    /// </summary>
    internal class LabAssistantLoginTracker : DomainLoginTracker
    {
        internal LabAssistantLoginTracker()
            : base(false)
        {
        }

        protected override void PerformInitialStartup(string[] initialArgs)
        {
            CreateDomain(initialArgs, initialArgs, SharedResources);
        }

        protected override DomainRunner CreateDomainRunner(AppDomain uiDomain)
        {
            return (DomainRunner)uiDomain.CreateInstanceAndUnwrap(
                "LabAssistant", "GaltaVan.LabAssistant.App.LabAssistantDomainRunner");
        }
    }
}
