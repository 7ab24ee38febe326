// Starts GaltaVan.LabAssistant.Analysis.Lab.DiffusionTest, whose Main is in the library.
static class Launcher { static void Main(string[] args) { GaltaVan.LabAssistant.Analysis.Lab.DiffusionTest.Main(args); } }
