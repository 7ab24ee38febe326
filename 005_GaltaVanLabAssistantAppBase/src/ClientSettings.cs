using Microsoft.Win32;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// The client's own settings, kept per user under the LabAssistant key's "Client" subkey: whether
    /// the login dialog is shown at start, whether the devices are connected after login, whether
    /// the Windows login is tried first, and the results database to use where the security server
    /// names none (subkey "ResultsDbConnection").
    /// </summary>
    public static class ClientSettings
    {
        private const string KeyName = "Client";

        public static bool LoginAtStartup
        {
            get { return (bool)LabAssistantSettings.GetSetting(KeyName, "LoginAtStartup", true, false); }
            set { LabAssistantSettings.SetSetting(KeyName, "LoginAtStartup", value, false); }
        }

        public static bool ConnectAtLogin
        {
            get { return (bool)LabAssistantSettings.GetSetting(KeyName, "ConnectAtLogin", true, false); }
            set { LabAssistantSettings.SetSetting(KeyName, "ConnectAtLogin", value, false); }
        }

        public static bool UseWindowsCredentials
        {
            get { return (bool)LabAssistantSettings.GetSetting(KeyName, "UseWindowsCredentials", false, false); }
            set { LabAssistantSettings.SetSetting(KeyName, "UseWindowsCredentials", value, false); }
        }

        /// <summary>Null where no results database is set.</summary>
        public static ServerConnectionInfo ResultsDbConnectionInfo
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(LabAssistantSettings.BaseKeyName + @"\" + KeyName + @"\ResultsDbConnection"))
                {
                    if (key == null)
                        return null;
                    return ServerConnectionRegistryUtil.ParseServerConnectionInfoEx(key, ServerConnectionRegistryUtil.CreateDefaultTcpIpProperties(ResultsDb.DatabaseDefaultSettings.DefaultRemotingPort));
                }
            }
        }
    }
}
