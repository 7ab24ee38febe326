using System;

using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// A logged in user: login and full name, and the security session the login opened. It is
    /// handed between the application's domains. Logout releases the session unless the context
    /// was made not to own it (the anonymous user's empty session).
    /// </summary>
    [Serializable]
    public class UserContext
    {
        private readonly string loginName;
        private readonly string fullName;
        private readonly bool ownsSession;
        private readonly LoginSession session;

        public UserContext(string loginName, string fullName, LoginSession session)
            : this(loginName, fullName, true, session)
        {
        }

        public UserContext(string loginName, string fullName, bool ownsSession, LoginSession session)
        {
            this.loginName = loginName;
            this.fullName = fullName;
            this.ownsSession = ownsSession;
            this.session = session;
        }

        public string LoginName
        {
            get { return loginName; }
        }

        public string FullName
        {
            get { return fullName; }
        }

        public LoginSession Session
        {
            get { return session; }
        }

        public void Logout()
        {
            if (ownsSession && session != null)
                session.Release();
        }
    }
}
