namespace GaltaVan.LabAssistant.ResultsDb
{
	///	<summary>
	/// Summary description for	DbFileEventHandler.
	/// </summary>
	public delegate	void DbFileEventHandler(object source, DbFileEventArgs e);
}
