using GaltaVan.UI;

namespace GaltaVan.LabAssistant.UI
{
	/// <summary>
	/// Holds the command identifiers used to build and dispatch the application menus.
	/// </summary>
	public class LabAssistantCommand
    {
		/// <summary>
		/// Holds only static fields; instances carry no state.
		/// </summary>
		public LabAssistantCommand()
		{
		}

		#region Window menu

		/// <summary>
		/// Command to create a new experiment window.
		/// </summary>

		public static readonly UICommand NEW_EXPERIMENT = new UICommand( "newExperiment" );

		/// <summary>
		/// Command to create a new results file window.
		/// </summary>
		public static readonly UICommand NEW_RESULTSFILE = new UICommand( "newResultsFile" );
		/// <summary>
		/// Command to create a new Plot window.
		/// </summary>
		public static readonly UICommand NEW_REPORT = new UICommand( "newReport" );

		/// <summary>
		/// Command to open a results file.
		/// </summary>
		public static readonly UICommand OPEN_RESULTSFILE = new UICommand( "openResultsFile" );
		/// <summary>
		/// Command to open an Plot document.
		/// </summary>
		public static readonly UICommand OPEN_REPORT = new UICommand( "openReport" );

		/// <summary>
		/// Command to open the test device setup window.
		/// </summary>
		public static readonly UICommand CUSTOMIZE_CONTROLLER = new UICommand( "customizeController" );
		/// <summary>
		/// Command to open the device browser window.
		/// </summary>
		public static readonly UICommand VIEW_DEVICES = new UICommand( "viewDevices" );
		/// <summary>
		/// Command to open the experiement browser window.
		/// </summary>
		public static readonly UICommand VIEW_EXPERIMENTS = new UICommand( "viewExperiments" );
		/// <summary>
		/// Command to open the results browser window.
		/// </summary>
		public static readonly UICommand VIEW_RESULTSFILES = new UICommand( "viewResults" );
		/// <summary>
		/// Command to open the Plot document browser window.
		/// </summary>
		public static readonly UICommand VIEW_REPORTS = new UICommand( "viewReports" );
		/// <summary>
		/// The string passed to each UICommand is its identifier, so two commands must never share
		/// the same string.
		/// </summary>
		public static readonly UICommand DOWNLOAD_RESULTS = new UICommand( "downloadResults" );
		public static readonly UICommand UPLOAD_CONTROLLERS = new UICommand( "uploadControllers" );
		public static readonly UICommand SETUP_SERVER_SET = new UICommand( "setupServerSet" );
		public static readonly UICommand EXPORT = new UICommand( "export" );
		public static readonly UICommand USER_INFORMATION = new UICommand( "userInformation" );

		#endregion

		#region Help menu

		public static readonly UICommand SYSTEM_INFO = new UICommand( "systemInfo" );

		#endregion

		#region File menu

		public static readonly UICommand SHUT_DOWN = new UICommand( "shutDown" );

		#endregion

		#region Tools menu

		public static readonly UICommand SYSTEM_SETTINGS = new UICommand( "systemSettings" );
		public static readonly UICommand PORT_SETTINGS = new UICommand( "portSettings" );
		public static readonly UICommand MINICAL_CONFIG = new UICommand( "miniCalConfig" );

		#endregion

		#region Results window

		/// <summary>
		/// Command to add columns to current plot
		/// </summary>
		public static readonly UICommand ADD_TO_GRAPH = new UICommand( "addToGraph" );
		/// <summary>
		/// Command to add columns to new plot window
		/// </summary>
		public static readonly UICommand ADD_TO_NEW_GRAPH = new UICommand( "addToNewGraph" );
		public static readonly UICommand SHOW_SECTIONS = new UICommand( "showSections" );
		public static readonly UICommand SHOW_BASELINE = new UICommand( "showBaseline" );
		public static readonly UICommand SUBTRACT_BASELINE = new UICommand( "subtractBaseline" );
		public static readonly UICommand SUBTRACT_OFFSET = new UICommand( "subtractOffset" );
		public static readonly UICommand DEFINE_GAIN = new UICommand( "defineGain" );
		public static readonly UICommand RENAME = new UICommand( "rename" );
		public static readonly UICommand DELETE_RESULTS = new UICommand( "deleteResults" );
		public static readonly UICommand PROPERTIES = new UICommand( "properties" );
		public static readonly UICommand RESULTS_REPORT = new UICommand( "resultsReport" );
		public static readonly UICommand CREATE_CALCULATED_TABLE = new UICommand( "createCalculatedTable" );
		public static readonly UICommand ADD_SIGNATURE = new UICommand( "addSignature" );

		#endregion

		/// <summary>
		/// Connection, session and security commands, grouped outside the menu regions.
		/// </summary>
		public static readonly UICommand CONNECT = new UICommand( "connectDevices" );		

		public static readonly UICommand LOGIN = new UICommand( "login" );
		public static readonly UICommand LOGOUT = new UICommand( "logout" );
		public static readonly UICommand SUSPEND = new UICommand( "suspend" );
		public static readonly UICommand CHANGE_PASSWORD = new UICommand( "changePassword" );
		public static readonly UICommand SECURITY_SETTINGS = new UICommand( "securitySettings" );
		public static readonly UICommand SECURITY_MANAGER = new UICommand( "securityManager" );

		/// <summary>
		/// Command that triggers a garbage collection from the interface.
		/// </summary>
		public static readonly UICommand GARBAGE_COLLECT = new UICommand( "garbageCollect" );
	}
}
