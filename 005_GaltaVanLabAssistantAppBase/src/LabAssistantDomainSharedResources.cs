using System;

using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// What the application's domains share, made once by the first domain and handed to each
    /// user domain: the manager of the adaptive reducers' temporary files (a remote object, so
    /// all domains draw their file names from the one manager).
    /// </summary>
    [Serializable]
    public class LabAssistantDomainSharedResources
    {
        private readonly TemporaryFileNameManager adaptiveReducerFileNameManager;

        public LabAssistantDomainSharedResources(TemporaryFileNameManager adaptiveReducerFileNameManager)
        {
            this.adaptiveReducerFileNameManager = adaptiveReducerFileNameManager;
        }

        public TemporaryFileNameManager AdaptiveReducerFileNameManager
        {
            get { return adaptiveReducerFileNameManager; }
        }
    }
}
