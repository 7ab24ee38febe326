namespace GaltaVan.LabAssistant.Analysis.Balance.History
{
	/// <summary>
	/// Identifies a history of a history representer factory (NamedHistory, IndexedHistory).
	/// </summary>
	public interface IHistoryId
	{
	}
}
