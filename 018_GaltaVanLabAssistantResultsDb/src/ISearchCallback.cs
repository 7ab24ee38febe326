namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Implements an interface for performing callbacks when using asynchronous searches.
	/// </summary>
	public interface ISearchCallback
	{
		/// <summary>
		/// Is called by the results database when the search has completed.
		/// </summary>
		/// <param name="asyncSearch"></param>
		void SearchFinished(AsyncSearch	asyncSearch);
	}
}
