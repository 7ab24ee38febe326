using System;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// EventArgs class used by login events.
    /// </summary>
    public class UserEventArgs
    {
        private UserContext user;

        /// <summary>
        /// Creates a new UserEventArgs.
        /// </summary>
        /// <param name="user">The user argument.</param>
        public UserEventArgs(UserContext user)
        {
            this.user = user;
        }

        /// <summary>
        /// Gets the user argument.
        /// </summary>
        public UserContext User
        {
            get { return user; }
        }
    }
}
