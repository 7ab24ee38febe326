// Starts the report editor on its own as the client starts it: the client's initialisation (document
// readers and writers, the report editor's command processors, the add-ons), then a main window that
// makes the program's commands, menus and tool bars (LabAssistantBase.SetMainForm) and hands its
// commands (save, export, print, open) to LabAssistantBase as the client's main window does, in which
// a new report opens. The login manager gets the program's one domain, as the client's domain runner
// hands it its domain, so that File > exit and the window's close box end the program.
using System;
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.LabAssistant.AppBase;
using GaltaVan.LabAssistant.Security;

static class ReportEditorLauncher
{
    sealed class MainWindowCommands : IUICommandListener
    {
        public bool updateCommand(UICommand cmd, CommandUpdater cu) { return LabAssistantBase.updateCommand(cmd, cu); }
        public bool processCommand(UICommand cmd, CommandState cmdState) { return LabAssistantBase.processCommand(cmd, cmdState); }
    }

    // The program is one domain with no other to ask: its user logs in and out in it, and its shut
    // down is LabAssistantBase's to allow, as the domain runner answers for its domain.
    sealed class StandAloneDomain : IDomainLoginInterface
    {
        public bool UserLoggedIn(UserContext userContext) { return true; }
        public bool UserLoggedOut() { return true; }
        public void UserSuspended() { }
        public bool CloseOnLogout { get { return false; } }
        public bool AllowShutDown(out string shutDownMessage) { return LabAssistantBase.AllowShutDown(out shutDownMessage, SessionId.Empty); }
        public bool KeepUI() { return true; }
        public bool AllowLogin { get { return true; } }
        public void DomainStarted() { }
        public void BeginDomainExit(bool shutDownRequested) { }
    }

    // As the client's main window: a close from the title bar or the system menu asks for the exit,
    // once the message is handled as File > exit asks for it (Mono hands the close box on from inside
    // its message fetch, where a main form closed leaves the message loop running).
    sealed class MainWindow : Form
    {
        const int WM_SYSCOMMAND = 0x0112;
        const int SC_CLOSE = 0xF060;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND && m.WParam == (IntPtr)SC_CLOSE)
                BeginInvoke(new System.Windows.Forms.MethodInvoker(delegate { LabAssistantBase.RequestExit(DomainExitAction.Exit); }));
            base.WndProc(ref m);
        }
    }

    [System.STAThread]
    static void Main(string[] args)
    {
        LabAssistantBase.InitApplication(args, false);
        LoginManager.Init(new StandAloneDomain(), SessionId.Empty);
        Form mainForm = new MainWindow();
        mainForm.IsMdiContainer = true;
        mainForm.Text = "Report Editor";
        mainForm.Size = new System.Drawing.Size(1000, 750);
        LabAssistantBase.SetMainForm(mainForm, true);
        // As the client's main window: its controls bound to data sets fill when they come in view.
        DisplayStateTracker.UsingFilledMdiChildren = true;
        DisplayStateTracker.TrackForm(mainForm);
        UICommandManager.AddDocCommandListener(mainForm, new MainWindowCommands());
        mainForm.Load += delegate { LabAssistantBase.newReport(); };
        Application.Run(mainForm);
    }
}
