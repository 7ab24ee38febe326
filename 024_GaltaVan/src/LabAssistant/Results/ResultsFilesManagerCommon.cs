/*
 * Shared constants for handling results files: numeric command codes and the name of the base
 * results folder.
 */
using System.Runtime.Remoting;

using GaltaVan.LabAssistant.Core;
using GaltaVan.LabAssistant.Security;

namespace GaltaVan.LabAssistant.Results
{
	public class ResultsFilesManagerCommon {		
		public const int COMMAND_DOWNLOAD = 0; // do not change, these
		public const int COMMAND_REMOVE = 1;   // must match the order
		public const int COMMAND_REBUILD = 2;  // of the combo box items

		public const string RESULTS_BASE_FOLDER = "Results";
	}
}
