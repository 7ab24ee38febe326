/*
 * Static controller for the application's GUI, for both the desktop and the embedded variant.
 * Startup runs in a fixed order: GetApplicationArguments or InitApplication (or InitEmbeddedShell)
 * parse arguments and registry data and register types, readers, writers and calculators; Startup
 * creates the main-thread invoker; SetMainForm builds commands, menus and toolbars and starts the
 * idle timer; InitOutlookBar creates the explorer tabs; Run connects and enters the message loop.
 * UI commands come in through processCommand and updateCommand, which use the active MDI child to
 * pick documents for saving, signing, exporting and analysis. Exits go through RequestExit or
 * ForceExit, which set s_exitAction, the shared flag that mainForm_closing and
 * DocumentForm_Closing check. A one-second timer plus thread-local mouse and keyboard hooks count
 * idle seconds and call Suspend, which hides the thread's windows until Resume or Activate.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Threading;

using Microsoft.Win32;

using GaltaVan;
using GaltaVan.Diagnostics;
using GaltaVan.Documents;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Lock;
using GaltaVan.Util;
using GaltaVan.Viewers;
using GaltaVan.Viewers.Wfc;
using GaltaVan.UI;
using GaltaVan.WinForms;
using GaltaVan.WinInterop;
using GaltaVan.UI.Plots;
using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Results;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.UI.Plots;
using GaltaVan.LabAssistant.Report;
using GaltaVan.LabAssistant.Report.Graph;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Util.HugeHistory;
using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Analysis.TableAlgebra;
using GaltaVan.LabAssistant.Analysis.TableAlgebra.UI;

using GaltaVan.LabAssistant.DataSets;
using GaltaVan.LabAssistant.ResultsDb;
using GaltaVan.LabAssistant.ResultsDb.UI;

using GaltaVan.LabAssistant.Security;
using GaltaVan.LabAssistant.Experiments.Controllers;
using GaltaVan.LabAssistant.UI.Wizards;
using System.Runtime.InteropServices;
using MethodInvoker = System.Windows.Forms.MethodInvoker;

#endregion

namespace GaltaVan.LabAssistant.AppBase
{
    /// <summary>
    /// This class contains the controlling code for the GUI part of Lab Assistant.
    /// </summary>
    public class LabAssistantBase
    {
        /// <summary>
        /// Button content width shared by every explorer toolbar; InitOutlookBar also builds the
        /// outlook bar width from it.
        /// </summary>
        public const int ListButtonWidth = 128;
        public const int ListButtonDevicesHeight = 80;
        /// <summary>
        /// Height of the buttons in the toolbars that CreateControlToolbarAndPage creates.
        /// </summary>
        public const int ListButtonHeight = 96;
        /// <summary>
        /// Border width in pixels; InitOutlookBar counts it twice per side when sizing the outlook
        /// bar.
        /// </summary>
        private const int BorderSize = 2;

        /// <summary>
        /// Indices into TabNames and TabImages. The two arrays below must keep the same order as
        /// these constants, because each index picks both the tab's resource text and its bitmap.
        /// </summary>
        private const int DevicesIndex = 0;
        private const int ExperimentsIndex = 1;
        private const int ResultsIndex = 2;
        private const int ReportsIndex = 3;
        private const int EmbeddedResultsIndex = 4;
        private const int GraphsIndex = 5;

        /// <summary>
        /// Class logger, used mainly to trace the exit and shutdown paths.
        /// </summary>
        static readonly GaltaVan.Diagnostics.IDetailedLogger dbgLogger
            = LoggerManager.GetLogger(typeof(LabAssistantBase));

        /// <summary>
        /// TabNames holds resource keys passed to LabAssistantResources.GetDefaultString when a tab
        /// gets no explicit text; TabImages holds the bitmap resource names loaded beside this
        /// type.
        /// </summary>
        static readonly String[] TabNames = { "devices", "experiments", "resultsAndDataFiles", "reports", "resultsFiles", "graphs" };
        static readonly String[] TabImages = { "devices_sm.bmp", "experiment_sm.bmp", "results_sm.bmp", "report_sm.bmp", "results_sm.bmp", "report_sm.bmp" };

        /// <summary>
        /// Checked first in ResumeExperiments; while it is false, neither the change handler nor
        /// the restart dialog is set up.
        /// </summary>
        static bool isEnabledResumeExperiments = true;
        /// <summary>
        /// True while a RestartExperimentForm is shown modally, so the resume-changed handler does
        /// not open a second one on top of it.
        /// </summary>
        static bool showingResumeDialog = false;

        /// <summary>
        /// The MDI main form, stored by SetMainForm. Most methods use it as dialog owner, as the
        /// source of ActiveMdiChild, and for marshalling to the UI thread, so they need SetMainForm
        /// to have run first.
        /// </summary>
        static Form mainForm;
        /// <summary>
        /// Created at most once, by Startup or SetMainForm, whichever runs first, and registered as
        /// DelegateDispatcher.MainThreadInvoker.
        /// </summary>
        static MainThreadForm mainThreadForm = null;  // Used to invoke on the main thread.
        static ExperimentExplorer experimentExplorer = null;
        static ResultsExplorer resultsExplorer = null;
        static ReportsExplorer reportsExplorer = null;

        /// <summary>
        /// Set by the "/c-" or "/c0" argument; CheckConnect then skips the device connection even
        /// when Run was asked to auto-connect.
        /// </summary>
        static bool s_disableAutoConnect = false;
        /// <summary>
        /// The autoConnect value given to Run, kept so that a later UserManager_Connected callback
        /// repeats CheckConnect with the same choice.
        /// </summary>
        static bool s_autoConnect;
        /// <summary>
        /// Stays None until RequestExit or ForceExit accepts an exit. While it is None,
        /// mainForm_closing cancels every close, and DocumentForm_Closing only skips its
        /// dirty-document prompt once it is set.
        /// </summary>
        static DomainExitAction s_exitAction = DomainExitAction.None;
        /// <summary>
        /// True only after ForceExit; ShutDownApplication then keeps the huge histories instead of
        /// deleting them.
        /// </summary>
        static bool s_forcedExit = false;

        /// <summary>
        /// Set together with overriddenUserManagerConnection when a "/U" argument parses;
        /// UserManagerConnectionInfo then returns the override instead of the stored settings.
        /// </summary>
        static bool hasOverriddenUserManagerConnection = false;
        static GaltaVan.LabAssistant.Security.ServerConnectionInfo overriddenUserManagerConnection;

        /// <summary>
        /// Speed-up factor from "/speedup:" or the registry; InitSpeedUp applies it only when its
        /// Valid flag is set.
        /// </summary>
        static DoubleEx speedUp;

        /// <summary>
        /// Pairs of analyser and menu item, searched by reference in getMenuItemFor.
        /// </summary>
        static ArrayList analyserMenuItems = new ArrayList();

        /// <summary>
        /// The outlook bar stored by InitOutlookBar; the VIEW_* commands switch its selected tab.
        /// </summary>
        static OutlookTabControl outlookBar;

        /// <summary>
        /// Has the same signature as ForceExit, so ForceExit can re-invoke itself on the UI thread
        /// through Control.Invoke.
        /// </summary>
        private delegate void DomainExitMethodInvoker(DomainExitAction value);

        /// <summary>
        /// Links one results analyser to the menu item that runs it; getMenuItemFor compares the
        /// analyser field by reference.
        /// </summary>
        class AnalyserMenuItem
        {
            internal IResultsAnalyser analyser;
            internal MenuItem item;

            internal AnalyserMenuItem(IResultsAnalyser analyser, MenuItem item)
            {
                this.analyser = analyser;
                this.item = item;
            }
        }

        /// <summary>
        /// Document browser given to BaseUIProvider.Init in SetMainForm. On an embedded system it
        /// opens only results files through the embedded dialog; on the desktop it uses the
        /// database file dialog, with a filter built from the readers registered for the requested
        /// types.
        /// </summary>
        class DocumentBrowser : IDocumentBrowser
        {
            /// <summary>
            /// Returns every selected document that could be read. Cancelling gives an empty array,
            /// never null, and files whose read throws IOException are left out. Other exceptions
            /// from the reader reach the caller.
            /// </summary>
            public IDocument[] BrowseAndOpenDocuments(IWin32Window owner, Type[] documentTypes, string settingsName)
            {
                AbstractFile[] abstractFiles = null;
                if (LabAssistantCore.IsEmbedded)
                {
                    // On an embedded system documentTypes must be exactly one entry,
                    // ResultsDocument. Anything else throws ArgumentException before any dialog
                    // opens.
                    if (documentTypes == null || documentTypes.Length != 1 || documentTypes[0] != typeof(ResultsDocument))
                    {
                        throw new ArgumentException("Only results files can be opened on an embedded system.");
                    }

                    using (OpenEmbeddedFileDialog constFileDlg = new OpenEmbeddedFileDialog())
                    {
                        // The caller's settingsName is passed on as the dialog's AppDataName;
                        // OpenResultsFile uses "ResultsBrowser" and openReport uses
                        // "ReportBrowser".
                        constFileDlg.AppDataName = settingsName;
                        // A null owner falls back to the main form, so the dialog is always modal
                        // to some window.
                        if (owner == null)
                        {
                            // Default owner
                            owner = BaseUIProvider.MainForm;
                        }

                        // The embedded dialog is shown through BaseUIProvider.ShowDialog, while
                        // the desktop dialog below calls its own ShowDialog.
                        if (BaseUIProvider.ShowDialog(constFileDlg, owner) == DialogResult.OK)
                        {
                            abstractFiles = constFileDlg.Files;
                        }
                    }
                }
                else
                {
                    using (OpenDbFileDialog constFileDlg = new OpenDbFileDialog())
                    {
                        // The filter lists the file types of the readers registered for
                        // documentTypes, which are the readers added in InitApplication.
                        string documentFilter = DocumentManager.GetReaderFilterString(documentTypes, true, false);
                        constFileDlg.Filter = documentFilter;
                        constFileDlg.Multiselect = true;
                        constFileDlg.AppDataName = settingsName;
                        if (owner == null)
                        {
                            // Default owner
                            owner = BaseUIProvider.MainForm;
                        }

                        if (constFileDlg.ShowDialog(owner) == DialogResult.OK)
                        {
                            abstractFiles = constFileDlg.Files;
                        }
                    }
                }

                if (abstractFiles != null)
                {
                    // Shows the wait cursor while the files are read; the previous cursor is
                    // restored after the loop.
                    Cursor origCursor = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;

                    // Open the selected documents.
                    ArrayList docs = new ArrayList();
                    ArrayList failedRead = new ArrayList();
                    // Each file is read on its own, so one failure does not stop the rest. For
                    // example, with three files selected and the second throwing IOException, the
                    // result holds two documents and one error message is shown.
                    for (int i = 0; i < abstractFiles.Length; i++)
                    {
                        AbstractFile aFile = abstractFiles[i];
                        try
                        {
                            IDocument doc = DocumentManager.ReadDocument(aFile, documentTypes);
                            docs.Add(doc);
                        }
                        catch (IOException)
                        {
                            failedRead.Add(aFile);
                        }
                    }
                    Cursor.Current = origCursor;

                    // One message is shown however many files failed, and it does not name them.
                    if (failedRead.Count > 0)
                    {
                        LabAssistantMessage.Show(BaseUIProvider.MainForm, "fileOpenFailed", MessageBoxButtons.OK, MessageBoxIcon.Error,
                            MessageBoxDefaultButton.Button1);
                    }

                    // Copies the untyped list into the typed array the interface returns.
                    IDocument[] result = new IDocument[docs.Count];
                    docs.CopyTo(result);
                    return result;
                }
                else
                {
                    return new IDocument[0];
                }
            }

            /// <summary>
            /// Single-file version of BrowseAndOpenDocuments with the same embedded restriction. It
            /// returns null when the dialog is cancelled or when reading throws IOException, after
            /// showing the error message.
            /// </summary>
            public IDocument BrowseAndOpenDocument(IWin32Window owner, Type[] documentTypes, string settingsName)
            {
                AbstractFile abstractFile = null;
                if (LabAssistantCore.IsEmbedded)
                {
                    if (documentTypes == null || documentTypes.Length != 1 || documentTypes[0] != typeof(ResultsDocument))
                    {
                        throw new ArgumentException("Only results files can be opened on an embedded system.");
                    }

                    using (OpenEmbeddedFileDialog constFileDlg = new OpenEmbeddedFileDialog())
                    {
                        constFileDlg.AppDataName = settingsName;
                        if (owner == null)
                        {
                            // Default owner
                            owner = BaseUIProvider.MainForm;
                        }

                        if (BaseUIProvider.ShowDialog(constFileDlg, owner) == DialogResult.OK)
                        {
                            abstractFile = constFileDlg.File;
                        }
                    }
                }
                else
                {
                    using (OpenDbFileDialog constFileDlg = new OpenDbFileDialog())
                    {
                        string documentFilter = DocumentManager.GetReaderFilterString(documentTypes, true, false);
                        constFileDlg.Filter = documentFilter;
                        // Single selection, so the dialog's File property holds the one chosen
                        // file.
                        constFileDlg.Multiselect = false;
                        constFileDlg.AppDataName = settingsName;
                        if (owner == null)
                        {
                            // Default owner
                            owner = BaseUIProvider.MainForm;
                        }

                        if (constFileDlg.ShowDialog(owner) == DialogResult.OK)
                        {
                            abstractFile = constFileDlg.File;
                        }
                    }
                }

                if (abstractFile != null)
                {
                    Cursor origCursor = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    // The finally restores the cursor on both the successful return and the
                    // failure path.
                    try
                    {
                        return DocumentManager.ReadDocument(abstractFile, documentTypes);
                    }
                    catch (IOException)
                    {
                        LabAssistantMessage.Show(BaseUIProvider.MainForm, "fileOpenFailed", MessageBoxButtons.OK, MessageBoxIcon.Error,
                            MessageBoxDefaultButton.Button1);
                    }
                    finally
                    {
                        Cursor.Current = origCursor;
                    }
                }

                // Reached on cancel, when no file was chosen, or after a failed read.
                return null;
            }
        }

        /// <summary>
        /// Registered through RootReferencesRetriever.Init in InitApplication. It supplies root
        /// references for the tracked devices, the open data-set documents and the experiments.
        /// </summary>
        class StdRootReferencesRetriever : RootReferencesRetriever
        {
            /// <summary>
            /// One reference per device, in the order DeviceTracker returns them.
            /// </summary>
            public override RootReference[] GetDeviceRootReferences()
            {
                Device[] devices = DeviceTracker.Current.GetDevices();
                RootReference[] result = new RootReference[devices.Length];
                for (int i = 0; i < devices.Length; i++)
                {
                    result[i] = DeviceRootReference.GetRootReference(devices[i]);
                }

                return result;
            }

            /// <summary>
            /// Only DataSetDocument instances get a reference, so the result can be shorter than
            /// DocumentManager.Documents.
            /// </summary>
            public override RootReference[] GetDocumentRootReferences()
            {
                IDocument[] documents = DocumentManager.Documents;
                ArrayList result = new ArrayList();
                for (int i = 0; i < documents.Length; i++)
                {
                    DataSetDocument dataSetDocument = documents[i] as DataSetDocument;
                    if (dataSetDocument != null)
                    {
                        result.Add(DocumentRootReference.GetRootReference(dataSetDocument, false));
                    }
                }
                return (RootReference[])result.ToArray(typeof(RootReference));
            }

            /// <summary>
            /// Builds one reference per experiment through its client cache. An experiment whose
            /// cache lookup fails with a communication exception is left out; any other exception
            /// is rethrown.
            /// </summary>
            public override RootReference[] GetExperimentRootReferences()
            {
                Experiment[] experiments = ExperimentTracker.Current.GetExperiments();
                // Capacity is sized for every experiment, but skipped experiments make the list
                // shorter.
                List<RootReference> result = new List<RootReference>(experiments.Length);
                for (int i = 0; i < experiments.Length; i++)
                {
                    try
                    {
                        ExperimentControllerClientCache cache = ExperimentControllerClientManager.GetClientCache(experiments[i]);
                        result.Add(cache.ExperimentRootReference);
                    }
                    catch (Exception ex)
                    {
                        if (!ExceptionManager.IsCommunicationException(ex))
                        {
                            throw;
                        }
                    }
                }

                return result.ToArray();
            }
        }

        static DeviceTabTracker deviceTabTracker;
        static ControlToolBar expToolBar;
        static ControlToolBar resultsToolBar;
        static ControlToolBar reportsToolBar;

        /// <summary>
        /// Private constructor: everything in the class is static.
        /// </summary>
        private LabAssistantBase()
        {
            // No instances allowed.
        }

        /// <summary>
        /// The action accepted by RequestExit or ForceExit, or None while no exit is under way.
        /// </summary>
        public static DomainExitAction ExitAction
        {
            get { return s_exitAction; }
        }
        
        /// <summary>
        /// True once RequestExit or ForceExit has set an exit action.
        /// </summary>
        public static bool AppClosing
        {
            get { return s_exitAction != DomainExitAction.None; }
        }

        /// <summary>
        /// Document forms whose Closing, Closed and Disposed events are already hooked. It stops
        /// DocumentShower_DocumentFormShown from subscribing twice, and entries leave it on Closed
        /// or Disposed.
        /// </summary>
        static ArrayList documentForms = new ArrayList();
        /// <summary>
        /// Dialogs registered by callers through AddActiveDialog and RemoveActiveDialog.
        /// </summary>
        static ArrayList activeDialogs = new ArrayList();
        /// <summary>
        /// Gets the forms that are currently displayed as dialogs.
        /// </summary>
        public static Form[] ActiveDialogs
        {
            // Returns a new array, so callers can walk it while dialogs are added or removed.
            get { return (Form[])activeDialogs.ToArray(typeof(Form)); }
        }

        /// <summary>
        /// Add a form to the list of currently displayed dialogs.
        /// </summary>
        /// <param name="form">The form to add.</param>
        public static void AddActiveDialog(Form form)
        {
            activeDialogs.Add(form);
        }

        /// <summary>
        /// Remove a form from the list of currently displayed dialogs.
        /// </summary>
        /// <param name="form">The form to remove.</param>
        public static void RemoveActiveDialog(Form form)
        {
            activeDialogs.Remove(form);
        }

        /// <summary>
        /// Retrieves the application settings specified as arguments.
        /// </summary>
        /// <param name="args">An array with the arguments.</param>
        public static void GetApplicationArguments(string[] args)
        {
            // Recognises only "/noreg" and "/U…"; every other argument is ignored here.
            // getArguments handles the full set.
            for (int i = 0; i < args.Length; i++)
            {
                String s = args[i];

                // Exact, case-sensitive match; it turns off every registry read done by
                // getRegistryData and InitSpeedUp.
                if (s == "/noreg")
                {
                    LabAssistantCore.RetrieveRegistryData = false;
                }
                else if (s.Length >= 2 && s[0] == '/')
                {
                    char ch = s[1];
                    switch (ch)
                    {
                        case 'U':
                            try
                            {
                                // Everything after "/U" is parsed as a connection, with the
                                // security server's default remoting port as fallback. A parse
                                // failure is only written to the console and leaves any earlier
                                // override in place.
                                overriddenUserManagerConnection = ServerConnectionRegistryUtil.ParseServerConnectionInfoExArg(s.Substring(2), SecurityServerDefaultSettings.DefaultRemotingPort);
                                hasOverriddenUserManagerConnection = true;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the arguments passed when Lab Assistant started.
        /// </summary>
        /// <param name="args">An array with the arguments.</param>
        static void getArguments(string[] args)
        {
            // Arguments are handled in order, so a later switch overrides an earlier one for the
            // same setting. The switch on the second character is case-sensitive: "/u" sets the
            // user level and "/U" the user manager connection.
            for (int i = 0; i < args.Length; i++)
            {
                String s = args[i];

                if (s == "/noreg")
                {
                    LabAssistantCore.RetrieveRegistryData = false;
                }
                else if (s.ToLower().StartsWith("/speedup:"))
                {
                    speedUp = (DoubleEx)int.Parse(args[i].Substring("/speedup:".Length));
                }
                else if (s.Length >= 2 && s[0] == '/')
                {
                    char ch = s[1];
                    switch (ch)
                    {
                        // "/r" followed by a host adds one more TCP server connection, e.g.
                        // "/rlabhost" adds labhost. A bare "/r" is ignored.
                        case 'r':
                            if (s.Length > 2)
                            {
                                string ipAddress = s.Substring(2);

                                ServerConnectionInfo connectionInfo = new TcpServerConnectionInfo(ipAddress);
                                ServerConnectionTracker.AddAdditionalServerConnection(connectionInfo);
                            }
                            break;
                        // "/u" followed by a number sets the user level by casting, e.g. "/u2"
                        // becomes (UserLevel)2; the cast does not check the range. Non-numeric
                        // text is reported through Unexpected.exception and the level stays as it
                        // was.
                        case 'u':
                            if (s.Length > 2)
                            {
                                try
                                {
                                    LabAssistantSettings.SetUserLevel((UserLevel)int.Parse(s.Substring(2)));
                                }
                                catch (FormatException ex)
                                {
                                    Unexpected.exception(ex);
                                }
                            }
                            break;
                        case 'U':
                            try
                            {
                                overriddenUserManagerConnection = ServerConnectionRegistryUtil.ParseServerConnectionInfoExArg(s.Substring(2), SecurityServerDefaultSettings.DefaultRemotingPort);
                                hasOverriddenUserManagerConnection = true;
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(ex.Message);
                            }
                            break;
                        // Only a three-character argument counts: "/c-" or "/c0" disables
                        // auto-connect, while "/c1" or "/c--" has no effect.
                        case 'c':
                            if (s.Length == 3)
                            {
                                if (s[2] == '-' || s[2] == '0')
                                {
                                    s_disableAutoConnect = true;
                                }
                            }
                            break;

                    }
                }
            }
        }

        /// <summary>
        /// Reads various information from the registry.
        /// </summary>
        static void getRegistryData()
        {
            // "/noreg" skips the whole method.
            if (!LabAssistantCore.RetrieveRegistryData)
            {
                return;
            }

            // Reads the application's subkey under HKEY_CURRENT_USER; when the key does not exist,
            // nothing is added.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\GaltaVan\\LabAssistant"))
            {
                if (key != null)
                {
                    // Routers is expected to be a multi-string value. Any other stored type makes
                    // the cast throw InvalidCastException, which the handler below swallows, so no
                    // servers are added.
                    string[] ipAddresses = (string[])key.GetValue("Routers", null);
                    // The cast of RouterNames is inside the try as well, so a RouterNames value of
                    // the wrong type also results in no servers being added.
                    try
                    {
                        if (ipAddresses != null)
                        {
                            string[] names = (string[])key.GetValue("RouterNames", null);
                            // Names are used only when RouterNames exists and has exactly one
                            // entry per address, matched by position. For example, two routers and
                            // one name means both are added without names.
                            if (names != null && names.Length == ipAddresses.Length)
                            {
                                for (int i = 0; i < ipAddresses.Length; i++)
                                {
                                    // The server id is not known from the registry, so
                                    // ServerId.Empty is passed with the name and address.
                                    ServerConnectionInfo connectionInfo = new TcpServerConnectionInfo(names[i], ServerId.Empty, ipAddresses[i]);
                                    ServerConnectionTracker.AddAdditionalServerConnection(connectionInfo);
                                }
                            }
                            else
                            {
                                for (int i = 0; i < ipAddresses.Length; i++)
                                {
                                    ServerConnectionInfo connectionInfo = new TcpServerConnectionInfo(ipAddresses[i]);
                                    ServerConnectionTracker.AddAdditionalServerConnection(connectionInfo);
                                }
                            }
                        }
                    }
                    catch (InvalidCastException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// The command line wins: the registry is read only when "/speedup:" gave no valid value
        /// and registry reads are allowed. SmoothedTime.enforceSmoothedTimes is called in every
        /// case.
        /// </summary>
        private static void InitSpeedUp()
        {
            // Read the speed-up factor from the registry.
            if (!speedUp.Valid && LabAssistantCore.RetrieveRegistryData)
            {
                // The factor comes from HKEY_LOCAL_MACHINE, unlike the router list, which comes
                // from the current user's hive.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\GaltaVan\\LabAssistant"))
                {
                    if (key != null)
                    {
                        // The value is unboxed as int, so it must be stored as a DWORD. When the
                        // key exists but the value does not, the default 1 is used.
                        double speedUpSetting = (int)key.GetValue("SpeedUpFactor", 1);
                        speedUp = (DoubleEx)speedUpSetting;
                    }
                }
            }

            // Only a valid factor replaces SmoothedTime.SpeedUpFactor; otherwise the factor
            // SmoothedTime already has stays.
            if (speedUp.Valid)
            {
                SmoothedTime.SpeedUpFactor = speedUp.Value;
            }

            SmoothedTime.enforceSmoothedTimes();
        }

        /// <summary>
        /// A "/U" override wins; otherwise the stored setting is used. InitApplication passes this
        /// to UserManagerProxy.InitCurrent.
        /// </summary>
        public static ServerConnectionInfo UserManagerConnectionInfo
        {
            get
            {
                if (hasOverriddenUserManagerConnection)
                    return overriddenUserManagerConnection;
                else
                    return LabAssistantSettings.UserManagerConnectionInfo;
            }
        }

        /// <summary>
        /// Prefers the results database connection the user manager server supplies and falls back
        /// to the client settings. It needs UserManagerProxy.Current, so it is only read after
        /// InitApplication.
        /// </summary>
        static ServerConnectionInfo ResultsDbConnectionInfo
        {
            get
            {
                // Use default if not given by server.
                ServerConnectionInfo resultsDbConnectioInfo = UserManagerProxy.Current.ResultsDbConnectionInfo;
                if (resultsDbConnectioInfo != null)
                    return resultsDbConnectioInfo;
                else
                    return ClientSettings.ResultsDbConnectionInfo;
            }
        }

        /// <summary>
        /// Lighter startup for the embedded shell: it adds the loopback connection, parses
        /// arguments, applies the speed-up, registers two table reducers and reads the registry. It
        /// installs no exception handlers and does not initialise LabAssistantCore.
        /// </summary>
        public static void InitEmbeddedShell(string[] args)
        {
            // For now the embedded system can only connect locally.
            ServerConnectionInfo connectionInfo = new TcpServerConnectionInfo("127.0.0.1");
            // The loopback connection is added before the arguments and registry are read, so
            // servers from "/r" and the registry come after it.
            ServerConnectionTracker.AddAdditionalServerConnection(connectionInfo);

            // Arguments are parsed before InitSpeedUp and getRegistryData, so "/speedup:" takes
            // precedence over the registry factor and "/noreg" suppresses both registry reads.
            getArguments(args);
            InitSpeedUp();

            // Register the default data set reducers
            TableReducer.RegisterReducer();
            TableReducer2.RegisterReducer();

            getRegistryData();
        }

        /// <summary>
        /// Initializes the class before the main form is created.
        /// </summary>
        /// <param name="args">An array with the program arguments.</param>
        public static bool InitApplication(string[] args, bool isEmbedded)
        {
            // Both UI-thread exceptions and those reported to ExceptionManager end up in
            // OnThreadException.
            Application.ThreadException += new ThreadExceptionEventHandler(OnThreadException);
            ExceptionManager.UnhandledException += new ThreadExceptionEventHandler(OnThreadException);

            // For now the embedded system can only connect locally.
            ServerConnectionInfo connectionInfo = new TcpServerConnectionInfo("127.0.0.1");
            // The loopback connection is added on the desktop as well, before any "/r" or registry
            // servers.
            ServerConnectionTracker.AddAdditionalServerConnection(connectionInfo);

            getArguments(args);
            InitSpeedUp();

            // Picks the application type from isEmbedded; the LabAssistantCore.IsEmbedded checks
            // throughout this class depend on it.
            LabAssistantCore.Init(isEmbedded ? ApplicationType.Embedded : ApplicationType.Desktop);
            LabAssistantCore.InitRemotingClient();

            // Things that need to be created or initialized before creating a server connection:
            PolynomialBaselineDefinition.registerType();
            TableSectionsValue.registerType();
            DeviceRootValue.RegisterType();
            ExperimentRootValue.RegisterType();

            // Registers the table calculator functions, ahead of the streamer and reducer
            // registrations further down.
            TableCalculator.RegisterFunctions();

            // Lets AbstractFileConverter handle database files; ForceExit later uses
            // AbstractFileConverter.CreateDataSet to record file locations in the autosave record.
            AbstractFileConverter.RegisterConverter(new DbFileConverter());

            DeviceCacheManager.RegisterDeviceRootValueCacheManager();

            // Registers the table algebra implementations and the calculator property-editor
            // implementations used by the table analysis UI.
            TableAlgebraImplRegistrator.RegisterAlgebraImplementations();
            TableCalculatorPropEditorImplRegistrator.RegisterImplementations();
            SourceColumnSelectorImpl.Register();

            // Should be called before creating, or retrieving, any streamers
            TableReducer.RegisterReducer();
            TableReducer2.RegisterReducer();
            IterativeAreaPenaltyTableReducer.RegisterReducer();
            ExperimentTableReducer.RegisterReducer();
            ExperimentTableReducer2.RegisterReducer();

            AddToTableSelectorImpl.Register();
            AddTableToDestSelectorImpl.Register();
            SourceColumnSelectorImpl.Register();

            // Read after argument parsing, so "/noreg" applies and registry servers are added
            // after the loopback and "/r" connections.
            getRegistryData();

            // Creates the user manager proxy from the "/U" override or the settings; CheckConnect,
            // Run and the command handlers all go through UserManagerProxy.Current afterwards.
            ServerConnectionInfo connectionInfo2 = UserManagerConnectionInfo;
            UserManagerProxy.InitCurrent(connectionInfo2);

            // Installs the retriever that supplies device, document and experiment root
            // references.
            RootReferencesRetriever.Init(new StdRootReferencesRetriever());

            // Only constructing the factory matters; the new instance is not stored.
            new GUIFactoryWFC();

            // Register document writers and readers.
            DocumentManager.RegisterReader(typeof(LabAssistantResultsFileReader));
            // Only results and report readers are registered, so DocumentBrowser and OpenDocument
            // can open only those two kinds of document.
            DocumentManager.RegisterReader(typeof(LabAssistantReportFileReader));

            // The registered writers are what saveDocumentAs offers in its filter; a document type
            // with no writer gets the internal-error message there.
            DocumentManager.RegisterWriter(typeof(LabAssistantResultsFileWriter));
            DocumentManager.RegisterWriter(typeof(ExperimentFileWriter));
            DocumentManager.RegisterWriter(typeof(LabAssistantReportFileWriter));

            // Registers the data series exporter that ExportDocument can offer through
            // ImportExportManager.
            ImportExportManager.RegisterExporter(typeof(DataSeriesExporter));

            // Registers the generic controller descriptions that ExperimentControllerClientManager
            // can create experiments from.
            ExperimentControllerClientManager.RegisterController(typeof(SingleResultsGenericExperimentControllerInfo));
            ExperimentControllerClientManager.RegisterController(typeof(NoExperimentInfoGenericExperimentControllerInfo));

            // Register function streamers
            FunctionStreamerDatabase.Instance.RegisterStreamer("ExponentialFunction",
                typeof(ExponentialFunction), new ExponentialFunctionStreamer());

            FunctionStreamerDatabase.Instance.RegisterStreamer("LinearFunction",
                typeof(LinearFunction), new LinearFunctionStreamer());

            FunctionStreamerDatabase.Instance.RegisterStreamer("StockSigmoidalFunction",
                typeof(StockSigmoidalFunction), new StockSigmoidalFunctionStreamer());

            FunctionStreamerDatabase.Instance.RegisterStreamer("TwinExponentialFunction",
                typeof(TwinExponentialFunction), new TwinExponentialFunctionStreamer());

            // Registers the graph and text-format group command processors with the report editor.
            ReportEditor.registerGroupCommandProcessor(typeof(GraphCommandProcessor));
            ReportEditor.registerGroupCommandProcessor(typeof(TextFormatCommandProcessor));

            // Report calculators are written with their full names because classes with the same
            // names exist in the UI.Plots namespace and are registered separately below.
            ReportPlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.Report.Graph.PlotIntegralCalculator));
            ReportPlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.Report.Graph.PlotPeakCalculator));
            ReportPlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.Report.Graph.PlotExpDecayCalculator));
            ReportPlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.Report.Graph.PlotExpDecayZeroCalculator));
            ReportPlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.Report.Graph.PlotExpGrowthCalculator));
            ReportPlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.Report.Graph.PlotExpGrowthZeroCalculator));
            ReportPlotCalculationsManager.RegisterCalculator(typeof(BaselinedPlotIntegralCalculator));
            ReportPlotCalculationsManager.RegisterCalculator(typeof(DoublePlotIntegralCalculator));
            ReportPlotCalculationsManager.RegisterCalculator(typeof(PlotSlopeFitCalculator));
            ReportPlotCalculationsManager.RegisterCalculator(typeof(PlotConstantFitCalculator));

            // Plot calculators for the results plots. RegisterCommonCommands later calls
            // InitCommands on both calculator managers, so these registrations must happen before
            // SetMainForm.
            PlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.UI.Plots.PlotIntegralCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotBaselinedIntegralCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotDoubleIntegralCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotIntegralBaselineIntegralCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotFitIntegralCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotSlopeCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotConstantCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.UI.Plots.PlotExpDecayCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.UI.Plots.PlotExpDecayZeroCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.UI.Plots.PlotExpGrowthCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.UI.Plots.PlotExpGrowthZeroCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotSigmoidFlatLogisticCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotSigmoidSlopedLogisticCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotSigmoidFlatPythagoreanCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotSigmoidSlopedPythagoreanCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotSigmoidFlatDesignCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotSigmoidSlopedDesignCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotPulseExponentialCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotSlopedPulseExponentialCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(PlotTwinExponentialCalculator));
            PlotCalculationsManager.RegisterCalculator(typeof(GaltaVan.LabAssistant.UI.Plots.PlotPeakCalculator));

            // Add-on packages are loaded after all built-in registrations; Startup later starts
            // them.
            LabAssistantCore.LoadAndInitAddOnPackages();

            return true;
        }

        /// <summary>
        /// Creates the main-thread invoker if SetMainForm has not already done so, starts the
        /// add-on packages loaded by InitApplication, and gives AdaptiveReducer the temporary file
        /// name manager from the shared resources made by CreateDomainSharedResources.
        /// </summary>
        public static void Startup(string[] args, LabAssistantDomainSharedResources sharedResources)
        {
            if (mainThreadForm == null)
            {
                mainThreadForm = new MainThreadForm();
                // Reading Handle forces the window handle to be created on the current thread,
                // which is what lets the form marshal delegates to that thread; the value itself
                // is not used.
                IntPtr dummyHandle = mainThreadForm.Handle;
                // Register thret form with the delegate dispatcher.
                DelegateDispatcher.MainThreadInvoker = mainThreadForm;
            }

            LabAssistantCore.StartupAddOnPackages(args);

            AdaptiveReducer.TemporaryFileNameManager = sharedResources.AdaptiveReducerFileNameManager;
        }

        /// <summary>
        /// Stores the main form and wires everything that depends on it: the main-thread invoker
        /// (when Startup has not made it), command registration, BaseUIProvider with the document
        /// browser, menus and toolbars for the desktop or embedded variant, the MDI tracker, close
        /// handlers, hook delegates and the one-second idle timer.
        /// </summary>
        public static void SetMainForm(Form form, bool useFilledChildren)
        {
            mainForm = form;
            if (mainThreadForm == null)
            {
                mainThreadForm = new MainThreadForm();
                IntPtr dummyHandle = mainThreadForm.Handle;
                // Register thret form with the delegate dispatcher.
                DelegateDispatcher.MainThreadInvoker = mainThreadForm;
            }

            // The command manager needs the main form before menus and toolbars are added to it.
            UICommandManager.MainForm = form;

            // Add shared commands
            RegisterCommonCommands();

            DocumentBrowser docBrowser = new DocumentBrowser();

            BaseUIProvider.Init(mainForm, null, docBrowser, useFilledChildren);
            // Every document form that is shown gets its close handlers hooked through
            // DocumentShower_DocumentFormShown.
            BaseUIProvider.DocumentFormShower.DocumentFormShown +=
                new DocumentFormShownEventHandler(DocumentShower_DocumentFormShown);

            // create the interface menus

            if (!LabAssistantCore.IsEmbedded)
            {
                // Only the desktop gets the main menu; the embedded system relies on
                // builtInToolBar.
                UICommandManager.AddMainMenu(UICommandManager.getCommandSet("mainMenu"));
            }

            // Toolbars are added only when a main bar manager exists.
            if (UICommandManager.MainBarManager != null)
            {
                if (LabAssistantCore.IsEmbedded)
                {
                    UICommandManager.AddMainBar("builtInToolBar", true);
                }
                else
                {
                    UICommandManager.AddMainBar("standardToolBar", false);
                    UICommandManager.AddMainBar("predefinedPlotToolBar", false);
                }
            }

            // The MDI tracker lets the command manager follow which document form is active.
            UICommandManager.SetDocumentFormTracker(
                new MdiDocumentFormTracker(mainForm));

            // mainForm_closing cancels closes that RequestExit or ForceExit did not ask for;
            // mainForm_Closed stops the idle timer.
            mainForm.Closing += new CancelEventHandler(mainForm_closing);
            mainForm.Closed += new EventHandler(mainForm_Closed);

            // The hook callbacks are stored in static fields so the delegates stay reachable while
            // the native hooks installed by Hook are using them.
            mouseHookFn = new MouseProc(MouseHookFn);
            keyboardHookFn = new MouseProc(KeyboardHookFn);

            // A tick every 1000 ms, so suspendTimer_Tick counts idle time in whole seconds;
            // mainForm_Closed disposes the timer.
            suspendTimer = new System.Windows.Forms.Timer();
            suspendTimer.Tick += new EventHandler(suspendTimer_Tick);
            suspendTimer.Interval = 1000;
            suspendTimer.Start();
        }

        /// <summary>
        /// Set once CheckConnect has done its one-time work, so repeated Connected events do not
        /// log in, connect or offer the resume dialog again.
        /// </summary>
        static bool securityServerInitialized = false;

        /// <summary>
        /// Runs its work only once, and only after the user manager is connected or security is
        /// off. It sets the results database connection, logs the user in when configured, connects
        /// devices when allowed, and offers to resume experiments. If the user manager is not
        /// reachable yet it returns without setting the flag, and UserManager_Connected calls it
        /// again later.
        /// </summary>
        private static void CheckConnect(bool autoConnect)
        {
            // For example, Run(true) started with "/c-" gives false here: login still happens, but
            // devices are not connected.
            bool tryConnectDevices = autoConnect && !s_disableAutoConnect;

            // No need to check login if we already have.
            if (!securityServerInitialized)
            {
                UserManagerProxy um = UserManagerProxy.Current;
                // Without a connection and with security on, nothing is done and the flag stays
                // false so that a later call retries.
                if (um.IsConnected || um.NoSecurity)
                {
                    ServerConnectionInfo resultsDbConnectionInfo = ResultsDbConnectionInfo;
                    ResultsDbConnector.DefaultResultsDbConnectionInfo = resultsDbConnectionInfo;

                    // Logs in at startup only when nobody is logged in, login is allowed and
                    // LoginAtStartup is set.
                    if (LoginManager.CurrentUser == null && LoginManager.AllowLogin)
                    {
                        // Login user if not already done.
                        if (ClientSettings.LoginAtStartup)
                        {
                            LoginUser(ClientSettings.UseWindowsCredentials);
                        }
                    }

                    // Devices are connected only when auto-connect is wanted, a user is logged in
                    // or security is off, and ConnectAtLogin is set.
                    if (tryConnectDevices)
                    {
                        // Try connect devices
                        if (LoginManager.CurrentUser != null || um.NoSecurity)
                        {
                            if (ClientSettings.ConnectAtLogin)
                            {
                                ConnectDevices();
                            }
                        }
                    }
                    // The resume dialog is offered even when no login happened.
                    ResumeExperiments();
                    securityServerInitialized = true;
                }
            }
        }

        // Used to start a new thread for the GUI.
        public static void Run(bool autoConnect)
        {
            // Stored before the handler is subscribed, so a Connected event that arrives straight
            // away already sees the value.
            s_autoConnect = autoConnect;
            // Subscribes before the direct CheckConnect call, so a connection made later still
            // triggers it; if the proxy is already connected, the direct call does the work and
            // securityServerInitialized blocks a repeat.
            UserManagerProxy.Current.Connected += new EventHandler(UserManager_Connected);
            CheckConnect(s_autoConnect);

            // Gives the results tracker the server connection tracker; ShutDownDomain clears it
            // again.
            ResultsTracker.ServerTracker = Devices.ServerConnectionTracker.Current;

            // Blocks in the message loop until the main form closes, which mainForm_closing allows
            // only after an exit action has been set.
            Application.Run(mainForm);
        }

        /// <summary>
        /// Creates one outlook tab page holding a filling ControlToolBar. A null text means the
        /// resource string for TabNames[index] is used. A negative imageIndex means
        /// TabImages[index] is loaded and appended to the bar's image list; for example, with only
        /// the devices icon in the list, the experiments tab gets index 1.
        /// </summary>
        private static ControlToolBar CreateControlToolbarAndPage(OutlookTabControl outlookBar, int index,
            string text, int imageIndex)
        {
            OutlookTabPage tabPage = new OutlookTabPage();

            ImageList images;
            if (text != null)
            {
                tabPage.Text = text;
            }
            else
            {
                tabPage.Text = LabAssistantResources.GetDefaultString(TabNames[index]);
            }

            if (imageIndex < 0)
            {
                images = outlookBar.ImageList;
                // The new image's index is the list count before it is added.
                imageIndex = images.Images.Count;
                images.Images.Add(ImageLoader.loadBitmapFromResource(typeof(LabAssistantBase), TabImages[index], true));

                tabPage.ImageIndex = imageIndex;
            }
            else
            {
                tabPage.ImageIndex = imageIndex;
            }

            ControlToolBar toolBar = new ControlToolBar();
            // The toolbar fills the tab page and uses the shared button size.
            toolBar.AutoResize = AutoResize.FitToFill;
            toolBar.ButtonContentsSize = new Size(ListButtonWidth, ListButtonHeight);
            tabPage.Controls.Add(toolBar);

            outlookBar.Controls.Add(tabPage);
            return toolBar;
        }

        /// <summary>
        /// Needs SetMainForm to have run first, because the explorers take
        /// BaseUIProvider.DocumentFormShower. It creates a 16×16 image list when the bar has none,
        /// adds the devices icon, builds the experiments and results tabs and, on the desktop only,
        /// the reports tab, then sizes the bar.
        /// </summary>
        public static void InitOutlookBar(OutlookTabControl outlookBar, out DeviceTabTracker deviceTabTracker)
        {
            LabAssistantBase.outlookBar = outlookBar;

            ImageList images = outlookBar.ImageList;
            if (images == null)
            {
                images = new ImageList();
                images.ImageSize = new Size(16, 16);
                outlookBar.ImageList = images;
            }

            // Add the device icon
            int imageIndex = images.Images.Count;
            images.Images.Add(ImageLoader.loadBitmapFromResource(typeof(LabAssistantBase), TabImages[DevicesIndex], true));

            // Create the device toolbar and tab.
            deviceTabTracker = new DeviceTabTracker(outlookBar, imageIndex);
            LabAssistantBase.deviceTabTracker = deviceTabTracker;

            expToolBar = CreateControlToolbarAndPage(outlookBar, ExperimentsIndex, null, -1);
            // The embedded variant uses the "resultsFiles" tab name; the desktop uses
            // "resultsAndDataFiles". Both use the same bitmap.
            resultsToolBar = CreateControlToolbarAndPage(outlookBar,
                LabAssistantCore.IsEmbedded ? EmbeddedResultsIndex : ResultsIndex, null, -1);

            resultsExplorer = new ResultsExplorer(resultsToolBar, BaseUIProvider.DocumentFormShower);
            // The results explorer is created first because the experiment explorer is given a
            // reference to it.
            experimentExplorer = new ExperimentExplorer(expToolBar, BaseUIProvider.DocumentFormShower, resultsExplorer);

            ResultsTracker.ResultsExplorer = resultsExplorer;

            // On an embedded system reportsToolBar and reportsExplorer stay null; updateCommand
            // uses the null toolbar to disable VIEW_REPORTS.
            if (!LabAssistantCore.IsEmbedded)
            {
                reportsToolBar = CreateControlToolbarAndPage(outlookBar, ReportsIndex, null, -1);
                reportsExplorer = new ReportsExplorer(reportsToolBar, BaseUIProvider.DocumentFormShower);
            }

            outlookBar.BorderStyle = ControlBorderStyle.Sunken;

            // Width is button width plus the toolbar's margin on both sides plus the border on
            // both sides counted twice, e.g. 128 + 2×4 + 2×2×2 = 144 when HorizontalMargin is 4.
            outlookBar.Width = ListButtonWidth + resultsToolBar.HorizontalMargin * 2 + BorderSize * 2 * 2;

            OtherDocumentsExplorer.TabControl = outlookBar;
        }

        /// <summary>
        /// Forces the domain to exit.
        /// </summary>
        public static void ForceExit(DomainExitAction exitAction)
        {
            // A second call after an exit decision returns at once, including the nested call made
            // through Invoke.
            if (s_exitAction != DomainExitAction.None)
                return;

            // Only Exit, Restart, Logout and Shutdown are accepted; None or any other value throws
            // ArgumentException.
            if (exitAction != DomainExitAction.Exit &&
                exitAction != DomainExitAction.Restart &&
                exitAction != DomainExitAction.Logout &&
                exitAction != DomainExitAction.Shutdown)
            {
                throw new ArgumentException("exitAction");
            }

            try
            {
                // Invoke is synchronous: the UI-thread call does all the work and this call
                // returns after it.
                if (mainForm.InvokeRequired)
                {
                    mainForm.Invoke(new DomainExitMethodInvoker(ForceExit), exitAction);
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failure while marshalling is reported as unexpected, and the forced exit is
                // abandoned.
                ExceptionManager.UnexpectedException(ex);
                return;
            }

            dbgLogger.Warn("A forced exit has been initiated.");

            // Shut down all experiments (unless logging out).
            if (exitAction != DomainExitAction.Logout)
            {
                foreach (Experiment experiment in ExperimentManager.Local.GetExperiments())
                {
                    experiment.ShutDownExperiment();
                }
            }

            // Takes a snapshot of the MDI children, so closing them inside the loop does not
            // disturb the iteration.
            Form[] childForms = mainForm.MdiChildren;

            // Save all open results documents, that are dirty, in a temp files.
            DataSet rootSet = new DataSet();
            VectorValue autosavedDocuments = new VectorValue();
            rootSet.addValue(autosavedDocuments, "autosavedDocuments");

            string appData = LabAssistantSettings.CommonApplicationDataFolder;
            string autosaveFolder = FileUtilities.appendToPath(appData, @"\Autosave");

            // Every child form is closed whether or not its document was saved.
            for (int i = 0; i < childForms.Length; i++)
            {
                if (childForms[i] is IDocumentContainer)
                {
                    IDocument document = ((IDocumentContainer)childForms[i]).Document;
                    // Only dirty results documents are autosaved; clean ones and other document
                    // types are closed without saving.
                    if ((document is ResultsDocument) && document.IsDirty)
                    {
                        // Only save results document that are dirty.
                        DiskFile temporaryFile = new DiskFile(FileUtilities.getTempFileName(autosaveFolder));
                        // Read before SaveAs so the record keeps the location the document had
                        // before it was written to the temporary file.
                        AbstractFile originalLocation = document.File;
                        try
                        {
                            document.SaveAs(temporaryFile, document.Writer);

                            DataSet fileSet = new DataSet();
                            fileSet.addValue(AbstractFileConverter.CreateDataSet(temporaryFile), "temporaryFile");
                            fileSet.addValue(AbstractFileConverter.CreateDataSet(originalLocation), "documentFile");

                            // An IOException while saving leaves that document out of the record,
                            // but its form is still closed below.
                            autosavedDocuments.Add(fileSet);
                        }
                        catch (IOException)
                        {
                        }
                    }
                }

                // The children are closed before s_exitAction is set further down, so
                // DocumentForm_Closing still runs its checks for them.
                childForms[i].Close();
            }

            // Save the autosaved track info.
            HeadedValue headedValue = new HeadedValue(rootSet);
            try
            {
                HeadedValue.writeHeadedValue(FileUtilities.appendToPath(appData, @"AutosavedResults.dat"), headedValue, "Lab Assistant Autosaved Results", false);
            }
            catch (IOException)
            {
            }

            // The exit action is set immediately before closing the main form, so mainForm_closing
            // no longer cancels the close.
            s_exitAction = exitAction;
            s_forcedExit = true;

            dbgLogger.Info("Closing main form in forced shutdown.");
            mainForm.Close();
        }

        /// <summary>
        /// Checks if it is ok to exit the program.
        /// </summary>
        public static void RequestExit(DomainExitAction exitAction)
        {
            if (exitAction != DomainExitAction.Exit && exitAction != DomainExitAction.Restart &&
                exitAction != DomainExitAction.Logout && exitAction != DomainExitAction.Shutdown)
            {
                throw new ArgumentException("exitAction");
            }

            if (CanLogout(exitAction))
            {
                bool doExit;
                if (exitAction == DomainExitAction.Logout)
                {
                    doExit = true;
                }
                else
                {
                    String shutDownMessage;
                    // Allowed with a message: ask Yes/No and exit only on Yes. Allowed without a
                    // message: exit. Not allowed: show the message if there is one, and do not
                    // exit.
                    if (LoginManager.AllowShutDown(out shutDownMessage))
                    {
                        if (shutDownMessage != null && shutDownMessage.Length > 0)
                        {
                            DialogResult dialogResult = MessageBox.Show(shutDownMessage,
                                LabAssistantCore.ApplicationName, MessageBoxButtons.YesNo,
                                 MessageBoxIcon.Exclamation);

                            doExit = dialogResult == DialogResult.Yes;
                        }
                        else
                        {
                            doExit = true;
                        }
                    }
                    else
                    {
                        if (shutDownMessage != null && shutDownMessage.Length > 0)
                        {
                            MessageBox.Show(shutDownMessage, LabAssistantCore.ApplicationName, MessageBoxButtons.OK,
                                 MessageBoxIcon.Exclamation);

                            doExit = false;
                        }
                        else
                        {
                            doExit = false;
                        }
                    }
                }

                // mainForm.Close still passes through mainForm_closing, which may ask about
                // running experiments and cancel the close.
                if (doExit)
                {
                    s_exitAction = exitAction;
                    s_forcedExit = false;

                    dbgLogger.Info("Closing main form in RequestExit.");
                    mainForm.Close();
                }
            }
        }

        // Should allow shut down, base class always allows it.
        public static bool AllowShutDown(out String shutDownMessage, SessionId initiatingSession)
        {
            shutDownMessage = "";

            if (ExperimentManager.Local.GetExperiments().Length > 0)
            {
                UserContext currentUser = LoginManager.CurrentUser;
                if (currentUser != null && currentUser.Session != null)
                {
                    if (currentUser.Session.SessionId == initiatingSession)
                    {
                        shutDownMessage = "You have experiments that still have not been started. If you shut down, these experiments will be discarded.";
                    }
                    else
                    {
                        shutDownMessage = String.Format("{0} has experiments that still have not been started. If you shut down, these experiments will be discarded.", currentUser.FullName);
                    }
                }

                // Covers the case where there is no current user or session to name.
                if (shutDownMessage.Length == 0)
                {
                    shutDownMessage = "There exist experiments that still have not been started. If you shut down, these experiments will be discarded.";
                }
            }

            return true;
        }

        /// <summary>
        /// Shuts down the devices and other external resources.
        /// </summary>
        public static void ShutDownDomain()
        {
            dbgLogger.Info("Shutting down domain");

            // Clearing the server tracker first stops the results tracker from using connections
            // that are torn down below.
            ResultsTracker.ServerTracker = null;
            ExperimentTracker.Current.Dispose();
            ExperimentFileManager.Cleanup();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();     // Need to to it two times so that dereferenced objects,
                              // which have finalizers, also gets collected.

            // Tell the server connector that it should not try to reconnect to devices
            ServerConnector.ShutDown();

            LoiteringSerializable.Stop();
            DeviceCacheManager.Stop();

            // The device tracker stops after the serializers and the device cache, and before the
            // value servers.
            DeviceTracker.Shutdown();

            // Shut down the value servers and value client late, so that the other services, which use the
            // value servers can be shut down properly.
            ValueClientManager.shutdown();
            SectoredFileSystemManager.Shutdown();
            ClientWriteTokenManager.killProcess();	// Releases all netclose stuff.

            ValueClient.killProcess();
            ValueServerManager.KillProcess();

            // The remoting client set up by InitApplication is cleaned up last.
            LabAssistantCore.CleanupRemotingClient();

            dbgLogger.Info("Finished shutting down domain");
        }

        /// <summary>
        /// Shuts down the other resources used by the application. This call will return once all background
        /// threads have been closed.
        /// </summary>
        public static void ShutDownApplication()
        {
            dbgLogger.Info("Shutting down application");

            if( !s_forcedExit)
            { 
                // Delete Huge histories (which are currently owned by this process). A forced exit means that the 
                // exit is interrupted, in which case the huge histories are saved and restored next time Lab Assistant
                // starts.
                Experiment.DeleteAllHugeHistories(false);
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();     // Need to to it two times so that dereferenced objects,
                              // which have finalizers, also gets collected.

            // Tell the server connector that it should not try to reconnect to devices
            ServerConnector.ShutDown();

            LoiteringSerializable.Stop();
            DeviceCacheManager.Stop();

            DeviceTracker.Shutdown();

            // Shut down the value servers and value client late, so that the other services, which use the
            // value servers can be shut down properly.
            ValueClientManager.shutdown();
            SectoredFileSystemManager.Shutdown();
            ClientWriteTokenManager.killProcess();	// Releases all netclose stuff.

            ValueClient.killProcess();
            ValueServerManager.KillProcess();

            LabAssistantCore.CleanupRemotingClient();

            dbgLogger.Info("Finished shutting down application");
        }

        /// <summary>
        /// Lets the user pick one or more results files and opens each in its own results form;
        /// cancelling opens nothing.
        /// </summary>
        public static void OpenResultsFile()
        {
            IDocument[] docs = BaseUIProvider.DocumentBrowser.BrowseAndOpenDocuments(null, new Type[] { typeof(ResultsDocument) }, "ResultsBrowser");

            foreach (IDocument doc in docs)
            {
                ShowResults((ResultsDocument)doc);
            }
        }

        /// <summary>
        /// Reads any registered document type and opens results or report documents in a new form.
        /// Any other type throws IOException, and read errors reach the caller.
        /// </summary>
        public static void OpenDocument(AbstractFile documentFile)
        {
            IDocument doc = DocumentManager.ReadDocument(documentFile);
            if (doc is ResultsDocument)
            {
                ShowResults((ResultsDocument)doc);
            }
            else if (doc is ReportDocument)
            {
                ShowReport((ReportDocument)doc);
            }
            else
            {
                throw new IOException("Cannot open the supplied document: Unknown document type");
            }
        }

        /// <summary>
        /// With showMessageOnError set, an IOException, including the unknown-type case, is shown
        /// in a message box and swallowed; otherwise it is rethrown with its stack intact.
        /// </summary>
        public static void OpenDocument(AbstractFile documentFile, bool showMessageOnError)
        {
            try
            {
                OpenDocument(documentFile);
            }
            catch (IOException ex)
            {
                if (showMessageOnError)
                {
                    MessageBox.Show("Failed to open document: " + ex.Message);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread, called through Invoke from AwaitAndShowExperiment.
        /// </summary>
        static void DoShowExperiment(Object state)
        {
            Experiment experiment = (Experiment)state;

            experimentExplorer.ShowExperiment(experiment);
        }

        /// <summary>
        /// Waits till the experiment is valid, then adds it to the list of experiments, and shows
        /// </summary>
        static void AwaitAndShowExperiment(Object state)
        {
            Experiment experiment = (Experiment)state;
            ExperimentControllerClientCache cache = ExperimentControllerClientManager.GetClientCache(experiment);

            if (cache != null)
            {
                cache.WaitForValid();

                mainForm.Invoke(new WaitCallback(DoShowExperiment), experiment);
            }
        }

        /// <summary>
        /// Starts a new experiment from the supplied controller info.
        /// </summary>
        static void startNewExperiment(ExperimentControllerInfo controllerInfo, AbstractFile file,
            String @operator, bool skipAllPages, DeviceInterface[] startupInterfaces, RequestedSignature requestedSignature)
        {
            ExperimentController controller = ExperimentControllerClientManager.CreateController(
                controllerInfo, startupInterfaces, skipAllPages, false);

            if (controller != null)
            {
                Experiment experiment = controller.Experiment;

                // An empty or null operator falls back to the name in the stored user information.
                if (@operator == null || @operator.Length == 0)
                {
                    @operator = LabAssistantSettings.getUserInformation().getName();
                }
                experiment.Operator = @operator;

                // With no file given, a unique experiment name plus ".rslt" in the experiment
                // results folder is used; for example, a unique name "Exp 3" becomes "<results
                // folder>\Exp 3.rslt".
                if (file == null)
                {
                    String templateName = ExperimentControllerClientManager.GetUniqueExperimentName(controllerInfo, LabAssistantSettings.ExperimentResultsFolder,
                        LabAssistantSettings.LastExperimentDestination);

                    templateName += ".rslt";
                    templateName = FileUtilities.appendToPath(LabAssistantSettings.ExperimentResultsFolder, templateName);
                    file = new DiskFile(templateName);
                }
                // The file is bound together with this client's GUID and name.
                experiment.SetFile(file, LabAssistantSettings.ClientGuid, LabAssistantSettings.ClientName, true);
                
                experiment.RequestedSignature = requestedSignature;
                // Waiting for the cache happens on the pool thread, so the UI thread does not
                // block on it.
                ThreadPoolEx.QueueUserWorkItem(new WaitCallback(AwaitAndShowExperiment), experiment);
            }
        }

        /// <summary>
        /// Shows the new-experiment dialog, configured from the user manager's signing policy.
        /// Without a results database the policy is relaxed to SigningAllowed. The requested
        /// signature is derived from the policy only when the chosen destination is the database;
        /// any other destination means NoSignature.
        /// </summary>
        public static void newExperiment()
        {
            NewExperimentForm expDialog = new NewExperimentForm();
            try
            {
                ExperimentSigning experimentSigning = UserManagerProxy.Current.ExperimentSigning;
                if (!ResultsDbProvider.HasResultsDb)
                    experimentSigning = ExperimentSigning.SigningAllowed;   // Do not require signing if no results db is available.

                // AllSigned makes the dialog show its must-sign option, and AllInDb limits it to
                // database files.
                expDialog.ShowMustSign = experimentSigning == ExperimentSigning.AllSigned;
                expDialog.OnlyAllowDbFiles = experimentSigning == ExperimentSigning.AllInDb;

                if (BaseUIProvider.ShowDialog(expDialog, mainForm) == DialogResult.OK)
                {
                    ExperimentControllerInfo controllerInfo = expDialog.getSelectedController();

                    if (controllerInfo != null)
                    {
                        RequestedSignature rs;
                        if (expDialog.CurrentDestination == FileDestination.db)
                        {
                            // For example, AllSigned with the must-sign box ticked gives MustSign,
                            // AllInDb always gives MustSign, and DoNotSign gives NoSignature.
                            switch (experimentSigning)
                            {
                                case ExperimentSigning.AllInDb:
                                    rs = RequestedSignature.MustSign;
                                    break;
                                case ExperimentSigning.AllSigned:
                                    rs = expDialog.MustSign ? RequestedSignature.MustSign : RequestedSignature.NoSignature;
                                    break;
                                case ExperimentSigning.SigningAllowed:
                                    rs = RequestedSignature.MaySign;
                                    break;
                                case ExperimentSigning.DoNotSign:
                                    rs = RequestedSignature.NoSignature;
                                    break;
                                default:
                                    throw new InvalidOperationException("Unknown experiment signing value.");
                            }
                        }
                        else
                        {
                            rs = RequestedSignature.NoSignature;
                        }

                        // This will use the default settings for measure unit (TA or TAM) and null device mode.
                        startNewExperiment(controllerInfo, expDialog.ExperimentFile, expDialog.getOperator(), expDialog.getSkipAllPages(), null, rs);
                    }
                }
            }
            finally
            {
                // The dialog is disposed even when starting the experiment throws.
                expDialog.Dispose();
            }
        }

        /// <summary>
        /// After a controller is chosen, its customizer opens as a document form through
        /// OtherDocumentsExplorer rather than as a modal dialog.
        /// </summary>
        public static void newCustomizedExperimentController()
        {
            NewCustomizedControllerForm newCustomizedControllerForm = new NewCustomizedControllerForm();
            if (BaseUIProvider.ShowDialog(newCustomizedControllerForm, mainForm) == DialogResult.OK)
            {
                ExperimentControllerInfo controllerInfo = newCustomizedControllerForm.getSelectedController();

                if (controllerInfo != null)
                {
                    ControllerCustomizerForm customizeForm = new ControllerCustomizerForm(controllerInfo);
                    OtherDocumentsExplorer.AddDocumentForm(customizeForm);
                }
            }
        }

        /// <summary>
        /// Linear search by reference; returns null when the analyser has no entry.
        /// </summary>
        public static MenuItem getMenuItemFor(IResultsAnalyser analyser)
        {
            for (int i = 0; i < analyserMenuItems.Count; i++)
            {
                AnalyserMenuItem item = (AnalyserMenuItem)analyserMenuItems[i];
                if (item.analyser == analyser)
                {
                    return item.item;
                }
            }
            return null;
        }

        /// <summary>
        /// Always creates a new form, even if the document is already open; EnsureResultsShown is
        /// the check-first variant for results.
        /// </summary>
        public static void ShowReport(ReportDocument doc)
        {
            ReportForm form = new ReportForm(doc);
            BaseUIProvider.DocumentFormShower.ShowDocumentForm(form);
        }

        public static void ShowResults(ResultsDocument doc)
        {
            ResultsForm form = new ResultsForm(doc);
            BaseUIProvider.DocumentFormShower.ShowDocumentForm(form);
        }

        /// <summary>
        /// Shows the document only if none of the shown forms is a results form holding this same
        /// document instance.
        /// </summary>
        public static void EnsureResultsShown(ResultsDocument doc)
        {
            Form[] forms = BaseUIProvider.DocumentFormShower.GetShownDocumentForms();
            foreach (Form form in forms)
            {
                ResultsForm resultsForm = form as ResultsForm;
                if (resultsForm != null)
                {
                    if (resultsForm.Document == doc)
                        return;
                }
            }

            ShowResults(doc);
        }

        /// <summary>
        /// Single-file browse for reports using "ReportBrowser" settings; a cancel, a failed read
        /// or a non-report result opens nothing.
        /// </summary>
        public static void openReport()
        {
            IDocument doc = BaseUIProvider.DocumentBrowser.BrowseAndOpenDocument(null, new Type[] { typeof(ReportDocument) }, "ReportBrowser");

            if (doc is ReportDocument)
            {
                ReportDocument reportDoc = (ReportDocument)doc;
                ShowReport(reportDoc);
            }
        }

        /// <summary>
        /// Opens an empty, unsaved report built from a new layout and new data.
        /// </summary>
        public static void newReport()
        {
            ReportLayout layout = new ReportLayout();
            ReportData data = new ReportData();

            ReportDocument document = new ReportDocument(layout, data);

            ShowReport(document);
        }

        /// <summary>
        /// Opens an unsaved results document whose "dataSeries" set holds one table with a time
        /// column "x" in seconds and a column "y", both doubles.
        /// </summary>
        public static void NewResults()
        {
            DataSet resultsSet = new DataSet();
            DataSet dataSeriesSet = resultsSet.addDataSet(null, "dataSeries",
                LabAssistantResources.GetDefaultString("dataSeries"));

            TableValue table = new TableValue();
            table.addDoubleColumn("x", "X", "Time", "s");
            table.addDoubleColumn("y", "Y");
            dataSeriesSet.addValue(table, "introTable", "New table");

            ResultsDocument doc = new ResultsDocument(resultsSet);
            ShowResults(doc);
        }

        /// <summary>
        /// Returns null when there is no active MDI child, when the child holds no document, or
        /// when its document is not a results document.
        /// </summary>
        public static ResultsDocument getActiveResultsDocument()
        {
            ResultsDocument resDoc = null;
            if (mainForm.ActiveMdiChild is IDocumentContainer)
            {
                IDocument doc = ((IDocumentContainer)mainForm.ActiveMdiChild).Document;
                if (doc is ResultsDocument)
                    resDoc = ((ResultsDocument)doc);
            }

            return resDoc;
        }

        /// <summary>
        /// Shows AddChangeSignatureForm when the document is already committed (changeSignature)
        /// and SigningForm otherwise. It returns true with the signature only when the dialog ends
        /// with OK and reports Added or Updated; in every other case signature is null and the
        /// result is false.
        /// </summary>
        static bool RetrieveSignature(bool mandatorySignature, bool changeSignature, string documentName,
            out SigningInfo signature)
        {
            if (changeSignature)
            {
                using (AddChangeSignatureForm changeSignatureForm = new AddChangeSignatureForm())
                {
                    changeSignatureForm.MandatorySignature = mandatorySignature;
                    if (BaseUIProvider.ShowDialog(changeSignatureForm, mainForm) == DialogResult.OK)
                    {
                        if (changeSignatureForm.SignatureResult == SignatureResult.Added ||
                            changeSignatureForm.SignatureResult == SignatureResult.Updated)
                        {
                            signature = changeSignatureForm.Signature;
                            return true;
                        }
                    }
                }
            }
            else
            {
                using (SigningForm signingForm = new SigningForm())
                {
                    signingForm.MandatorySignature = mandatorySignature;
                    signingForm.DocumentName = documentName;
                    if (BaseUIProvider.ShowDialog(signingForm, mainForm) == DialogResult.OK)
                    {
                        if (signingForm.SignatureResult == SignatureResult.Added ||
                            signingForm.SignatureResult == SignatureResult.Updated)
                        {
                            signature = signingForm.Signature;
                            return true;
                        }
                    }
                }
            }

            signature = null;
            return false;
        }

        public static bool SaveDocument(IDocument doc)
        {
            // An unqualified file has no location yet, so the save goes through Save As for doc.
            if (doc.File is UnqualifiedFile)
            {
                return saveDocumentAs(doc);
            }
            else
            {
                try
                {
                    ISignedDocument signedDocument = doc as ISignedDocument;
                    // A document that asks for a signature is committed only when the signature
                    // dialog returns one. Cancelling returns false without saving.
                    if (signedDocument != null && signedDocument.RequestedSignature != RequestedSignature.NoSignature)
                    {
                        SigningInfo signature;
                        // MustSign makes the signature mandatory in the dialog, and IsCommitted
                        // chooses the change-signature dialog.
                        if (RetrieveSignature(signedDocument.RequestedSignature == RequestedSignature.MustSign,
                            doc.IsCommitted, doc.NameWithoutExtension, out signature))
                        {
                            signedDocument.Commit(signature);
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Documents that request no signature are committed directly.
                        doc.Commit();
                    }
                    return true;
                }
                catch (IOException ex)
                {
                    // An IOException is shown to the user, and the method returns false.
                    MessageBox.Show(mainForm, String.Format("Failed to save {0}: {1}", doc.Name, ex.Message),
                        LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }

            return false;
        }

        /// <summary>
        /// Saves the active MDI child's document; returns false when the active child holds no
        /// document.
        /// </summary>
        public static bool SaveDocument()
        {
            if (mainForm.ActiveMdiChild is IDocumentContainer)
            {
                IDocument doc = ((IDocumentContainer)mainForm.ActiveMdiChild).Document;
                return SaveDocument(doc);
            }

            return false;
        }

        /// <summary>
        /// Builds a filter with one "description|*.extension" pair per registered writer, in writer
        /// order; for example, writers A (rslt) and B (csv) give "A|*.rslt|B|*.csv". Returns true
        /// only after SaveAs succeeds.
        /// </summary>
        public static bool saveDocumentAs(IDocument doc)
        {
            IDocumentWriter[] writers = DocumentManager.GetWritersFor(doc);
            if (writers.Length > 0)
            {
                StringBuilder constFilter = new StringBuilder();
                for (int i = 0; i < writers.Length; i++)
                {
                    if (i > 0)
                        constFilter.Append("|");
                    else
                    {
                        String extension = writers[0].Extension;
                    }

                    constFilter.Append(writers[i].FilesDescription);
                    constFilter.Append("|*.");
                    constFilter.Append(writers[i].Extension);
                }

                using (SaveDbFileDialog saveFileDlg = new SaveDbFileDialog())
                {
                    saveFileDlg.Filter = constFilter.ToString();
                    saveFileDlg.FilterIndex = 1;
                    saveFileDlg.AlwaysAddExtension = true;
                    // The dialog starts at the document's current file.
                    saveFileDlg.File = doc.File;
                    // A fixed settings name is passed for every document type.
                    saveFileDlg.AppDataName = "SaveResultsBrowser";

                    if (saveFileDlg.ShowDialog(mainForm) == DialogResult.OK)
                    {
                        AbstractFile saveDest = saveFileDlg.File;
                        IDocumentWriter writer = null;

                        // FilterIndex is 1-based, so FilterIndex 2 selects writers[1]; an index
                        // outside the writer list leaves writer null and leads to the message
                        // below.
                        int i = saveFileDlg.FilterIndex - 1;
                        if (i >= 0 && i < writers.Length)
                        {
                            writer = writers[i];
                        }

                        if (writer != null)
                        {
                            try
                            {
                                doc.SaveAs(saveDest, writer);
                                return true;
                            }
                            catch (IOException ex)
                            {
                                MessageBox.Show(mainForm, String.Format("Failed to save {0}: {1}", doc.Name, ex.Message),
                                    LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                            }
                        }
                        else
                        {
                            MessageBox.Show(mainForm, String.Format("Failed to save {0}, no document writer selected.", doc.Name),
                                LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                    }
                }
            }
            else
            {
                MessageBox.Show(mainForm, String.Format("Failed to save {0}: Internal error - No writer registered", doc.Name),
                    LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            return false;
        }

        /// <summary>
        /// Save As for the active MDI child's document; returns false when the active child holds
        /// no document.
        /// </summary>
        public static bool saveDocumentAs()
        {
            if (mainForm.ActiveMdiChild is IDocumentContainer)
            {
                IDocument doc = ((IDocumentContainer)mainForm.ActiveMdiChild).Document;
                return saveDocumentAs(doc);
            }

            return false;
        }

        static void DeleteResults()
        {
            ResultsInfo resInfo = null;
            if (resInfo != null)
            {
                DialogResult dialogResult = MessageBox.Show(mainForm,
                    String.Format("Are you sure you want to delete the results file: {0}", resInfo.Name),
                    LabAssistantCore.ApplicationName,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);

                if (dialogResult == DialogResult.Yes)
                {
                    ResultsManager resManager = ResultsManager.GetResultsManager(ServerConnectionInfo.Local);
                    if (resManager != null)
                    {
                        resManager.Remove(resInfo.FileId);
                    }
                }
            }
        }

        /// <summary>
        /// Joins each exporter's filter string with '|'. An exporter can add several filter
        /// entries, one per document description, so a dialog filter index does not map one-to-one
        /// onto exporters.
        /// </summary>
        static string BuildFilterString(IDocumentExporter[] exporters)
        {
            StringBuilder filter = new StringBuilder();

            for (int i = 0; i < exporters.Length; i++)
            {
                if (i > 0)
                {
                    filter.Append('|');
                }
                filter.Append(DocumentManager.GetFilterString(exporters[i].DocumentDescriptions,
                    exporters[i].DocumentExtensions, false));
            }

            return filter.ToString();
        }

        /// <summary>
        /// Exports the active document: it collects the exporters for it, shows a save dialog with
        /// their combined filter, maps the chosen filter back to an exporter and that exporter's
        /// own format index, exports, and remembers the folder.
        /// </summary>
        public static void ExportDocument()
        {
            if (mainForm.ActiveMdiChild is IDocumentContainer)
            {
                IDocument doc = ((IDocumentContainer)mainForm.ActiveMdiChild).Document;

                IDocumentExporter[] exporters = ImportExportManager.GetExportersFor(doc);
                if (exporters.Length > 0)
                {
                    string filter = BuildFilterString(exporters);

                    using (SaveFileDialog saveFileDlg = new SaveFileDialog())
                    {
                        saveFileDlg.Filter = filter;
                        saveFileDlg.FilterIndex = 1;
                        saveFileDlg.AddExtension = true;
                        // The dialog opens in the folder of the last successful export, or the
                        // default location when none is stored.
                        saveFileDlg.InitialDirectory = LabAssistantSettings.GetUserSetting("LastExportFolder", "");

                        if (saveFileDlg.ShowDialog() == DialogResult.OK)
                        {
                            // Find the correct exporter.
                            int exporterFileIndex = saveFileDlg.FilterIndex - 1;
                            int exporterIndex = 0;
                            if (exporterFileIndex >= 0)
                            {
                                for (; exporterIndex < exporters.Length; exporterIndex++)
                                {
                                    int descCount = exporters[exporterIndex].DocumentDescriptions.Length;
                                    if (exporterFileIndex < descCount)
                                        break;

                                    exporterFileIndex -= descCount;
                                }
                            }

                            // An index past the last exporter, or a negative one, means no usable
                            // format was chosen.
                            if (exporterFileIndex < 0 || exporterIndex >= exporters.Length)
                            {
                                MessageBox.Show(mainForm, String.Format("No file format selected when exporting {0}: {1}", saveFileDlg.FileName),
                                    LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            else
                            {
                                try
                                {
                                    IDocumentExporter exporter = exporters[exporterIndex];
                                    exporter.ExportDocument(mainForm, saveFileDlg.FileName, doc, exporterFileIndex);
                                    // The folder is stored only after a successful export.
                                    LabAssistantSettings.SetUserSetting("LastExportFolder", Path.GetDirectoryName(saveFileDlg.FileName));
                                }
                                catch (IOException ex)
                                {
                                    MessageBox.Show(mainForm, String.Format("Failed to save {0}: {1}", doc.Name, ex.Message),
                                        LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                            }
                        }
                    }
                }
                else
                {
                    MessageBox.Show(mainForm, String.Format("Failed to export {0}: No exporters registered", doc.Name),
                        LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// Exports a running or finished experiment with the data series exporter, the only format
        /// offered. The chosen filter index must fall within the exporter's extensions, and the
        /// experiment root reference comes from the form's client cache.
        /// </summary>
        public static void ExportExperiment(ExperimentForm experimentForm)
        {
            SaveFileDialog saveFileDlg = new SaveFileDialog();
            try
            {
                // Only supported format at the moment.
                DataSeriesExporter exporter = new DataSeriesExporter();

                string filter = BuildFilterString(new IDocumentExporter[]{exporter});

                saveFileDlg.Filter = filter;
                saveFileDlg.FilterIndex = 1;
                saveFileDlg.AddExtension = true;
                saveFileDlg.InitialDirectory = LabAssistantSettings.GetUserSetting("LastExportFolder", "");

                if (saveFileDlg.ShowDialog() == DialogResult.OK)
                {
                    int exporterFileIndex = saveFileDlg.FilterIndex - 1;
                    if (exporterFileIndex < 0 || exporterFileIndex >= exporter.DocumentExtensions.Length)
                    {
                        MessageBox.Show(mainForm, String.Format("No file format selected when exporting {0}", saveFileDlg.FileName),
                                LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        try
                        {
                            ExperimentControllerClientCache cache = experimentForm.Cache;
                            ExperimentRootReference ecc = cache.ExperimentRootReference;
                            exporter.ExportExperiment(mainForm, saveFileDlg.FileName, ecc, exporterFileIndex);
                            LabAssistantSettings.SetUserSetting("LastExportFolder", Path.GetDirectoryName(saveFileDlg.FileName));
                        }
                        catch (IOException ex)
                        {
                            MessageBox.Show(mainForm, String.Format("Failed to save {0}: {1}", saveFileDlg.FileName, ex.Message),
                                LabAssistantCore.ApplicationName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
            }
            finally
            {
                // The dialog is disposed in the finally, whatever the outcome.
                if (saveFileDlg != null)
                {
                    saveFileDlg.Dispose();
                }
            }
        }

        /// <summary>
        /// Unless disabled, subscribes to resume-list changes and, when experiments are already
        /// waiting to be resumed, shows the restart dialog modally; it does not wait for server
        /// connections. CheckConnect calls it once, guarded by securityServerInitialized.
        /// </summary>
        public static void ResumeExperiments()
        {
            if (!isEnabledResumeExperiments)
                return;

            ExperimentTracker.Current.ResumeExperimentsChanged +=
                new EventHandler(ExperimentTracker_ResumeExperimentsChanged);

            // We will not wait to connect, but check if we have any unfinished experiments waiting.
            PendingResumeExperiment[] pendingResumeExperiments = ExperimentTracker.Current.GetPendingResumeExperiments();
            if (pendingResumeExperiments.Length > 0)
            {
                using (RestartExperimentForm restartForm = new RestartExperimentForm())
                {
                    // The flag is raised around the modal dialog so the change handler does not
                    // open a second restart dialog meanwhile.
                    showingResumeDialog = true;
                    BaseUIProvider.ShowDialog(restartForm, mainForm);
                    showingResumeDialog = false;
                }
            }
        }

        /// <summary>
        /// With security off it logs in anonymously. Otherwise it tries Windows credentials first
        /// (only when asked for and no login has happened yet); when that returns null it repeats
        /// the loop once with the interactive login. The interactive login's result, which may be
        /// null, is returned.
        /// </summary>
        public static UserContext LoginUser(bool useWindowsCredentials)
        {
            if (UserManagerProxy.Current.NoSecurity)
            {
                return LoginManager.LoginAnonymous();
            }
            else
            {
                UserContext userContext = null;
                bool loginDone;
                do
                {
                    // loginDone is set to true only to repeat the loop after a failed Windows
                    // login; the second pass goes to the interactive login and ends the loop.
                    loginDone = false;
                    if (useWindowsCredentials && !LoginManager.HasLoggedIn)
                    {
                        userContext = LoginManager.LoginCurrentUser();
                        if (userContext == null)
                        {
                            useWindowsCredentials = false;
                            loginDone = true;
                        }
                    }
                    else
                    {
                        userContext = LoginManager.LoginUser();
                    }
                }
                while (loginDone);

                return userContext;
            }
        }

        /// <summary>
        /// Asks for a signature and adds it to the results database under the file's id; cancelling
        /// adds nothing.
        /// </summary>
        static void AddSignature(DbFile file)
        {
            using (AddSignatureForm addSignatureForm = new AddSignatureForm())
            {
                if (BaseUIProvider.ShowDialog(addSignatureForm, mainForm) == DialogResult.OK)
                {
                    // Show dialog, wait for result, add signature
                    ResultsDbProvider.ResultsDb.AddSignature(new DbFileId(file.FileId), addSignatureForm.Signature);
                }
            }
        }

        /// <summary>
        /// Opens a manual from the "Documents" folder beside the executable through the shell. A
        /// variant-specific manual is preferred when the variant flag is set and that file exists,
        /// then a second alternative if it exists, otherwise the default name; any failure shows a
        /// short error message.
        /// </summary>
        static void SpawnHelp()
        {
            try
            {
                // Make sure that common data folder exists, even if support files not installed.
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                string executablePath = Application.ExecutablePath;
                string baseFolder = FileUtilities.getFolderPathFromFilePath(executablePath);
                string documentFolder = FileUtilities.appendToPath(baseFolder, "Documents");

                string manualName = "TAM Manuals.html";

                if (LabAssistantSettings.IsVariantTAMAir && FF.FileExists(FileUtilities.appendToPath(documentFolder, "TAMAir Manuals.html")))
                {
                    // Use the TAM Air manual.
                    manualName = "TAMAir Manuals.html";
                }
                else if (FF.FileExists(FileUtilities.appendToPath(documentFolder, "TAMIII Manuals.html")))
                {
                    // Use the TAMIII manual, if it exists
                    manualName = "TAMIII Manuals.html";
                }

                string helpPath = FileUtilities.appendToPath(documentFolder, manualName);
                ProcessStartInfo psi = new ProcessStartInfo(helpPath);
                // The manual folder is used as working directory for the process that opens it.
                psi.WorkingDirectory = documentFolder;

                Process.Start(psi);
            }
            catch (Exception)
            {
                MessageBox.Show(BaseUIProvider.MainForm, "Failed to display the help file", LabAssistantCore.ApplicationName, MessageBoxButtons.OK);
            }
        }

        /// <summary>
        /// Shows the restart dialog when the pending-resume list changes and still has entries,
        /// unless a restart dialog is already open.
        /// </summary>
        static void ExperimentTracker_ResumeExperimentsChanged(object sender, EventArgs e)
        {
            if (!showingResumeDialog)
            {
                // We will not wait to connect, but check if we have any unfinished experiments waiting.
                PendingResumeExperiment[] pendingResumeExperiments = ExperimentTracker.Current.GetPendingResumeExperiments();
                if (pendingResumeExperiments.Length > 0)
                {
                    using (RestartExperimentForm restartForm = new RestartExperimentForm())
                    {
                        showingResumeDialog = true;
                        BaseUIProvider.ShowDialog(restartForm, mainForm);
                        showingResumeDialog = false;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the "mainAnalysis" command set: createCalculatedTable, a separator, the analysers
        /// expecting a table, another separator, then the analysers expecting no input. For
        /// example, analysers [A table, B none, C table] give A as analysis_0, C as analysis_2,
        /// separator, B as analysis_1. Analysers with any other input kind are not listed.
        /// </summary>
        public static void createAnalysisMenu()
        {
            IResultsAnalyser[] analysers = AnalysisManager.getResultsAnalyser();

            StaticCommandSet tmpAnalysisMenu = new StaticCommandSet(UICommandSetNames.mainAnalysis, 400);

            bool done = false;
            ResultsAnalyserInput expectedInput = ResultsAnalyserInput.Table;

            tmpAnalysisMenu.add("createCalculatedTable");
            tmpAnalysisMenu.add(UICommand.SEPARATOR);

            do
            {
                for (int i = 0; i < analysers.Length; i++)
                {
                    if (analysers[i].ExpectedInput == expectedInput)
                    {
                        // The command id carries the analyser's index in the array returned here,
                        // so ids follow that array's order.
                        UICommand analysisCommand = new AnalysisCommand("analysis_" + i, analysers[i]);
                        tmpAnalysisMenu.add(new CommandData(
                            analysisCommand.getId(), analysers[i].Name + "...", null, null, null, null));
                    }
                }

                // The first pass handles Table input; the second handles NoInput and ends the
                // loop.
                if (expectedInput == ResultsAnalyserInput.Table)
                {
                    expectedInput = ResultsAnalyserInput.NoInput;
                    tmpAnalysisMenu.add(UICommand.SEPARATOR);
                }
                else
                    done = true;

            } while (!done);
        }

        /// <summary>
        /// Does nothing on an embedded system and touches only analysers that have an entry in
        /// analyserMenuItems.
        /// </summary>
        public static void checkAnalysisMenu(MenuItem analysisMenu)
        {
            if (!LabAssistantCore.IsEmbedded)
            {
                ResultsDocument doc = getActiveResultsDocument();

                IResultsAnalyser[] analysers = AnalysisManager.getResultsAnalyser();
                for (int i = 0; i < analysers.Length; i++)
                {
                    MenuItem item = getMenuItemFor(analysers[i]);
                    if (item != null)
                    {
                        if (analysers[i].ExpectedInput == ResultsAnalyserInput.Table && doc == null)
                        {
                            item.Enabled = false;
                        }
                        else
                        {
                            item.Enabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the registry server list holds a TCP connection to the loopback host.
        /// RegisterCommonCommands uses it to decide whether the File menu gets a port settings
        /// entry.
        /// </summary>
        static bool WantsToConnectToLocalServer
        {
            get
            {
                // Check if we have local server among the allowed ones.
                foreach (ServerConnectionInfo connectionInfo in Devices.ServerConnectionTracker.GetRegistryServerConnectionInfos(true))
                {
                    TcpServerConnectionInfo tcpConnectionInfo = connectionInfo as TcpServerConnectionInfo;
                    if (tcpConnectionInfo != null && tcpConnectionInfo.HostName.Equals("127.0.0.1"))
                        return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True only with exactly one connected server whose TCP host name is the loopback address
        /// string; the comparison is exact, so a host written as a name does not match.
        /// </summary>
        public static bool IsConnectedToLocalServerOnly
        {
            get
            {
                ServerConnectionTracker ct = ServerConnectionTracker.Current;

                ServerConnection[] connections = ct.GetConnectedServers();
                if (connections.Length != 1)
                    return false;

                TcpServerConnectionInfo info = connections[0].ConnectionInfo as TcpServerConnectionInfo;
                if (info == null)
                    return false;

                // Check if we are connected to local host.
                return info.HostName.Equals("127.0.0.1");
            }
        }

        /// <summary>
        /// Returns the single local server's service provider, or null after explaining why. It
        /// refuses when there is no connection, more than one, or one that is not local. Unexpected
        /// exceptions are reported and also give null.
        /// </summary>
        public static ServiceProvider GetLocalServiceProvider(IWin32Window owner, string actionFailureMessage)
        {
            try
            {
                ServerConnectionTracker tracker = ServerConnectionTracker.Current;

                ServerConnection[] connections = tracker.GetConnectedServers();
                if (connections.Length == 0)
                {
                    MessageBox.Show(owner, actionFailureMessage + " - Connection to the server has not been established",
                        LabAssistantCore.ApplicationName, MessageBoxButtons.OK,
                        MessageBoxIcon.Stop);

                    return null;
                }

                if (connections.Length > 1)
                {
                    MessageBox.Show(owner, actionFailureMessage + " - More than one server connected",
                        LabAssistantCore.ApplicationName, MessageBoxButtons.OK,
                        MessageBoxIcon.Stop);
                    return null;
                }

                if (!IsConnectedToLocalServerOnly)
                {
                    MessageBox.Show(owner, actionFailureMessage + " - Could not find local server",
                        LabAssistantCore.ApplicationName, MessageBoxButtons.OK,
                        MessageBoxIcon.Stop);
                    return null;
                }

                ServiceProvider serviceProvider = connections[0].ServiceProvider;

                return serviceProvider;
            }
            catch (Exception ex)
            {
                Unexpected.exception(ex);
                return null;
            }
        }

        /// <summary>
        /// Fetches the configurator service from the local server, shows the port settings dialog
        /// with it, and commits only on OK. Failures, including a service of the wrong type, are
        /// reported as unexpected.
        /// </summary>
        public static void EditPortSettings()
        {
            try
            {
                ServiceProvider serviceProvider = GetLocalServiceProvider(BaseUIProvider.MainForm,
                    "Cannot currently configure com-ports");

                if (serviceProvider == null)
                    return;

                IDeviceAndExperimentServerConfigurator deviceAndExperimentServerConfigurator
                    = (IDeviceAndExperimentServerConfigurator)serviceProvider.GetService("DeviceAndExperimentServerConfigurator");

                using (PortSettingsForm portSettingsForm = new PortSettingsForm(deviceAndExperimentServerConfigurator))
                {
                    // Let the set local port notifier settings, for port in use, intercept this show dialog call, so
                    // that the local port cannot be changed.
                    if (portSettingsForm.ShowDialog(BaseUIProvider.MainForm) == DialogResult.OK)
                    {
                        portSettingsForm.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                Unexpected.exception(ex);
            }
        }

        /// <summary>
        /// Runs the calculated-table wizard with the active results document (possibly null) as
        /// default, then makes sure the committed document is shown without opening a second form
        /// for it.
        /// </summary>
        static void CreateCalculatedTable()
        {
            ResultsDocument resultsDoc = getActiveResultsDocument();

            using (CreateCalculatedTableWizard ccfwizard = new CreateCalculatedTableWizard())
            {
                ccfwizard.DefaultResultsDocument = resultsDoc;
                if (ccfwizard.ShowDialog(BaseUIProvider.MainForm) == DialogResult.OK)
                {
                    ResultsDocument commitedDocument = ccfwizard.Commit();
                    EnsureResultsShown(commitedDocument);
                }
            }
        }

        /// <summary>
        /// Connect to the devices over the network.
        /// </summary>
        public static void ConnectDevices()
        {
            if (LoginManager.CurrentUser == null)
            {
                LoginUser(ClientSettings.UseWindowsCredentials);
            }

            // Connect only if we have logged in.
            if (LoginManager.CurrentUser != null || UserManagerProxy.Current.NoSecurity)
            {
                ServerConnectionTracker.Current.Start();
            }
        }

        /// <summary>
        /// Disconnect from all the devices over the network.
        /// </summary>
        public static void DisconnectDevices()
        {
            // Stops the server connection tracker; the LOGOUT command calls this after discarding
            // local experiments.
            ServerConnectionTracker.Current.Stop();
        }

        /// <summary>
        /// Win32 hook types for SetWindowsHookEx and ShowWindow commands for ShowWindow.
        /// </summary>
        const int WH_KEYBOARD = 2;
        const int WH_MOUSE = 7;
        const int SW_RESTORE = 9;
        const int SW_FORCEMINIMIZE = 11;

        /// <summary>
        /// Handles of windows minimised by Suspend or HideNewDialog; Resume restores each of them
        /// and clears the list.
        /// </summary>
        static ArrayList hiddenWindows = new ArrayList();
        /// <summary>
        /// EnumThreadWindows callback: minimises (nonzero lParam) or restores each visible window
        /// of the thread except the main form and records its handle. Returning true continues the
        /// enumeration.
        /// </summary>
        static bool WindowsEnumCallback(IntPtr hwnd, IntPtr lParam)
        {
            if (hwnd != mainForm.Handle && User.IsWindowVisible(hwnd))
            {
                User.ShowWindow(hwnd, lParam != IntPtr.Zero ? SW_FORCEMINIMIZE : SW_RESTORE);
                hiddenWindows.Add(hwnd);
            }
            return true;
        }

        /// <summary>
        /// Acts only on the window whose handle equals lParam; since a matching lParam is nonzero,
        /// that window is always minimised and then recorded for Resume.
        /// </summary>
        static bool WindowsEnumCallback2(IntPtr hwnd, IntPtr lParam)
        {
            if (hwnd == lParam)
            {
                User.ShowWindow(hwnd, lParam != IntPtr.Zero ? SW_FORCEMINIMIZE : SW_RESTORE);
                hiddenWindows.Add(hwnd);
            }
            return true;
        }

        /// <summary>
        /// Reads the auto-suspend flag and the timeout once, converting minutes to seconds (5
        /// minutes gives 300). Without a user manager it returns and the next timer tick tries
        /// again.
        /// </summary>
        static void UpdateSuspendTimeout()
        {
            IUserManager um = UserManagerProxy.Current;
            if (um == null)
            {
                return;
            }

            autosuspendLogin = um.AutoSuspendLogin;
            suspendTimeout = um.SuspendTimeout * 60;
            knowSuspendTimeouts = true;
        }

        /// <summary>
        /// Thread-local mouse hook: only a pointer position that differs from the last recorded one
        /// counts as activity; the first call after Hook only records the position. On activity the
        /// idle count is reset and both hooks are removed, so hooks stay installed only during idle
        /// periods.
        /// </summary>
        private static IntPtr MouseHookFn(Int32 nCode, IntPtr wParam, IntPtr lParam)
        {
            bool moved = false;
            Point mousePos = Control.MousePosition;
            if (hasLastMouseCoord && lastMouseCoord != mousePos)
            {
                nInactiveSeconds = 0;
                moved = true;
            }
            lastMouseCoord = mousePos;
            hasLastMouseCoord = true;

            // The message is passed down the hook chain before Unhook runs, while the hook handle
            // is still valid.
            IntPtr result = User.CallNextHookEx(hHookMouse, nCode, wParam, lParam);
            if (moved)
            {
                Unhook();
            }

            return result;
        }

        /// <summary>
        /// Any keyboard message counts as activity: the idle count is reset and both hooks are
        /// removed.
        /// </summary>
        private static IntPtr KeyboardHookFn(Int32 nCode, IntPtr wParam, IntPtr lParam)
        {
            nInactiveSeconds = 0;

            IntPtr result = User.CallNextHookEx(hHookKeyboard, nCode, wParam, lParam);
            Unhook();
            return result;
        }

        /// <summary>
        /// Installs the mouse and keyboard hooks for the current thread only (thread id given, no
        /// module handle) and clears the stored mouse position so the first mouse message only
        /// records it.
        /// </summary>
        private static void Hook()
        {
            if (isHooked)
                return;

            isHooked = true;
            hasLastMouseCoord = false;
            hHookMouse = User.SetWindowsHookEx(WH_MOUSE, mouseHookFn, new IntPtr(0), Kernel.GetCurrentThreadId());
            hHookKeyboard = User.SetWindowsHookEx(WH_KEYBOARD, keyboardHookFn, new IntPtr(0), Kernel.GetCurrentThreadId());
        }

        /// <summary>
        /// Removes both hooks once; a second call while unhooked does nothing.
        /// </summary>
        private static void Unhook()
        {
            if (!isHooked)
                return;

            isHooked = false;
            User.UnhookWindowsHookEx(hHookMouse);
            User.UnhookWindowsHookEx(hHookKeyboard);
        }

        /// <summary>
        /// Runs every second. It skips work while suspended, with nobody logged in, or with
        /// security off. With auto-suspend enabled it counts idle seconds, installs the activity
        /// hooks after more than 2 idle seconds, and suspends once the count exceeds the timeout;
        /// for a 300-second timeout, that is the first tick at which the count reaches 301.
        /// </summary>
        private static void suspendTimer_Tick(object source, EventArgs e)
        {
            if (isSuspended)
                return;

            if (LoginManager.CurrentUser == null)
                return;

            if (UserManagerProxy.Current.NoSecurity)
                return;

            // The timeouts are read lazily on the first relevant tick, after the user manager is
            // available.
            if (!knowSuspendTimeouts)
            {
                UpdateSuspendTimeout();
            }

            if (autosuspendLogin && suspendTimeout > 0)
            {
                nInactiveSeconds++;

                // Until the hooks are installed, input is not observed; after activity the count
                // restarts from 0, so the unobserved gap is the first few seconds.
                if (nInactiveSeconds > 2 && !isHooked)
                {
                    Hook();
                }

                // Only continue if we haven't had mouse or keyboard activity since the last check.
                if (autosuspendLogin && suspendTimeout > 0 && nInactiveSeconds > suspendTimeout)
                {
                    // The hooks are removed before suspending, since idle detection is not needed
                    // while suspended.
                    Unhook();
                    Suspend();
                    return;
                }
            }
            else
            {
                // Without auto-suspend the counter is kept at zero, so turning the feature on
                // later starts counting from scratch.
                nInactiveSeconds = 0;
            }
        }

        /// <summary>
        /// Hook state: whether hooks are installed, their handles, and the last mouse position seen
        /// by MouseHookFn.
        /// </summary>
        static bool isHooked = false;
        static IntPtr hHookMouse = new IntPtr(0);
        static IntPtr hHookKeyboard = new IntPtr(0);

        static Point lastMouseCoord;
        static bool hasLastMouseCoord = false;

        static MouseProc mouseHookFn;
        static MouseProc keyboardHookFn;

        /// <summary>
        /// Guards Suspend and Resume so that repeat calls do nothing, and makes the timer skip its
        /// checks while suspended.
        /// </summary>
        static bool isSuspended = false;

        public static bool IsSuspended
        {
            get { return isSuspended; }
        }

        /// <summary>
        /// Form that was active when Suspend ran; Resume activates it again.
        /// </summary>
        static Form activeForm;

        static System.Windows.Forms.Timer suspendTimer = null;
        /// <summary>
        /// Idle seconds counted by the timer and reset by input; suspendTimeout is in seconds, and
        /// knowSuspendTimeouts records whether the two settings have been read.
        /// </summary>
        static int nInactiveSeconds = 0;
        static bool autosuspendLogin = false;
        static int suspendTimeout = 0;
        static bool knowSuspendTimeouts = false;

        /// <summary>
        /// Native process exit, used by KillerThreadRun to end the process immediately.
        /// </summary>
        [DllImport("Kernel32", EntryPoint="ExitProcess")]
        static extern void ExitProcess(int uExitCode);

        /// <summary>
        /// Hides the UI for the logged-in user: it remembers the active form, tells LoginManager
        /// the user is suspended, hides the main form, minimises and records every other visible
        /// window of this thread, marks BaseUIProvider as suspended and suspends the
        /// lengthy-operation message form. A second call does nothing.
        /// </summary>
        public static void Suspend()
        {
            if (isSuspended)
                return;

            isSuspended = true;
            // Resets the idle count so the timer starts from zero after the next Resume.
            nInactiveSeconds = 0;

            activeForm = Form.ActiveForm;

            LoginManager.UserSuspended();

            // Support suspedning by hiding only this window
            BaseUIProvider.MainForm.Visible = false;
            hiddenWindows.Clear();
            User.EnumThreadWindows(Kernel.GetCurrentThreadId(),
                new EnumThreadWndProc(WindowsEnumCallback), new IntPtr(1));
            BaseUIProvider.IsSuspended = true;

            GaltaVan.UI.LengthyOperation.SuspendMessageForm();
        }

        /// <summary>
        /// Minimises the thread window with the given handle and records it, so Resume restores it
        /// along with the others.
        /// </summary>
        internal static void HideNewDialog(IntPtr handle)
        {
            User.EnumThreadWindows(Kernel.GetCurrentThreadId(),
                new EnumThreadWndProc(WindowsEnumCallback2), handle);
        }

        /// <summary>
        /// Undoes Suspend. Calls from other threads are queued to the UI thread with BeginInvoke
        /// and return at once. It restores every recorded window, shows the main form, reactivates
        /// the remembered form, clears the suspended flag, tells LoginManager the domain has
        /// started and resumes the message form.
        /// </summary>
        public static void Resume()
        {
            if (mainForm != null && mainForm.InvokeRequired)
            {
                mainForm.BeginInvoke(new MethodInvoker(Resume));
                return;
            }

            if (!isSuspended)
                return;

            isSuspended = false;

            foreach (IntPtr handle in hiddenWindows)
            {
                // Each recorded window is restored, whatever its state before it was minimised.
                User.ShowWindow(handle, SW_RESTORE);
            }

            hiddenWindows.Clear();
            BaseUIProvider.MainForm.Visible = true;

            if (activeForm != null)
            {
                activeForm.Activate();
            }
            BaseUIProvider.IsSuspended = false;

            LoginManager.DomainStarted();

            GaltaVan.UI.LengthyOperation.ResumeMessageForm();
        }

        /// <summary>
        /// Brings the application forward. From another thread it queues itself to the UI thread.
        /// When suspended it only resumes, which already notifies LoginManager; otherwise it
        /// activates the main form and notifies LoginManager.
        /// </summary>
        public static void Activate()
        {
            if (mainForm != null && mainForm.InvokeRequired)
            {
                mainForm.BeginInvoke(new MethodInvoker(Activate));
                return;
            }

            if (isSuspended)
            {
                Resume();
                return;
            }

            BaseUIProvider.MainForm.Activate();
            LoginManager.DomainStarted();
        }

        /// <summary>
        /// Opens the change-password dialog for the logged-in user; with nobody logged in, nothing
        /// happens. The dialog is shown without an owner.
        /// </summary>
        static void ChangeUserPassword()
        {
            if (LoginManager.CurrentUser != null)
            {
                using (ChangePasswordForm changePassForm = new ChangePasswordForm())
                {
                    changePassForm.UserManager = UserManagerProxy.Current;
                    changePassForm.LoginName = LoginManager.CurrentUser.LoginName;
                    changePassForm.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Disposes the child forms that hold nothing at risk: clean documents, experiments that
        /// are not running, and all device forms. Dirty documents, running experiments and other
        /// form types stay open.
        /// </summary>
        public static void CleanupForms()
        {
            Form[] childForms = mainForm.MdiChildren;
            foreach (Form form in childForms)
            {
                if (form is IDocumentContainer)
                {
                    if (!((IDocumentContainer)form).Document.IsDirty)
                    {
                        form.Dispose();
                    }
                }
                else if (form is ExperimentForm)
                {
                    if (((ExperimentForm)form).Experiment.ExperimentState != ExperimentState.Running)
                    {
                        form.Dispose();
                    }
                }
                else if (form is DeviceForm)
                {
                    form.Dispose();
                }
            }
        }

        /// <summary>
        /// Hooks each newly shown document form once; documentForms prevents a second set of
        /// handlers when the same form is shown again.
        /// </summary>
        static void DocumentShower_DocumentFormShown(object source, DocumentFormShownEventArgs e)
        {
            if (e.DocumentForm != null &&
                !(documentForms.Contains(e.DocumentForm)))
            {
                e.DocumentForm.Closing += new CancelEventHandler(DocumentForm_Closing);
                e.DocumentForm.Closed += new EventHandler(DocumentForm_Closed);
                e.DocumentForm.Disposed += new EventHandler(DocumentForm_Disposed);
                documentForms.Add(e.DocumentForm);
            }
        }

        /// <summary>
        /// Once an exit action is set, closes go through without prompts. Otherwise a dirty
        /// document asks Yes/No/Cancel with No as default: Cancel keeps the form, Yes saves and
        /// keeps the form if saving fails or is cancelled, and No discards the changes. Experiment
        /// forms close only when CanClose agrees.
        /// </summary>
        static void DocumentForm_Closing(object source, CancelEventArgs e)
        {
            if (s_exitAction != DomainExitAction.None)
                return;

            IDocumentContainer documentContainer = source as IDocumentContainer;
            if (documentContainer != null)
            {
                IDocument document = documentContainer.Document;

                if (document.IsDirty)
                {
                    DialogResult dialogResult = LabAssistantMessage.Show(BaseUIProvider.MainForm, "closingDirty",
                        document.Name, MessageBoxButtons.YesNoCancel,
                        MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                    if (dialogResult == DialogResult.Cancel)
                    {
                        e.Cancel = true;
                        return;
                    }
                    else if (dialogResult == DialogResult.Yes)
                    {
                        // Saving acts on the document of the form being closed. A failed or
                        // cancelled save keeps it open.
                        if (!SaveDocument(document))
                        {
                            e.Cancel = true;
                            return;
                        }
                    }
                    else if (dialogResult == DialogResult.No)
                    {
                        // Discarding before the close means the document's unsaved changes are
                        // dropped.
                        document.Discard();
                    }
                }
            }
            else
            {
                if (source is ExperimentForm)
                {
                    if (!((ExperimentForm)source).CanClose())
                    {
                        e.Cancel = true;
                    }
                }
            }
        }

        /// <summary>
        /// The form leaves the tracking list on Closed and again on Disposed; ArrayList.Remove does
        /// nothing for a missing item, so the double removal is harmless.
        /// </summary>
        static void DocumentForm_Closed(object source, EventArgs e)
        {
            documentForms.Remove(source);
        }

        static void DocumentForm_Disposed(object source, EventArgs e)
        {
            documentForms.Remove(source);
        }

        /// <summary>
        /// Dispatches a UI command by reference comparison with the command constants. It returns
        /// true for the handled commands that end in "return true"; branches without it fall
        /// through to the final "return false" after doing their work.
        /// </summary>
        public static bool processCommand(UICommand cmd, CommandState cmdState)
        {
            if (cmd == LabAssistantCommand.NEW_EXPERIMENT)
            {
                newExperiment();
                return true;
            }
            else if (cmd == LabAssistantCommand.NEW_RESULTSFILE)
            {
                NewResults();
                return true;
            }
            else if (cmd == LabAssistantCommand.NEW_REPORT)
            {
                newReport();
                return true;
            }
            else if (cmd == LabAssistantCommand.CUSTOMIZE_CONTROLLER)
            {
                newCustomizedExperimentController();
                return true;
            }
            else if (cmd == LabAssistantCommand.OPEN_RESULTSFILE)
            {
                OpenResultsFile();
                return true;
            }
            else if (cmd == LabAssistantCommand.OPEN_REPORT)
            {
                openReport();
                return true;
            }
            else if (cmd == UICommand.SAVE)
            {
                SaveDocument();
                return true;
            }
            else if (cmd == UICommand.SAVE_AS)
            {
                saveDocumentAs();
                return true;
            }
            else if (cmd == LabAssistantCommand.USER_INFORMATION)
            {
                using (SettingsForm form = new SettingsForm())
                {
                    BaseUIProvider.ShowDialog(form, mainForm);
                }
                return true;
            }
            else if (cmd == LabAssistantCommand.DOWNLOAD_RESULTS)
            {
                using (DownloadExperimentForm downloadExperFileDlg = new DownloadExperimentForm())
                {
                    // Background result downloads are paused while the download dialog is open and
                    // resumed after it closes.
                    ResultsTracker.SuspendDownload();
                    BaseUIProvider.ShowDialog(downloadExperFileDlg, mainForm);
                    ResultsTracker.ResumeDownload();
                }
            }
            else if (cmd == LabAssistantCommand.SETUP_SERVER_SET)
            {
                using (ServerSetSetupForm serverSetSetupForm = new ServerSetSetupForm())
                {
                    BaseUIProvider.ShowDialog(serverSetSetupForm, mainForm);
                }
            }
            else if (cmd == UICommand.EXIT)
            {
                // EXIT requests a plain Exit.
                dbgLogger.Debug("Exit or shutdown initiated by user");
                RequestExit(DomainExitAction.Exit);
                return true;
            }
            else if (cmd == UICommand.EXIT || cmd == LabAssistantCommand.SHUT_DOWN)
            {
                dbgLogger.Debug("Exit or shutdown initiated by user");
                // SHUT_DOWN requests the Shutdown action.
                RequestExit(DomainExitAction.Shutdown);
                return true;
            }
            else if (cmd == UICommand.CASCADE)
            {
                mainForm.LayoutMdi(MdiLayout.Cascade);
                return true;
            }
            else if (cmd == UICommand.TILE_HORIZONTAL)
            {
                mainForm.LayoutMdi(MdiLayout.TileHorizontal);
                return true;
            }
            else if (cmd == UICommand.TILE_VERTICAL)
            {
                mainForm.LayoutMdi(MdiLayout.TileVertical);
                return true;
            }
            else if (cmd == UICommand.HELP_CONTENTS)
            {
                SpawnHelp();
                return true;
            }
            else if (cmd == LabAssistantCommand.EXPORT)
            {
                // Export depends on the active child: a document container exports its document,
                // and an experiment form exports the experiment's data.
                if (mainForm.ActiveMdiChild is IDocumentContainer)
                {
                    ExportDocument();
                }
                else if (mainForm.ActiveMdiChild is ExperimentForm)
                {
                    // Handle experiment export
                    ExperimentForm experimentForm = (ExperimentForm)mainForm.ActiveMdiChild;

                    ExportExperiment(experimentForm);
                }
            }
            else if (cmd == LabAssistantCommand.DELETE_RESULTS)
            {
                DeleteResults();
            }
            else if (cmd is AnalysisCommand)
            {
                IResultsAnalyser analyser = ((AnalysisCommand)cmd).Analyser;
                ResultsDocument doc = getActiveResultsDocument();
                // Analysers that need a table run only with an active results document; NoInput
                // analysers run with a null document.
                if (doc != null || analyser.ExpectedInput == ResultsAnalyserInput.NoInput)
                {
                    analyser.RunAnalyser(doc, null);
                }
            }
            else if (cmd == LabAssistantCommand.RESULTS_REPORT)
            {
                try
                {
                    ResultsDocument doc = getActiveResultsDocument();

                    // Builds a report from the active results document, lets the wizard adjust the
                    // builder's options, generates the report, stores the chosen settings as
                    // defaults and opens the report in a new form. Any exception is reported as
                    // unexpected.
                    ResultsReportBuilder builder = new ResultsReportBuilder(doc);
                    ResultsReportBuilder.ReportOptions settings = builder.Options;

                    ResultsReportWizardForm resultsReportWizardForm = new ResultsReportWizardForm(settings);
                    DialogResult result = BaseUIProvider.ShowDialog(resultsReportWizardForm);
                    if (result == DialogResult.OK)
                    {
                        ResultsReportBuilder.ReportSettings reportSettings = resultsReportWizardForm.getSettings();
                        ResultsReportBuilder.SampleAndGraphSettings sampleSettings = resultsReportWizardForm.getSampleAndGraphSettings();

                        ReportDocument reportDocument = builder.generateReport(reportSettings, sampleSettings);

                        builder.SetDefaultReportSettings(reportSettings);

                        BaseUIProvider.DocumentFormShower.ShowDocumentForm(new ReportForm(reportDocument));
                    }
                }
                catch (Exception ex)
                {
                    Unexpected.exception(ex);
                }
            }
            else if (cmd == LabAssistantCommand.CREATE_CALCULATED_TABLE)
            {
                CreateCalculatedTable();
                return true;
            }
            else if (cmd == LabAssistantCommand.GARBAGE_COLLECT)
            {
                // Prints memory use before and after a collection; GetTotalMemory(true) waits for
                // a full collection before measuring.
                Console.WriteLine("Total before: " + GC.GetTotalMemory(false));
                GC.Collect();
                Console.WriteLine("Total after: " + GC.GetTotalMemory(true));
                return true;
            }
            else if (cmd == LabAssistantCommand.RENAME)
            {
                // A device form opens the device-name dialog; a document container opens
                // RenameForm with the document's current name.
                Form activeForm = mainForm.ActiveMdiChild;
                if (activeForm is DeviceForm)
                {
                    Device device = ((DeviceForm)activeForm).Device;
                    using (EnterDeviceNameForm enterNameDlg = new EnterDeviceNameForm(device))
                    {
                        BaseUIProvider.ShowDialog(enterNameDlg, mainForm);
                    }
                }
                else if (activeForm is IDocumentContainer)
                {
                    IDocument document = ((IDocumentContainer)activeForm).Document;
                    if (document != null)
                    {
                        using (RenameForm renameForm = new RenameForm(document.Name))
                        {
                            BaseUIProvider.ShowDialog(renameForm, mainForm);
                        }
                    }
                }

                return true;
            }
            else if (cmd == LabAssistantCommand.ADD_SIGNATURE)
            {
                if (mainForm.ActiveMdiChild is IDocumentContainer)
                {
                    IDocument document = ((IDocumentContainer)mainForm.ActiveMdiChild).Document;
                    // Signatures can only be added to documents stored in the database. A dirty
                    // document must be saved first, and declining or a failed save stops the
                    // signing.
                    DbFile dbFile = document.File as DbFile;
                    if (dbFile != null)
                    {
                        bool cont = true;
                        if (document.IsDirty)
                        {
                            if (MessageBox.Show(mainForm, "The document needs to be saved befora a signature can be added. Do you want to save it now?",
                                LabAssistantCore.ApplicationName,
                                MessageBoxButtons.YesNo, MessageBoxIcon.Stop) == DialogResult.Yes)
                            {
                                if (!SaveDocument(document))
                                {
                                    cont = false;
                                }
                            }
                            else
                            {
                                cont = false;
                            }
                        }

                        if (cont)
                        {
                            AddSignature(dbFile);
                        }
                    }
                }

                return true;
            }
            else if (cmd == LabAssistantCommand.SUSPEND)
            {
                Suspend();
                return true;
            }
            else if (cmd == LabAssistantCommand.CHANGE_PASSWORD)
            {
                ChangeUserPassword();
                return true;
            }
            else if( cmd == LabAssistantCommand.SECURITY_SETTINGS)
            {
                using (SecuritySettingsForm ssForm = new SecuritySettingsForm())
                {
                    ssForm.ShowDialog(mainForm);
                }
            }
            else if (cmd == LabAssistantCommand.LOGIN)
            {
                LoginUser(ClientSettings.UseWindowsCredentials);
                if (LoginManager.CurrentUser != null && ClientSettings.ConnectAtLogin)
                {
                    ConnectDevices();
                }
                return true;
            }
            else if (cmd == LabAssistantCommand.LOGOUT)
            {
                // After CanLogout agrees, the application either exits with the Logout action or
                // stays open: it discards the local experiments, disconnects devices, logs the
                // user out and collects garbage.
                if (CanLogout(DomainExitAction.Logout))
                {
                    if (LoginManager.CloseOnLogout)
                    {
                        // Exit from application.
                        RequestExit(DomainExitAction.Logout);
                    }
                    else
                    {
                        // Discard all experiments.
                        Experiment[] experiments = ExperimentManager.Local.GetExperiments();
                        foreach (Experiment experiment in experiments)
                        {
                            experiment.DiscardExperiment();
                        }

                        DisconnectDevices();
                        LoginManager.LogoutUser();
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                    }
                }

                return true;
            }
            else if (cmd == LabAssistantCommand.VIEW_RESULTSFILES)
            {
                // Selects the tab page that hosts the toolbar. On an embedded system
                // reportsToolBar is null, which is why updateCommand disables VIEW_REPORTS there.
                outlookBar.SelectedTab = resultsToolBar.Parent as OutlookTabPage;
                return true;
            }
            else if (cmd == LabAssistantCommand.VIEW_REPORTS)
            {
                outlookBar.SelectedTab = reportsToolBar.Parent as OutlookTabPage;
                return true;
            }
            else if (cmd == LabAssistantCommand.VIEW_EXPERIMENTS)
            {
                outlookBar.SelectedTab = expToolBar.Parent as OutlookTabPage;
                return true;
            }
            else if (cmd == LabAssistantCommand.VIEW_DEVICES)
            {
                // Show the device page if only one device exists.
                OutlookTabPage[] devicePages = deviceTabTracker.GetDevicePages();
                if (devicePages.Length == 1)
                {
                    outlookBar.SelectedTab = devicePages[0];
                }

                return true;
            }
            else if (cmd == LabAssistantCommand.CONNECT)
            {
                ConnectDevices();
                return true;
            }
            else if (cmd == LabAssistantCommand.PORT_SETTINGS)
            {
                EditPortSettings();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the enabled state and text for a command and returns true when the command is
        /// handled here. Branches that enable a command only under some condition leave the updater
        /// unchanged otherwise.
        /// </summary>
        public static bool updateCommand(UICommand cmd, CommandUpdater cu)
        {
            if (cmd == UICommand.SAVE)
            {
                IDocumentContainer documentContainer = mainForm.ActiveMdiChild as IDocumentContainer;
                if (documentContainer != null)
                {
                    IDocument document = documentContainer.Document;
                    // Save is enabled only for a dirty document. The desktop text is the
                    // "menuSave" resource formatted with the document name, and the embedded text
                    // is a plain "Save".
                    cu.Enabled = document.IsDirty;
                    if (LabAssistantCore.IsEmbedded)
                    {
                        cu.Text = "Save";
                    }
                    else
                    {
                        cu.Text = String.Format(LabAssistantResources.GetDefaultString("menuSave"), document.Name);
                    }
                }
                else
                {
                    if (LabAssistantCore.IsEmbedded)
                    {
                        cu.Text = "Save";
                    }
                    else
                    {
                        cu.Text = LabAssistantResources.GetDefaultString("menuSave (disabled)");
                    }
                }
                return true;
            }
            else if (cmd == UICommand.SAVE_AS)
            {
                IDocumentContainer documentContainer = mainForm.ActiveMdiChild as IDocumentContainer;
                if (documentContainer != null)
                {
                    IDocument document = documentContainer.Document;
                    // Save As is enabled whenever the active child holds a document, dirty or not.
                    cu.Enabled = true;
                    cu.Text = String.Format(LabAssistantResources.GetDefaultString("menuSaveAs"), document.Name);
                }
                else
                {
                    cu.Text = LabAssistantResources.GetDefaultString("menuSave (disabled)");
                }
                return true;
            }
            else if (cmd == LabAssistantCommand.NEW_EXPERIMENT)
            {
                // This branch runs before the grouped list below, so NEW_EXPERIMENT needs a
                // logged-in user or security turned off.
                cu.Enabled = LoginManager.CurrentUser != null || UserManagerProxy.Current.NoSecurity;
                return true;
            }
            else if (cmd == LabAssistantCommand.NEW_EXPERIMENT ||
                cmd == LabAssistantCommand.NEW_RESULTSFILE || cmd == LabAssistantCommand.NEW_REPORT ||
                cmd == LabAssistantCommand.CUSTOMIZE_CONTROLLER ||
                cmd == LabAssistantCommand.OPEN_RESULTSFILE || cmd == LabAssistantCommand.OPEN_REPORT ||
                cmd == LabAssistantCommand.USER_INFORMATION || cmd == LabAssistantCommand.DOWNLOAD_RESULTS ||
                cmd == LabAssistantCommand.SETUP_SERVER_SET || cmd == UICommand.EXIT ||
                cmd == LabAssistantCommand.SYSTEM_INFO ||
                cmd == LabAssistantCommand.SHUT_DOWN || cmd == LabAssistantCommand.VIEW_RESULTSFILES ||
                cmd == LabAssistantCommand.VIEW_EXPERIMENTS)
            {
                // Commands in this group are enabled unconditionally.
                cu.enable();
                return true;
            }
            else if (cmd == LabAssistantCommand.VIEW_DEVICES)
            {
                // Matches processCommand, which selects the devices tab only when there is exactly
                // one device page.
                cu.Enabled = deviceTabTracker.DevicePagesCount == 1;
                return true;
            }
            else if (cmd == LabAssistantCommand.VIEW_REPORTS)
            {
                cu.Enabled = reportsToolBar != null;
                return true;
            }
            else if (cmd == UICommand.CASCADE || cmd == UICommand.TILE_HORIZONTAL || cmd == UICommand.TILE_VERTICAL)
            {
                // Cascade and tiling are enabled when the main form has any child controls.
                cu.Enabled = mainForm.Controls.Count > 0;
                return true;
            }
            else if (cmd == UICommand.HELP_CONTENTS)
            {
                cu.Enabled = true;
                return true;
            }
            else if (cmd is AnalysisCommand)
            {
                IResultsAnalyser analyser = ((AnalysisCommand)cmd).Analyser;
                ResultsDocument doc = getActiveResultsDocument();
                if (doc != null)
                {
                    // With an active results document, an analyser is enabled when it needs no
                    // input or accepts that document; without one, only NoInput analysers are
                    // enabled.
                    if (analyser.ExpectedInput == ResultsAnalyserInput.NoInput || analyser.CanUseInput(doc, null))
                    {
                        cu.Enabled = true;
                    }
                }
                else
                {
                    cu.Enabled = analyser.ExpectedInput == ResultsAnalyserInput.NoInput;
                }
                return true;
            }
            else if (cmd == LabAssistantCommand.RESULTS_REPORT)
            {
                ResultsDocument doc = getActiveResultsDocument();
                if (doc != null)
                {
                    cu.Enabled = true;
                }

                return true;
            }
            else if (cmd == LabAssistantCommand.CREATE_CALCULATED_TABLE)
            {
                cu.Enabled = true;
                return true;
            }
            else if (cmd == LabAssistantCommand.RENAME)
            {
                Form activeChild = mainForm.ActiveMdiChild;

                if (activeChild is DeviceForm)
                {
                    cu.enable();
                    cu.Text = "Rename";
                }
                else if (activeChild is IDocumentContainer)
                {
                    cu.enable();
                    cu.Text = "Move/Rename";
                }

                return true;
            }
            else if (cmd == LabAssistantCommand.DELETE_RESULTS)
            {
                // Delete is enabled only while the results explorer has a selected entry.
                if (resultsExplorer.SelectedEntry != null)
                {
                    cu.enable();
                }

                return true;
            }
            else if (cmd == LabAssistantCommand.GARBAGE_COLLECT)
            {
                cu.enable();
                return true;
            }
            else if (cmd == LabAssistantCommand.EXPORT)
            {
                if (mainForm.ActiveMdiChild is IDocumentContainer)
                {
                    IDocument doc = ((IDocumentContainer)mainForm.ActiveMdiChild).Document;
                    // A document container enables Export only when an exporter is registered for
                    // its document; an experiment form always enables it.
                    if (ImportExportManager.HasExporterFor(doc))
                    {
                        cu.enable();
                    }
                }

                if (mainForm.ActiveMdiChild is ExperimentForm)
                {
                    ExperimentForm experimentForm = (ExperimentForm)mainForm.ActiveMdiChild;

                    cu.enable();
                }

                return true;
            }
            else if (cmd == LabAssistantCommand.ADD_SIGNATURE)
            {
                if (mainForm.ActiveMdiChild is IDocumentContainer)
                {
                    IDocument document = ((IDocumentContainer)mainForm.ActiveMdiChild).Document;
                    if (document.File is DbFile)
                    {
                        cu.enable();
                    }
                }

                return true;
            }
            else if (cmd == LabAssistantCommand.SUSPEND)
            {
                cu.Enabled = LoginManager.CurrentUser != null && !UserManagerProxy.Current.NoSecurity;
                return true;
            }
            else if (cmd == LabAssistantCommand.CHANGE_PASSWORD)
            {
                cu.Enabled = LoginManager.CurrentUser != null && !UserManagerProxy.Current.NoSecurity;
                return true;
            }
            else if (cmd == LabAssistantCommand.SECURITY_SETTINGS)
            {
                cu.enable();
                return true;
            }
            else if (cmd == LabAssistantCommand.LOGIN)
            {
                // Login is offered only with nobody logged in, login allowed, the user manager
                // connected and security on.
                cu.Enabled = LoginManager.CurrentUser == null && LoginManager.AllowLogin && UserManagerProxy.Current.IsConnected && !UserManagerProxy.Current.NoSecurity;
                return true;
            }
            else if (cmd == LabAssistantCommand.LOGOUT)
            {
                cu.Enabled = LoginManager.CurrentUser != null && !UserManagerProxy.Current.NoSecurity;
                return true;
            }
            else if (cmd == LabAssistantCommand.CONNECT)
            {
                // Connect is enabled while the server connection tracker is not connected.
                cu.Enabled = !ServerConnectionTracker.Current.IsConnected;
                return true;
            }
            else if (cmd == LabAssistantCommand.PORT_SETTINGS)
            {
                // Port settings need exactly one connection, to the local server, matching what
                // GetLocalServiceProvider requires.
                cu.Enabled = IsConnectedToLocalServerOnly;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Registers the command classes, builds the analysis menu and then defines every named
        /// static command set for menus and toolbars. Sets refer to other sets by name, e.g.
        /// mainMenu lists mainFile, mainEdit, mainView, mainAnalysis and mainHelp, and SetMainForm
        /// later fetches sets by these names. It ends by creating the calculator commands for the
        /// plot managers.
        /// </summary>
        static void RegisterCommonCommands()
        {
            UICommandManager.addCommands(typeof(UICommand));
            UICommandManager.addCommands(typeof(LabAssistantCommand));
            UICommandManager.addCommands(typeof(ExperimentCommand));
            UICommandManager.addCommands(typeof(PlotCommand));
            UICommandManager.addCommands(typeof(ResultsCommand));
            UICommandManager.addCommands(typeof(DeviceCommand));
            UICommandManager.addCommands(typeof(ReportCommand));
            UICommandManager.addCommands(typeof(PredefinedPlotCommand));
            UICommandManager.addCommands(typeof(AddReportGraphCommandSet));
            UICommandManager.addCommands(typeof(TextFormatCommand));

            createAnalysisMenu();

            // create some static menu 

            StaticCommandSet tmpSubmenu = new StaticCommandSet(UICommandSetNames.fileNew);
            // The File > New submenu with display texts; the "Results" entry is left out when
            // FoolProve is set.
            tmpSubmenu.add(
                new CommandData[]
                    {
                        UICommandManager.getCommandData(
                            UICommandNames.newExperiment).SetText("Experiment...")
                    } );
            if (!LabAssistantSettings.FoolProve)
            {
                tmpSubmenu.add(
                    UICommandManager.getCommandData(
                        UICommandNames.newResultsFile).SetText("Results"));
            }
            tmpSubmenu.add(
                new CommandData[]
                    {
                        UICommandManager.getCommandData(
                            UICommandNames.newReport).SetText("Report"),
                        UICommandManager.getCommandData(
                            UICommandNames.separator),
                        UICommandManager.getCommandData(
                            UICommandNames.customizeController).SetText("Customized Controller...")
                    } );

            // The same entries for the standard toolbar's New button, without replacement texts.
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.stdTbFileNew);
            tmpSubmenu.add(
                new CommandData[]
                    {
                        UICommandManager.getCommandData(
                            UICommandNames.newExperiment)
                    } );
            if (!LabAssistantSettings.FoolProve)
            {
                tmpSubmenu.add(
                    UICommandManager.getCommandData(
                        UICommandNames.newResultsFile));
            }
            tmpSubmenu.add(
                new CommandData[]
                    {
                        UICommandManager.getCommandData(
                            UICommandNames.newReport),
                        UICommandManager.getCommandData(
                            UICommandNames.separator),
                        UICommandManager.getCommandData(
                            UICommandNames.customizeController)
                    } );

            // The File > Open submenu lists the results file and report openers handled by
            // processCommand.
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.fileOpen);
            tmpSubmenu.add(new String[]{UICommandNames.openResultsFile,
                                    UICommandNames.openReport});

            // Desktop and embedded security submenus; the embedded one has no login or security
            // settings entries but adds the security manager.
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.fileSecurity);
            tmpSubmenu.add(new String[]{UICommandNames.login, UICommandNames.logout, UICommandNames.suspend,
                                        UICommandNames.separator, UICommandNames.addSignature,
                                        UICommandNames.separator, UICommandNames.securitySettings,
                                        UICommandNames.changePassword});
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.embeddedSecurity);
            tmpSubmenu.add(new String[]{UICommandNames.logout, UICommandNames.suspend,
                                        UICommandNames.separator, UICommandNames.addSignature,
                                        UICommandNames.separator, UICommandNames.changePassword,
                                        UICommandNames.securityManager});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainFile, 100);

            // The File menu is built in a list so that the port settings entry can be inserted
            // before the final separator and Exit only when a local server is configured.
            List<String> fileCommands = new List<string>(
                new String[]{UICommandNames.fileNew, UICommandNames.fileOpen,
                                    UICommandNames.separator, UICommandNames.connectDevices,
                                    UICommandNames.downloadResults,
                                    UICommandNames.uploadControllers,
                                    UICommandNames.setupServerSet,
                                    UICommandNames.separator, UICommandNames.save,
                                    UICommandNames.saveAs, UICommandNames.separator,
                                    UICommandNames.rename, UICommandNames.separator,
                                    UICommandNames.fileSecurity,
                                    UICommandNames.separator, UICommandNames.export,
                                    UICommandNames.separator,
                                    UICommandNames.pageSetup,
                                    UICommandNames.print, UICommandNames.separator,
                                    UICommandNames.resultsReport, UICommandNames.separator,
                                    UICommandNames.userInformation});

            if (WantsToConnectToLocalServer)
            {
                fileCommands.Add(UICommandNames.portSettings);
            }
            fileCommands.AddRange(new String[]{UICommandNames.separator,
                UICommandNames.exit});

            tmpSubmenu.add(fileCommands.ToArray());

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainEdit, 200);
            tmpSubmenu.add(new String[]{UICommandNames.cut, UICommandNames.copy,
                                    UICommandNames.paste});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainView, 300);
            tmpSubmenu.add(new String[]{UICommandNames.viewDevices, UICommandNames.viewExperiments,
                                    UICommandNames.viewResultsFiles, UICommandNames.viewReports,
                                    UICommandNames.separator, UICommandNames.properties});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainHelp, 600);
            tmpSubmenu.add(new CommandData[]{UICommandManager.getCommandData(
                UICommandNames.helpContents).setDefaultCommand(true), UICommandManager.getCommandData(UICommandNames.about)});

            // The top-level menu; SetMainForm adds it only on the desktop.
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainMenu);
            tmpSubmenu.add(new String[]{UICommandSetNames.mainFile, UICommandSetNames.mainEdit,
                                    UICommandSetNames.mainView,
                                    UICommandSetNames.mainAnalysis,
                                    UICommandSetNames.mainHelp});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.biMainSettings);
            tmpSubmenu.add(new String[]{UICommandNames.userInformation, UICommandNames.preferences,
                                    UICommandNames.portSettings,UICommandNames.miniCalConfig,UICommandNames.systemSettings});

            // The standard toolbar, added by SetMainForm on the desktop together with
            // predefinedPlotToolBar.
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.standardToolBar);
            tmpSubmenu.add(new String[]{UICommandSetNames.stdTbFileNew,
                                        UICommandNames.openResultsFile,
                                        UICommandNames.save, UICommandNames.separator,
                                        UICommandNames.addSignature,
                                        UICommandNames.properties, UICommandNames.separator,
                                        UICommandNames.cut, UICommandNames.copy, UICommandNames.paste,
                                        UICommandNames.separator, UICommandNames.print,
                                        UICommandNames.separator,
                                        UICommandNames.addReportGraph});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.biMainNew);
            tmpSubmenu.add(
                new CommandData[]
                    {
                        UICommandManager.getCommandData(
                            UICommandNames.newExperiment).SetText("Experiment..."),
                        UICommandManager.getCommandData(
                            UICommandNames.customizeController).SetText("Customized Controller...")
                    } );

            // The embedded toolbar mixes single commands with the nested sets biMainNew,
            // embeddedSecurity, biMainSettings and mainHelp, and ends with shutDown.
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.builtInToolBar);
            // The built in tool bar should contain sub UI command set
            tmpSubmenu.add(
                new CommandData[]
                    {
                        UICommandManager.getCommandData(
                            UICommandSetNames.biMainNew),
                        UICommandManager.getCommandData(
                            UICommandNames.openResultsFile).SetText("Open"),
                        UICommandManager.getCommandData(
                            UICommandNames.rename),
                        UICommandManager.getCommandData(
                            UICommandNames.save),
                        UICommandManager.getCommandData(
                            UICommandNames.deleteResults).SetText("Delete"),
                        UICommandManager.getCommandData(
                            UICommandNames.properties),
                        UICommandManager.getCommandData(
                            UICommandSetNames.embeddedSecurity),
                        UICommandManager.getCommandData(
                            UICommandNames.separator),
                        UICommandManager.getCommandData(
                            UICommandNames.systemInfo),
                        UICommandManager.getCommandData(
                            UICommandSetNames.biMainSettings),
                        UICommandManager.getCommandData(
                            UICommandNames.separator),
                        UICommandManager.getCommandData(
                            UICommandNames.biMainAddToGraph),
                        UICommandManager.getCommandData(
                            UICommandNames.separator),
                        UICommandManager.getCommandData(
                            UICommandSetNames.mainHelp),
                        UICommandManager.getCommandData(
                            UICommandNames.shutDown)
                    } );

            // Experiment menus and toolbars come in two variants; the built-in ones leave out the
            // online experiment report.
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainExperiment, 400);
            tmpSubmenu.add(new String[]{UICommandNames.addDevice,
                                        UICommandNames.removeDevice,
                                        UICommandNames.separator,
                                        UICommandNames.setExpStart,
                                        UICommandNames.endExperiment,
                                        UICommandNames.separator,
                                        UICommandNames.addComment,
                                        UICommandNames.setDataToCollect,
                                        UICommandNames.onlineExperimentReport});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.experimentMenu);
            tmpSubmenu.add(new String[]{UICommandSetNames.mainExperiment});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainExperimentBuiltIn, 400);
            tmpSubmenu.add(new String[]{UICommandNames.addDevice,
                                        UICommandNames.removeDevice,
                                        UICommandNames.separator,
                                        UICommandNames.setExpStart,
                                        UICommandNames.endExperiment,
                                        UICommandNames.separator,
                                        UICommandNames.addComment,
                                        UICommandNames.setDataToCollect});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.experimentBuiltInMenu);
            tmpSubmenu.add(new String[]{UICommandSetNames.mainExperimentBuiltIn});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.experimentToolBar);
            tmpSubmenu.add(new String[]{UICommandNames.addDevice,
                                        UICommandNames.removeDevice,
                                        UICommandNames.setExpStart,
                                        UICommandNames.endExperiment,
                                        UICommandNames.addComment,
                                        UICommandNames.setDataToCollect,
                                        UICommandNames.onlineExperimentReport});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.experimentBuiltInToolBar);
            tmpSubmenu.add(new String[]{UICommandNames.addDevice, UICommandNames.removeDevice,
                                        UICommandNames.setExpStart, UICommandNames.endExperiment,
                                        UICommandNames.addComment, UICommandNames.setDataToCollect});

            // create the report menus

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainReport, 400);
            tmpSubmenu.add(new String[]{UICommandNames.reportRefineAnalysis});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.reportMenu);
            tmpSubmenu.add(new String[]{UICommandSetNames.mainReport});

            // create the results menus

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainResults, 400);
            tmpSubmenu.add(new String[]{UICommandNames.defineSections,
                                        UICommandNames.exportTable,
                                        UICommandNames.hack});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.resultsMenu);
            tmpSubmenu.add(new String[]{UICommandSetNames.mainResults});

            // Plot menu and toolbar for data set plots; the toolbar adds the data reader entry
            // that the menu does not have.
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.mainDatasetPlot, 410);
            tmpSubmenu.add(new String[]{UICommandNames.selectionMode,
                                        UICommandNames.zoomMode,
                                        UICommandNames.separator,
                                        UICommandNames.scaleToShowAll,
                                        UICommandNames.undoZoom,
                                        UICommandNames.separator,
                                        UICommandNames.autoscaleAll,
                                        UICommandNames.autoscaleX,
                                        UICommandNames.autoscaleY,
                                        UICommandNames.separator,
                                        UICommandNames.lockXAxisRange});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.datasetPlotMenu);
            tmpSubmenu.add(new String[]{UICommandSetNames.mainDatasetPlot});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.datasetPlotToolBar);
            tmpSubmenu.add(new String[]{UICommandNames.selectionMode,
                                        UICommandNames.zoomMode,
                                        UICommandNames.dataReader,
                                        UICommandNames.separator,
                                        UICommandNames.scaleToShowAll,
                                        UICommandNames.undoZoom,
                                        UICommandNames.separator,
                                        UICommandNames.autoscaleAll,
                                        UICommandNames.autoscaleX,
                                        UICommandNames.autoscaleY,
                                        UICommandNames.separator,
                                        UICommandNames.lockXAxisRange});

            // create the report standard toolbar

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.reportStdToolBar);
            tmpSubmenu.add(new String[]{UICommandNames.reportSelect, UICommandNames.reportZoom, UICommandNames.reportPan,
                                        UICommandNames.separator, UICommandNames.reportZoomSet, UICommandNames.reportItemExpand,
                                        UICommandNames.separator, UICommandNames.reportProperties,
                                        UICommandNames.reportBringToFront, UICommandNames.reportBringToBack});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.reportFormatToolbar);
            tmpSubmenu.add(new String[] {UICommandSetNames.textFormatFaceName,
                UICommandSetNames.textFormatFontSize, UICommandSetNames.textFormatBold,
                UICommandSetNames.textFormatItalic, UICommandSetNames.textFormatUnderline});

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.reportRTFToolBar);
            tmpSubmenu.add(new String[] { UICommandSetNames.reportEditText });

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.reportLegendToolBar);
            tmpSubmenu.add(new String[] { UICommandNames.reportCreateLegend });

            tmpSubmenu = new StaticCommandSet(UICommandSetNames.reportPlotToolBar);
            tmpSubmenu.add(new String[] {UICommandNames.reportSelect, UICommandNames.zoomMode,
                                             UICommandNames.dataReader,
                                             UICommandNames.separator, UICommandNames.scaleToShowAll, UICommandNames.undoZoom, UICommandNames.separator,
                                            UICommandNames.autoscaleX, UICommandNames.autoscaleXRight, UICommandNames.lockXAxisRange,
                                            UICommandNames.separator, UICommandNames.autoscaleY, UICommandNames.separator,
                                            UICommandNames.plotMultiOffset, UICommandNames.plotMultiScale, UICommandNames.separator} );
            // Log scaling entries are added only when logarithmic axes are enabled.
            if (LogAxis.Enabled)
                tmpSubmenu.add (new String[] { UICommandNames.scalingLog, UICommandNames.separator} );
            tmpSubmenu.add(new String[] {
                                            UICommandNames.showSections, UICommandNames.showBaseline,
                                            UICommandNames.subtractBaseline,
                                            UICommandNames.separator} );

            // Predefined plot commands
            tmpSubmenu = new StaticCommandSet(UICommandSetNames.predefinedPlotToolBar);
            // Command ids are given directly as strings for the predefined plot styles.
            tmpSubmenu.add(new String[] {
                "predefinedPlot_Line", "predefinedPlot_Scatter",
                "predefinedPlot_LineScatter"});

            // Runs after the calculator registrations in InitApplication, so each registered
            // calculator gets its command.
            ReportPlotCalculationsManager.InitCommands();
            GaltaVan.LabAssistant.UI.Plots.PlotCalculationsManager.InitCommands();
        }

        #region Events Form Initialization

        /// <summary>
        /// Asks for confirmation only when local experiments exist that have not been started;
        /// answering No returns false. RequestExit and the LOGOUT command both call it.
        /// </summary>
        static private bool CanLogout(DomainExitAction exitAction)
        {
            Experiment[] templates = ExperimentManager.Local.GetExperiments();
            if (templates.Length > 0)
            {
                DialogResult dialogResult = MessageBox.Show(mainForm,
                    "You have experiments that still have not been started. If you log out these experiments will be discarded. Do you want to continue?",
                    LabAssistantCore.ApplicationName,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (dialogResult == DialogResult.No)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Cancels any close while no exit action is set. With an exit action and experiments
        /// present, it asks only on even-numbered close events and reuses the previous answer on
        /// odd ones. For example: event 0 asks and the user says No, so the close is cancelled;
        /// event 1 asks nothing and cancels again; event 2 asks again.
        /// </summary>
        private static void mainForm_closing(object source, CancelEventArgs ce)
        {
            if (s_exitAction == DomainExitAction.None)
                ce.Cancel = true;

            Experiment[] expts = ExperimentTracker.Current.GetExperiments();
            if (expts.Length > 0 && !ce.Cancel)
            {
                if (countCloseEvent % 2 == 0)
                {
                    MessageBoxEx.DlgResult result = MessageBoxEx.Show(mainForm, 
                        "Experiment In Progress", 
                        new MessageBoxEx.TextParam[]
                        {
                            new MessageBoxEx.TextParam(String.Format("You currently have an experiment running.  If you shut down {0} the experiment will continue to run in the background.\r\n\r\nDo you want to shutdown {0}?",
                            LabAssistantSettings.ProductName))
                        }, 
                        MessageBoxEx.MB_ICONS.MB_ICONWARNING,
                        MessageBoxEx.MB_BTNS.MB_YESNO);

                    // Any answer other than "Yes" sets Cancel to true, which keeps the form open.
                    cancelCloseEvent = result != MessageBoxEx.DlgResult.IDYES;
                }
                countCloseEvent++;
                // Cancel is overwritten with the stored answer on every close event that reaches
                // this point, including those that did not ask.
                ce.Cancel = cancelCloseEvent;
            }
        }

        /// <summary>
        /// State of the experiment-running prompt: the last answer and the number of close events
        /// that have reached it.
        /// </summary>
        static bool cancelCloseEvent = false;
        static int countCloseEvent = 0;

        /// <summary>
        /// Handles UI-thread and reported exceptions. Communication exceptions are ignored, access
        /// denials get a warning, and everything else is logged and shown in ExceptionForm; Abort
        /// exits the application. If even that dialog fails, a fatal message is shown and the
        /// application exits.
        /// </summary>
        public static void OnThreadException(object sender, ThreadExceptionEventArgs t)
        {
            if (ExceptionManager.IsCommunicationException(t.Exception))
                return;

            if (t.Exception is UnauthorizedAccessException)
            {
                MessageBox.Show("You do not have enough permissions to perform this action.\n Details: " + t.Exception.Message,
                            LabAssistantCore.ApplicationName, MessageBoxButtons.OK, 
                            MessageBoxIcon.Warning);
                return;
            }

            GaltaVan.LabAssistant.Core.LabAssistantCore.StandardLogger.Error("An unexpected exception occurred.", t.Exception);

            DialogResult result = DialogResult.Cancel;
            // The lock makes exceptions from several threads show their dialogs one after another.
            lock (typeof(LabAssistantBase))
            {
                try
                {
                    result = ShowThreadExceptionDialog(t.Exception);
                }
                catch
                {
                    try
                    {
                        MessageBox.Show("Fatal Error", "Fatal Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
                    }
                    finally
                    {
                        Application.Exit();
                    }
                }

                if (result == DialogResult.Abort)
                    Application.Exit();
            }
        }

        /// <summary>
        /// Shows the exception form modally and returns the button the user chose.
        /// </summary>
        private static DialogResult ShowThreadExceptionDialog(Exception e)
        {
            using (ExceptionForm form = new ExceptionForm(e))
            {
                return form.ShowDialog();
            }
        }

        /// <summary>
        /// Starts a background thread that ends the process after a delay; as a background thread
        /// it does not keep the process alive if the process exits first.
        /// </summary>
        public static void StartProcessKiller()
        {
            dbgLogger.Info("Starting process killer");
            ThreadEx thread = new ThreadEx(new ThreadStart(KillerThreadRun));
            thread.IsBackground = true;
            thread.Start();
        }

        static void KillerThreadRun()
        {
            dbgLogger.Info("Process killer started");
            // 30000 ms gives the rest of the shutdown 30 seconds before the process is ended.
            Thread.Sleep(30000);
            dbgLogger.Warn("Process killer will kill process");

            // Shut down the logging
            LoggerManager.Shutdown();

            ExitProcess(-1);
        }
        #endregion

        #region Security Server Initialization Event Handler

		/// <summary>
		/// Checks user access.
		/// </summary>
		private static void CheckConnectNoArgs()
		{
			CheckConnect(s_autoConnect);
		}

        /// <summary>
        /// The Connected event can arrive on another thread; in that case CheckConnect is queued to
        /// the UI thread with BeginInvoke. Before SetMainForm the event is ignored.
        /// </summary>
        private static void UserManager_Connected(object sender, EventArgs e)
        {
            if (mainForm != null)
            {
                if (mainForm.InvokeRequired)
                {
                    mainForm.BeginInvoke(new MethodInvoker(CheckConnectNoArgs));
                    return;
                }

                CheckConnect(s_autoConnect);
            }
        }
        #endregion

        /// <summary>
        /// Stops the idle timer for good once the main form has closed.
        /// </summary>
        private static void mainForm_Closed(object sender, EventArgs e)
        {
            if (suspendTimer != null)
            {
                suspendTimer.Dispose();
                suspendTimer = null;
            }
        }

        /// <summary>
        /// Creates the temporary file name manager for the adaptive reducer from the given
        /// prototype and wraps it in the shared resources that Startup later installs.
        /// </summary>
        public static LabAssistantDomainSharedResources CreateDomainSharedResources(string adaptiveTmpFilenamePrototype)
        {
            TemporaryFileNameManager adaptiveReducerFileNameManager = AdaptiveReducer.CreateTempFileNameManager(adaptiveTmpFilenamePrototype);
            
            LabAssistantDomainSharedResources result = new LabAssistantDomainSharedResources(adaptiveReducerFileNameManager);

            return result;
        }
    }
}
