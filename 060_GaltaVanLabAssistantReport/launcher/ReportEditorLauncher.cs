// Starts the report editor on its own as the client starts it: the client's initialisation (document
// readers and writers, the report editor's command processors, the add-ons), then a main window that
// makes the program's commands, menus and tool bars (LabAssistantBase.SetMainForm), in which a new
// report opens.
using System.Windows.Forms;
using GaltaVan.LabAssistant.AppBase;

static class ReportEditorLauncher
{
    [System.STAThread]
    static void Main(string[] args)
    {
        LabAssistantBase.InitApplication(args, false);
        Form mainForm = new Form();
        mainForm.IsMdiContainer = true;
        mainForm.Text = "Report Editor";
        mainForm.Size = new System.Drawing.Size(1000, 750);
        LabAssistantBase.SetMainForm(mainForm, true);
        mainForm.Load += delegate { LabAssistantBase.newReport(); };
        Application.Run(mainForm);
    }
}
