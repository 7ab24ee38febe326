/*
 * Holds the header text that results files are written and checked with.
 */
namespace GaltaVan.LabAssistant.Results
{
	public class ResultsFileHeaderDefinition
	{
		public const string ResultsFileHeader = "Lab Assistant Results";
	}
}
