/*
 * Immutable pair of a user manager's ServerId and its URL, both fixed at construction; nothing
 * here checks or links the two values.
 */
using System;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Security
{
    public class UserManagerInfo
    {
        private ServerId userManagerId;
        private String userManagerUrl;

        public UserManagerInfo(ServerId userManagerId, String userManagerUrl)
        {
            this.userManagerId = userManagerId;
            this.userManagerUrl = userManagerUrl;
        }

        public ServerId UserManagerId
        {
            get
            {
                return userManagerId;
            }
        }

        public String UserManagerUrl
        {
            get
            {
                return userManagerUrl;
            }
        }
    }
}
