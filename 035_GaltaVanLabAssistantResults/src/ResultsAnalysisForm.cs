using System.Windows.Forms;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.UI.Layouts;
using GaltaVan.Windows.Forms;

using GaltaVan.LabAssistant.Analysis;
using GaltaVan.LabAssistant.Datasource;


namespace GaltaVan.LabAssistant.Results
{
	/// <summary>
	/// Values are fixed so they can serve as list indices.
	/// </summary>
	public enum DataSeriesExportTypeIndex
	{
		CSV = 0,
		CSVCompatible = 1,
		TXT = 2,
		XLS = 3,
	}

	/// <summary>
	/// Signature for handlers receiving results notifications.
	/// </summary>
	public delegate void ResultsEventHandler(object source, ResultsEventArgs e);

	/// <summary>
	/// Indicates where to save a file when downloading.
	/// </summary>
	public enum DownloadDestination
	{
		/// <summary>
		/// Always save in user's file folder.
		/// </summary>
		FileFolder = 0,

		/// <summary>
		/// Always save in project's file folder.
		/// </summary>
		DbProject = 1,

		/// <summary>
		/// Save in the specified file.
		/// </summary>
		SpecificFile = 2,
	}
}
