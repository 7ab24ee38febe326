/*
 * Keeps a WinForms ComboBox in step with a list of security servers and the one currently chosen.
 * The list fills as a ServiceProviderFinder reports servers offering "UserManager", and can hold a
 * "(local)" entry at its front. Combo item 0 is always "(none)", so list index i appears at combo
 * index i + 1. A chosen server missing from the list is appended after the others. Every rebuild
 * runs with m_isSetting raised so the combo handlers ignore their own changes; only real user
 * edits set UserManagerChanged and raise UserManagerSelected. GetValidatedConnection turns the
 * choice, or typed text, into a connection and checks that it can be reached.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;
using System.Collections.Generic;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Manages the user interface for selecting the security server to use.
    /// </summary>
    public class SecurityServerSelector
    {
        /// <summary>
        /// Fires when the selected UserManager has been changed.
        /// </summary>
        public event EventHandler UserManagerSelected;

        /// <summary>
        /// Creates a new SecurityServerSelector.
        /// </summary>
        /// <param name="serverCombo">The combobox control to use for server selection.</param>
        public SecurityServerSelector(ComboBox serverCombo)
        {
            // Every other member works through this combo, so a null one is refused at once.
            if (serverCombo == null) throw new ArgumentNullException("serverCombo");

            this.m_serverCombo = serverCombo;
            this.m_serverCombo.SelectedIndexChanged += new EventHandler(serverCombo_SelectedIndexChanged);
            this.m_serverCombo.TextChanged += new EventHandler(serverCombo_TextChanged);
            // Disposing the combo stops server discovery, tying the pinger's lifetime to the
            // control's.
            this.m_serverCombo.Disposed += new EventHandler(serverCombo_Disposed);
            // The first fill runs before any server is found, so the combo shows only "(none)" at
            // index 0.
            this.UpdateUserManagerCombo();

            // Each server found is passed to pinger_FoundServiceProvider, which moves the work
            // onto the combo's thread when needed.
            this.m_pinger = new ServiceProviderFinder(new ServerConnectionInfoEventHandler(pinger_FoundServiceProvider), "UserManager");
            m_pinger.Start();
        }

        /// <summary>
        /// Clearing m_pinger makes a found-server callback that reaches the UI thread later return
        /// before it changes the list.
        /// </summary>
        private void serverCombo_Disposed(object sender, EventArgs e)
        {
            this.m_serverCombo = null;
            if (this.m_pinger != null)
            {
                m_pinger.Dispose();
            }
            this.m_pinger = null;
        }

        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE from which CreateLocalServerConnectionInfo reads
        /// "ServerId".
        /// </summary>
        private const string BASE_KEY_NAME_SECURITY = "Software\\GaltaVan\\LabAssistant\\SecurityServer";

        private ComboBox m_serverCombo;
        private bool m_includeLocalSecurityServer;
        private List<ServerConnectionInfo> m_availableServers = new List<ServerConnectionInfo>();
        private ServiceProviderFinder m_pinger;

        /// <summary>
        /// Gets or sets a value indicating whether the local security server should be included in the list of security servers.
        /// </summary>
        public bool IncludeLocalSecurityServer
        {
            get { return m_includeLocalSecurityServer; }
            set
            {
                // Acting only on a real change keeps a repeated true from inserting a second local
                // entry.
                if (value != m_includeLocalSecurityServer)
                {
                    m_includeLocalSecurityServer = value;
                    
                    if (m_includeLocalSecurityServer)
                    {
                        this.m_localConnection = CreateLocalServerConnectionInfo();
                        // Inserting at 0 places the local entry at combo index 1, just after
                        // "(none)".
                        this.m_availableServers.Insert(0, m_localConnection);
                    }
                    else
                    {
                        // Removal uses the stored instance; if it was the current connection, the
                        // rebuild below keeps it as an extra item at the end of the combo.
                        this.m_availableServers.Remove(m_localConnection);
                        this.m_localConnection = null;
                    }

                    this.UpdateUserManagerCombo();
                }
            }
        }

        private ServerConnectionInfo m_localConnection;

        /// <summary>
        /// A missing key, a missing value or any read error leaves serverIdStr null, so the default
        /// ServerId() is used.
        /// </summary>
        private static ServerConnectionInfo CreateLocalServerConnectionInfo()
        {
            string serverIdStr = null;
            try
            {
                using (RegistryKey spURegKey = Registry.LocalMachine.OpenSubKey(BASE_KEY_NAME_SECURITY))
                {
                    serverIdStr = spURegKey.GetValue("ServerId") as string;
                }
            }
            catch (Exception)
            {
            }

            ServerId serverId = new ServerId();
            if (serverIdStr != null)
            {
                serverId = new ServerId(serverIdStr);
            }

            // The local entry always points at localhost on the default remoting port and is
            // labelled "(local)".
            return new TcpServerConnectionInfo("(local)", serverId, "localhost", SecurityServerDefaultSettings.DefaultRemotingPort);
        }

        private ServerConnectionInfo m_currentConnection;

        /// <summary>
        /// Gets or sets the selected connection.
        /// </summary>
        /// <remarks>Setting this may change the currently selected server and does not trigger the UserManagerSelected event.</remarks>
        public ServerConnectionInfo CurrentConnection
        {
            get { return m_currentConnection; }
            set
            {
                // The rebuild moves the selection with m_isSetting raised, so setting this never
                // raises UserManagerSelected or sets UserManagerChanged.
                if( m_currentConnection != value )
                {
                    m_currentConnection = value;
                    this.UpdateUserManagerCombo();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the local security server is selected.
        /// </summary>
        public bool LocalSecurityServerSelected
        {
            // False while nothing is selected.
            get { return m_currentConnection != null && m_currentConnection.Equals(this.m_localConnection); }
        }

        /// <summary>
        /// Only the two combo handlers set this, so property setters never mark a change.
        /// </summary>
        private bool m_userManagerChanged;

        /// <summary>
        /// Gets a value indicating whether the selected UserManager has changed since the last call to <see cref="ClearUserManagerChanged"/>.
        /// </summary>
        public bool UserManagerChanged
        {
            get { return m_userManagerChanged; }
        }

        /// <summary>
        /// Clears the <see cref="UserManagerChanged"/> flag.
        /// </summary>
        public void ClearUserManagerChanged()
        {
            m_userManagerChanged = false;
        }

        /// <summary>
        /// Gets an object with the information on the selected security server.
        /// </summary>
        /// <param name="validated">Receives a bool indicating whether the connection has been validated.</param>
        /// <returns>A ServerConnecionInfo object with information on the selected security server, or null if no security server was selected or an error occured while attempting to connect.</returns>
        public ServerConnectionInfo GetValidatedConnection(out bool validated)
        {
            ServerConnectionInfo newConnection = this.CurrentConnection;

            // With no item chosen but text typed, the text is parsed by the string constructor of
            // TcpServerConnectionInfo.
            if (newConnection == null && m_serverCombo.SelectedIndex < 0 && m_serverCombo.Text.Length > 0)
            {
                newConnection = new TcpServerConnectionInfo(m_serverCombo.Text);
            }

            ServerConnectionInfo validConnection = newConnection;
            // The local entry is accepted without a connection attempt.
            if (newConnection != null && newConnection != m_localConnection)
            {
                // On success the result is the ConnectionInfo of the opened connection, which need
                // not be the object passed in.
                validConnection = ValidateConnection(newConnection);
            }

            // "(none)" with empty text gives null with validated true; only a failed connection
            // attempt shows the warning and reports false.
            if (validConnection == null && newConnection != null)
            {
                validated = false;
                MessageBox.Show("A security server cannot be reached using the current settings. "
                    + "Please make sure that you have entered the correct information and that the security server is running.",
                    LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }
            else
            {
                validated = true;
                return validConnection;
            }
        }

        /// <summary>
        /// The connection must provide both "UserManager" and "RightsManager"; any non-fatal
        /// failure yields null, and fatal exceptions propagate.
        /// </summary>
        private static ServerConnectionInfo ValidateConnection(ServerConnectionInfo newConnection)
        {
            try
            {
                ServerConnection connection = ServerConnector.Connect(newConnection, "UserManager", "RightsManager");
                return connection.ConnectionInfo;
            }
            catch (Exception ex)
            {
                if (ExceptionManager.IsFatalException(ex)) throw;
            }

            return null;
        }

        /// <summary>
        /// Raised while UpdateUserManagerCombo changes Items and SelectedIndex, so the combo
        /// handlers ignore those changes.
        /// </summary>
        private bool m_isSetting = false;

        /// <summary>
        /// Rebuilds all items and maps the current connection to a combo index. With servers A and
        /// B listed and B current, IndexOf gives 1 and the combo selects 2 in "(none)", A, B. With
        /// an unlisted C current, the index is Count + 1 = 3 and C is appended after B.
        /// </summary>
        private void UpdateUserManagerCombo()
        {
            m_isSetting = true;
            try
            {
                m_serverCombo.Items.Clear();
                m_serverCombo.Items.Add("(none)");

                m_serverCombo.Items.AddRange(m_availableServers.ToArray());

                int selectedIndex = -1;
                if (m_currentConnection != null)
                {
                    selectedIndex = m_availableServers.IndexOf(m_currentConnection);
                    if (selectedIndex < 0)
                    {
                        selectedIndex = m_availableServers.Count + 1;
                        m_serverCombo.Items.Add(m_currentConnection);
                    }
                    else
                    {
                        selectedIndex++;
                    }
                }

                // With no current connection, "(none)" at index 0 is selected and
                // m_currentConnection stays null.
                if (selectedIndex < 0)
                {
                    m_currentConnection = null;
                    selectedIndex = 0;
                }
                this.m_serverCombo.SelectedIndex = selectedIndex;
            }
            finally
            {
                m_isSetting = false;
            }

        }

        private void pinger_FoundServiceProvider(object source, ServerConnectionInfoEventArgs e)
        {
            try
            {
                // Callbacks from another thread are re-posted with BeginInvoke, so the list and
                // the combo are only changed on the UI thread.
                if (this.m_serverCombo.InvokeRequired)
                {
                    this.m_serverCombo.BeginInvoke(new ServerConnectionInfoEventHandler(pinger_FoundServiceProvider), source, e);
                    return;
                }
                else if (this.m_pinger == null) return;
            }
            catch (Exception ex)
            {
                // Non-fatal errors while checking or marshalling drop this report.
                if (ExceptionManager.IsFatalException(ex)) throw;
                return;
            }

            // Only TCP server infos are listed; other kinds are ignored.
            TcpServerConnectionInfo connection = e.ServerConnectionInfo as TcpServerConnectionInfo;
            if (connection == null) return;

            bool added = false;
            // The duplicate check relies on the Equals of the connection info, so a server
            // reported again is not added twice.
            if (!m_availableServers.Contains(connection))
            {
                m_availableServers.Add(connection);
                added = true;
            }

            // While the user has typed a server name, only the new entry is appended so the
            // typed text is kept.
            if (m_currentConnection == null && m_serverCombo.SelectedIndex < 0 && m_serverCombo.Text.Length > 0)
            {
                if (added) m_serverCombo.Items.Add(connection);
                return;
            }

            // A full rebuild keeps the current connection selected at its new index.
            this.UpdateUserManagerCombo();
        }

        private void serverCombo_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.m_isSetting) return;

            if (this.m_serverCombo.SelectedIndex >= 0)
            {
                // Choosing "(none)" gives null here, because the item is a string, not a
                // ServerConnectionInfo.
                this.m_currentConnection = this.m_serverCombo.SelectedItem as ServerConnectionInfo;
            }
            else
            {
                this.m_currentConnection = null;
            }

            this.m_userManagerChanged = true;
            if (this.UserManagerSelected != null)
            {
                this.UserManagerSelected(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Typed text that matches no item clears the current connection, so GetValidatedConnection
        /// falls back to the typed text.
        /// </summary>
        private void serverCombo_TextChanged(object sender, EventArgs e)
        {
            if (this.m_isSetting) return;

            if (this.m_serverCombo.SelectedIndex < 0)
            {
                this.m_currentConnection = null;
            }

            this.m_userManagerChanged = true;
            if (this.UserManagerSelected != null)
            {
                this.UserManagerSelected(this, EventArgs.Empty);
            }
        }

    }
}
