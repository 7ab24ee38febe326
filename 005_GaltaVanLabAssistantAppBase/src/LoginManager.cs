using System;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Microsoft.Win32;

using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Security;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// Domain login management.
    /// </summary>
    public class LoginManager
    {
        /// <summary>
        /// Shared by every anonymous login, so it carries the empty session.
        /// </summary>
        private static readonly UserContext AnonymousUser = new UserContext("Anonymous", "Anonymous", false, LoginSession.Empty);
        /// <summary>
        /// Predefined registry root handles, in the form the P/Invoke registry functions take.
        /// </summary>
        private static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
        private static readonly IntPtr HKEY_CURRENT_USER = new IntPtr(unchecked((int)0x80000001));

        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_LOGON_BATCH = 4;
        private const int LOGON32_LOGON_SERVICE = 5;
        private const int LOGON32_LOGON_UNLOCK = 7;
        private const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;

        private const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int LOGON32_PROVIDER_WINNT35 = 1;
        private const int LOGON32_PROVIDER_WINNT40 = 2;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private const int DELETE = 0x10000;
        private const int READ_CONTROL = 0x20000;
        private const int WRITE_DAC = 0x40000;
        private const int WRITE_OWNER = 0x80000;
        private const int SYNCHRONIZE = 0x100000;
        private const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        private const int STANDARD_RIGHTS_READ = 0x00020000;
        private const int STANDARD_RIGHTS_WRITE = 0x00020000;
        private const int STANDARD_RIGHTS_EXECUTE = 0x00020000;

        private const int KEY_QUERY_VALUE = 0x0001;
        private const int KEY_SET_VALUE = 0x0002;
        private const int KEY_CREATE_SUB_KEY = 0x0004;
        private const int KEY_ENUMERATE_SUB_KEYS = 0x0008;
        private const int KEY_NOTIFY = 0x0010;
        private const int KEY_CREATE_LINK = 0x0020;
        private const int KEY_WOW64_32KEY = 0x0200;         // 64-bit only
        private const int KEY_WOW64_64KEY = 0x0100;         // 64-bit only
        private const int KEY_WOW64_RES = 0x300;            // 64-bit only
        private const int STANDARD_RIGHTS_ALL = 0x001F0000;

        /// <summary>
        /// Registry access masks are built from the standard rights and key rights, with
        /// SYNCHRONIZE masked out.
        /// </summary>
        private const int KEY_READ = ((STANDARD_RIGHTS_READ |
                                       KEY_QUERY_VALUE |
                                       KEY_ENUMERATE_SUB_KEYS |
                                       KEY_NOTIFY)
                                      &
                                      (~SYNCHRONIZE));

        private const int KEY_WRITE = ((STANDARD_RIGHTS_WRITE |
                                        KEY_SET_VALUE |
                                        KEY_CREATE_SUB_KEY)
                                       &
                                       (~SYNCHRONIZE));

        private const int KEY_EXECUTE = ((KEY_READ) & (~SYNCHRONIZE));

        private const int KEY_ALL_ACCESS = ((STANDARD_RIGHTS_ALL |
                                             KEY_QUERY_VALUE |
                                             KEY_SET_VALUE |
                                             KEY_CREATE_SUB_KEY |
                                             KEY_ENUMERATE_SUB_KEYS |
                                             KEY_NOTIFY |
                                             KEY_CREATE_LINK)
                                            &
                                            (~SYNCHRONIZE));

        [DllImport("Advapi32", CharSet = CharSet.Auto)]
        private static extern int RegSetValueEx(
                                    IntPtr hKey,
                                    [MarshalAs(UnmanagedType.LPTStr)] String lpValueName,
                                    int Reserved, int dwType,
                                    [MarshalAs(UnmanagedType.LPTStr)] String lpData, int cbData);

        [DllImport("Advapi32", CharSet = CharSet.Auto)]
        private static extern int RegCreateKeyEx(
                    IntPtr hKey,
                    [MarshalAs(UnmanagedType.LPTStr)] String lpSubKey,
                    int Reserved,
                    IntPtr lpClass,
                    int dwOptions,
                    int samDesired,
                    IntPtr lpSecurityAttributes,
                    ref IntPtr phkResult,
                    IntPtr lpdwDisposition);

        [DllImport("Advapi32", CharSet = CharSet.Auto)]
        private static extern int RegQueryValueEx(
                        IntPtr hKey,
                        [MarshalAs(UnmanagedType.LPTStr)] String lpValueName,
                        IntPtr lpReserved,
                        ref int lpType,
                        [MarshalAs(UnmanagedType.LPTStr)] System.Text.StringBuilder lpData,
                        ref int lpcbData);

        [DllImport("Advapi32", CharSet = CharSet.Auto)]
        private static extern int RegCloseKey(IntPtr hKey);

        [DllImport("Advapi32", CharSet = CharSet.Auto)]
        private static extern bool LogonUserEx(
                [MarshalAs(UnmanagedType.LPTStr)] String lpszUsername,
                [MarshalAs(UnmanagedType.LPTStr)] String lpszDomain,
                [MarshalAs(UnmanagedType.LPTStr)] String lpszPassword,
                int dwLogonType,
                int dwLogonProvider,
                out IntPtr phToken,
                out IntPtr ppLogonSid,
                IntPtr ppProfileBuffer,
                IntPtr pdwProfileLength,
                IntPtr pQuotaLimits);

        [DllImport("Advapi32")]
        private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("Advapi32", CharSet = CharSet.Auto)]
        private static extern bool ConvertSidToStringSid(IntPtr Sid, out IntPtr pSidString);

        [DllImport("Advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegOpenCurrentUser(
            int samDesired,
            out IntPtr phkResult);

        [DllImport("Advapi32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int RegOpenKeyEx(
            IntPtr hKey,
            [MarshalAs(UnmanagedType.LPTStr)] String lpSubKey,
            Int32 ulOptions,
            Int32 samDesired,
            out IntPtr phkResult);

        /// <summary>
        /// Only static members; no instances are created.
        /// </summary>
        private LoginManager()
        {
        }

        private static UserContext currentUser;

        private static bool hasLoggedIn;
        private static IDomainLoginInterface loginInterface;

        /// <summary>
        /// Initialize userLogin stuff.
        /// </summary>
        /// <param name="loginInterface"></param>
        /// <param name="initialSessionId"></param>
        internal static void Init(IDomainLoginInterface loginInterface, SessionId initialSessionId)
        {
            LoginManager.loginInterface = loginInterface;
            if( initialSessionId != SessionId.Empty)
            {
                UserManagerProxy userManager = UserManagerProxy.Current;
                LoginSession session = userManager.CreateSession(initialSessionId);

                if (session != null)
                {
                    // Ownership is taken before any lookups, and released again below if no user
                    // can be resolved from the session.
                    session.TakeOwnership(); //this ensures that the session stays open.

                    AccessToken accessToken = userManager.GetAccessToken(initialSessionId);
                    UserInfo userInfo = null;

                    if (accessToken != null)
                    {
                        userInfo = userManager.GetUserInfoFromSession(initialSessionId);
                        if (userInfo != null)
                        {
                            currentUser = new UserContext(userInfo.LoginName, userInfo.FullName, session);
                        }
                    }

                    if (currentUser != null)
                    {
                        loginInterface.UserLoggedIn(currentUser);
                        SessionTracker.SetGlobalSessionId(session.SessionId, userInfo);
                        // HasLoggedIn is set only when a user was actually resolved.
                        hasLoggedIn = true;
                    }
                    else
                    {
                        session.Release();
                    }
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether any user has been logged in.
        /// </summary>
        public static bool HasLoggedIn
        {
            get { return hasLoggedIn; }
        }

        /// <summary>
        /// Gets the currenly logged in user, or null if no user is logged in.
        /// </summary>
        public static UserContext CurrentUser
        {
            get { return LoginManager.currentUser; }
        }

        /// <summary>
        /// Informs the login manager that a domain has started.
        /// </summary>
        public static void DomainStarted()
        {
            loginInterface.DomainStarted();
        }

        /// <summary>
        /// Gets a value indicating whether it is allowed to initiate the login procedure (by presing "File Login"). Requirements for this may be to have all sub-domains to exit.
        /// </summary>
        public static bool AllowLogin
        {
            get { return loginInterface.AllowLogin; }
        }

        /// <summary>
        /// Gets a value indicating whether it is allowed to exit the current domain. This is used by <see cref="BaseUIProvider.AllowApplicationExit"/> when the application exit is initiated.
        /// </summary>
        /// <param name="shutDownMessage">Gets the message to display if AllowShutDown returns false.</param>
        /// <returns>True if shut down is allowed.</returns>
        public static bool AllowShutDown(out string shutDownMessage)
        {
            return loginInterface.AllowShutDown(out shutDownMessage);
        }

        /// <summary>
        /// Displays the user login dialog and initializes login.
        /// </summary>
        /// <returns>The resulting UserContext, or null if no login was performed.</returns>
        public static UserContext LoginUser()
        {
            UserManagerProxy userManager = UserManagerProxy.Current;
            if (userManager == null) return null;

            // A user must be logged out before another login; calling this twice without
            // LogoutUser throws.
            if (currentUser != null)
                throw new InvalidOperationException("Cannot log in when there still exists a logged in user.");

            using (LoginForm loginForm = new LoginForm())
            {
                loginForm.UserManager = UserManagerProxy.Current;
                DialogResult result = loginForm.ShowDialog(BaseUIProvider.MainForm);

                
                if (result == DialogResult.OK)
                {             
                    // This is set on OK even when the dialog yields no session, so HasLoggedIn
                    // means a login was accepted, not that a user is current.
                    hasLoggedIn = true;

                    LoginSession session = loginForm.Session;
                    if (session != null)
                    {
                        session.TakeOwnership(); //this ensures that the session stays open.

                        UserInfo user = null;
                        AccessToken accessToken = userManager.GetAccessToken(session.SessionId);
                        if (accessToken != null)
                        {
                            user = userManager.GetUserInfo(accessToken.UserId);
                        }
                        // When no access token or user info exists for the session the dialog
                        // returned, the session is released and no user is logged in.
                        if (user == null)
                        {
                            session.Release();
                            return null;
                        }
                        currentUser = new UserContext(user.LoginName, user.FullName, session);
                        SessionTracker.SetGlobalSessionId(session.SessionId, user);
                        if (loginInterface != null)
                        {
                            loginInterface.UserLoggedIn(currentUser);
                        }
                    }
                }
            }

            // Returns null when the dialog is cancelled or when no session is returned.
            return currentUser;
        }

        /// <summary>
        /// Logs in the currently logged in OS user.
        /// </summary>
        public static UserContext LoginCurrentUser()
        {
            UserManagerProxy userManager = UserManagerProxy.Current;
            if (userManager == null) return null;

            try
            {
                // Set before the attempt, so it stays true even when the login fails.
                hasLoggedIn = true;

                LoginSession session = UserManagerProxy.LoginCurrentUser(userManager);
                session.TakeOwnership(); //this ensures that the session stays open.
                
                AccessToken accessToken = userManager.GetAccessToken(session.SessionId);

                UserInfo user = userManager.GetUserInfo(accessToken.UserId);
                currentUser = new UserContext(user.LoginName, user.FullName, session);
                SessionTracker.SetGlobalSessionId(session.SessionId, user);
                if (loginInterface != null)
                {
                    loginInterface.UserLoggedIn(currentUser);
                }

                return currentUser;
            }
            catch (UnauthorizedAccessException)
            {
                // Do nothing.
            }
            catch (ProxyDisconnectedException)
            {
                // Do nothing.
            }
            catch (Exception ex)
            {
                ExceptionManager.UnexpectedException(ex, true);
            }

            return null;
        }

        /// <summary>
        /// Initilizes a login as anonymous user.
        /// </summary>
        /// <remarks>
        /// <para>This will only work if the anonymous user is allowed to log in.</para>
        /// </remarks>
        /// <returns>The resulting UserContext for the anonymous session.</returns>
        public static UserContext LoginAnonymous()
        {
            if (currentUser != null)
                throw new InvalidOperationException("A user is already logged in.");

            // No server session is made; the shared AnonymousUser context is used and the global
            // session id is left as it is.
            currentUser = AnonymousUser;
            loginInterface.UserLoggedIn(currentUser);
            return currentUser;
        }

        /// <summary>
        /// Logs out the currenlty logged in user, if any.
        /// </summary>
        /// <returns>True if the logout was successful; otherwise false. Logout may be denied e.g. if there exists running jobs.</returns>
        public static bool LogoutUser()
        {
            // With no user logged in there is nothing to log out, and false is returned.
            if (currentUser != null)
            {
                currentUser.Logout();
                currentUser = null;
                // Local state is cleared before the domain is told, so the user is logged out even
                // when the callback reports failure.
                SessionTracker.SetGlobalSessionId(SessionId.Empty, null);
                
                if (loginInterface != null)
                {
                    return loginInterface.UserLoggedOut();
                }
            }

            return false;
        }

        /// <summary>
        /// Indends whether the MainForm should close when logout occurs.
        /// </summary>
        /// <remarks>The closing does not occur for the root. There is always a user logged in for the root domain.</remarks>
        public static bool CloseOnLogout
        {
            // Only true while a user is logged in and the domain interface asks for it.
            get { return currentUser != null && loginInterface != null && loginInterface.CloseOnLogout; }
        }

        /// <summary>
        /// Informs that this domain is beginning to exit, and informs the login manager wheter a shut down was requested.
        /// </summary>
        /// <param name="shutDownRequested">True if shut down was requested, false if just logout was requested.</param>
        public static void BeginDomainExit(bool shutDownRequested)
        {
            loginInterface.BeginDomainExit(shutDownRequested);
        }

        /// <summary>
        /// Called when the logged in user has been suspended.
        /// </summary>
        public static void UserSuspended()
        {
            // A suspension with no logged-in user is ignored.
            if (currentUser != null)
            {
                loginInterface.UserSuspended();
            }
        }
    }
}
