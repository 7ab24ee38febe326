// Starts the report editor on its own as the client starts it: the client's initialisation (document
// readers and writers, the report editor's command processors, the add-ons), then a main window that
// makes the program's commands, menus and tool bars (LabAssistantBase.SetMainForm) and hands its
// commands (save, export, print, open) to LabAssistantBase as the client's main window does, in which
// a new report opens.
using System.Windows.Forms;
using GaltaVan.UI;
using GaltaVan.LabAssistant.AppBase;

static class ReportEditorLauncher
{
    sealed class MainWindowCommands : IUICommandListener
    {
        public bool updateCommand(UICommand cmd, CommandUpdater cu) { return LabAssistantBase.updateCommand(cmd, cu); }
        public bool processCommand(UICommand cmd, CommandState cmdState) { return LabAssistantBase.processCommand(cmd, cmdState); }
    }

    [System.STAThread]
    static void Main(string[] args)
    {
        LabAssistantBase.InitApplication(args, false);
        Form mainForm = new Form();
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
