/*
 * Gathers the ids of the application's menus, tool bars and sub-menus as string constants,
 * together with the sets and commands they hold by id. Menus and tool bars are looked up and named
 * by these values, so each value must match the id its set is made with. Some values also appear
 * in UICommandNames, where the same id is named as a command.
 */
namespace GaltaVan.UI
{
    /// <summary>
    /// The ids of the application's menus, tool bars and sub-menus, and of the command sets
    /// and commands that they hold as entries by id.
    /// </summary>
    public static class UICommandSetNames
    {
        /// <summary>
        /// biMainNew and biMainSettings name sets used as entries, alongside the biMainAddToGraph
        /// command in UICommandNames.
        /// </summary>
        public const string biMainNew = "biMainNew";
        public const string biMainSettings = "biMainSettings";
        public const string builtInToolBar = "builtInToolBar";
        public const string datasetPlotMenu = "datasetPlotMenu";
        public const string datasetPlotToolBar = "datasetPlotToolBar";
        public const string embeddedSecurity = "embeddedSecurity";
        public const string experimentBuiltInMenu = "experimentBuiltInMenu";
        public const string experimentBuiltInToolBar = "experimentBuiltInToolBar";
        public const string experimentMenu = "experimentMenu";
        public const string experimentToolBar = "experimentToolBar";
        /// <summary>
        /// fileNew, fileOpen and fileSecurity have the same values as their namesakes in
        /// UICommandNames.
        /// </summary>
        public const string fileNew = "fileNew";
        public const string fileOpen = "fileOpen";
        public const string fileSecurity = "fileSecurity";
        public const string mainAnalysis = "mainAnalysis";
        public const string mainDatasetPlot = "mainDatasetPlot";
        public const string mainEdit = "mainEdit";
        public const string mainExperiment = "mainExperiment";
        public const string mainExperimentBuiltIn = "mainExperimentBuiltIn";
        public const string mainFile = "mainFile";
        public const string mainHelp = "mainHelp";
        public const string mainMenu = "mainMenu";
        public const string mainReport = "mainReport";
        public const string mainResults = "mainResults";
        public const string mainView = "mainView";
        public const string predefinedPlotToolBar = "predefinedPlotToolBar";
        public const string reportEditText = "reportEditText";
        /// <summary>
        /// The value is spelled "reportFormatToolbar" with a lower-case b, unlike the other tool
        /// bar ids, and must be used exactly as written.
        /// </summary>
        public const string reportFormatToolbar = "reportFormatToolbar";
        public const string reportLegendToolBar = "reportLegendToolBar";
        public const string reportMenu = "reportMenu";
        public const string reportPlotToolBar = "reportPlotToolBar";
        public const string reportRTFToolBar = "reportRTFToolBar";
        public const string reportStdToolBar = "reportStdToolBar";
        public const string resultsMenu = "resultsMenu";
        public const string standardToolBar = "standardToolBar";
        public const string stdTbFileNew = "stdTbFileNew";
        /// <summary>
        /// The textFormat ids name the text formatting entries: Bold, FaceName, FontSize, Italic
        /// and Underline.
        /// </summary>
        public const string textFormatBold = "textFormatBold";
        public const string textFormatFaceName = "textFormatFaceName";
        public const string textFormatFontSize = "textFormatFontSize";
        public const string textFormatItalic = "textFormatItalic";
        public const string textFormatUnderline = "textFormatUnderline";
    }
}
