// The report editor on its own (060, ReportEditor.exe) hands the login manager its domain as the
// domain runner does (LoginManager.Init).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ReportEditor")]
