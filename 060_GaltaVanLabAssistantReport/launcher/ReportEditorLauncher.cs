// Starts the report editor on its own: ReportForm.Main is in the library.
static class ReportEditorLauncher { [System.STAThread] static void Main() { GaltaVan.LabAssistant.Report.ReportForm.Main(); } }
