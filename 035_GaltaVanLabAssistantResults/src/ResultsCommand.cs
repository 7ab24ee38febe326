/*
 * Holds the two command identifiers, exportTable and hack, that the results UI can raise.
 */
using GaltaVan.UI;

namespace GaltaVan.LabAssistant.Results
{
	public class ResultsCommand
	{
		public ResultsCommand()
		{
		}
		public static readonly UICommand EXPORT_TABLE = new UICommand( "exportTable" );
		public static readonly UICommand HACK = new UICommand( "hack" );
	}
}
