// Starts GaltaVan.LabAssistant.Analysis.Lab.ArrheniusLab, whose Main is in the library.
static class Launcher { static void Main(string[] args) { GaltaVan.LabAssistant.Analysis.Lab.ArrheniusLab.Main(args); } }
