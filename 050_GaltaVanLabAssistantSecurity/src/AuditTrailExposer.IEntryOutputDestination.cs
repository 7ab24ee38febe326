namespace GaltaVan.LabAssistant.Security
{
	public partial class AuditTrailExposer
	{
		/// <summary>
		/// Where the column writers of one entry put their text; each kind of output (a printed
		/// line, a file's line) has its own.
		/// </summary>
		protected interface IEntryOutputDestination
		{
		}
	}
}
