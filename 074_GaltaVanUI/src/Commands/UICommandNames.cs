/*
 * Gathers command ids as string constants so that code, menus and tool bars name each command with
 * one spelling. The value is the id the command is made with, and CommandItems names each item
 * after it. Changing a value therefore changes the id that lookups by id must use, not only the
 * constant.
 */
namespace GaltaVan.UI
{
    /// <summary>
    /// The ids of the commands that the application's menus and tool bars name, each the id that
    /// its command is made with (a command set named as an entry is a command too).
    /// </summary>
    public static class UICommandNames
    {
        public const string about = "about";
        public const string addComment = "addComment";
        public const string addDevice = "addDevice";
        public const string addReportGraph = "addReportGraph";
        public const string addSignature = "addSignature";
        /// <summary>
        /// Several plot commands carry a "plot" prefix in the value that the constant name lacks.
        /// autoscaleAll is "plotAutoscaleAll", and autoscaleX, autoscaleXRight and autoscaleY
        /// follow the same pattern.
        /// </summary>
        public const string autoscaleAll = "plotAutoscaleAll";
        public const string autoscaleX = "plotAutoscaleX";
        public const string autoscaleXRight = "plotAutoscaleXRight";
        public const string autoscaleY = "plotAutoscaleY";
        public const string biMainAddToGraph = "biMainAddToGraph";
        public const string changePassword = "changePassword";
        public const string connectDevices = "connectDevices";
        public const string copy = "copy";
        public const string customizeController = "customizeController";
        public const string cut = "cut";
        /// <summary>
        /// dataReader has the value "plotDataReader", so a search by value finds it only under that
        /// spelling.
        /// </summary>
        public const string dataReader = "plotDataReader";
        public const string defineSections = "defineSections";
        public const string deleteResults = "deleteResults";
        public const string downloadResults = "downloadResults";
        public const string endExperiment = "endExperiment";
        public const string exit = "exit";
        public const string export = "export";
        public const string exportTable = "exportTable";
        /// <summary>
        /// fileNew, fileOpen and fileSecurity have the same values as the like-named constants in
        /// UICommandSetNames, so these ids name command sets that are also entries.
        /// </summary>
        public const string fileNew = "fileNew";
        public const string fileOpen = "fileOpen";
        public const string fileSecurity = "fileSecurity";
        public const string hack = "hack";
        public const string helpContents = "helpContents";
        public const string lockXAxisRange = "plotLockXAxisRange";
        public const string login = "login";
        public const string logout = "logout";
        public const string miniCalConfig = "miniCalConfig";
        public const string newExperiment = "newExperiment";
        public const string newReport = "newReport";
        public const string newResultsFile = "newResultsFile";
        public const string onlineExperimentReport = "onlineExperimentReport";
        public const string openReport = "openReport";
        public const string openResultsFile = "openResultsFile";
        public const string pageSetup = "pageSetup";
        public const string paste = "paste";
        /// <summary>
        /// plotMultiOffset and plotMultiScale keep the prefix in both the name and the value,
        /// unlike autoscaleAll.
        /// </summary>
        public const string plotMultiOffset = "plotMultiOffset";
        public const string plotMultiScale = "plotMultiScale";
        public const string portSettings = "portSettings";
        public const string preferences = "preferences";
        public const string print = "print";
        public const string properties = "properties";
        public const string removeDevice = "removeDevice";
        public const string rename = "rename";
        public const string reportBringToBack = "reportBringToBack";
        public const string reportBringToFront = "reportBringToFront";
        public const string reportCreateLegend = "reportCreateLegend";
        public const string reportItemExpand = "reportItemExpand";
        public const string reportPan = "reportPan";
        public const string reportProperties = "reportProperties";
        public const string reportRefineAnalysis = "reportRefineAnalysis";
        public const string reportSelect = "reportSelect";
        /// <summary>
        /// reportZoom and reportZoomSet are separate ids; one is not derived from the other.
        /// </summary>
        public const string reportZoom = "reportZoom";
        public const string reportZoomSet = "reportZoomSet";
        public const string resultsReport = "resultsReport";
        public const string save = "save";
        public const string saveAs = "saveAs";
        public const string scaleToShowAll = "plotScaleToShowAll";
        public const string scalingLog = "plotScalingLog";
        public const string securityManager = "securityManager";
        public const string securitySettings = "securitySettings";
        public const string selectionMode = "plotSelectionMode";
        public const string separator = "separator";
        public const string setDataToCollect = "setDataToCollect";
        public const string setExpStart = "setExpStart";
        public const string setupServerSet = "setupServerSet";
        public const string showBaseline = "showBaseline";
        public const string showSections = "showSections";
        public const string shutDown = "shutDown";
        public const string subtractBaseline = "subtractBaseline";
        public const string suspend = "suspend";
        public const string systemInfo = "systemInfo";
        public const string systemSettings = "systemSettings";
        /// <summary>
        /// undoZoom is "plotUndoZoom", and the zoomMode, selectionMode and scalingLog constants
        /// below also carry the prefix only in their values.
        /// </summary>
        public const string undoZoom = "plotUndoZoom";
        public const string uploadControllers = "uploadControllers";
        public const string userInformation = "userInformation";
        public const string viewDevices = "viewDevices";
        public const string viewExperiments = "viewExperiments";
        public const string viewReports = "viewReports";
        /// <summary>
        /// viewResultsFiles has the value "viewResults", so the name and the id differ here too.
        /// </summary>
        public const string viewResultsFiles = "viewResults";
        public const string zoomMode = "plotZoomMode";
    }
}
