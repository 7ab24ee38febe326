namespace GaltaVan.LabAssistant.Util.Regulation
{
	/// <summary>
	/// Identifies one history among those a regulator correlates (NamedHistory, IndexedHistory);
	/// the identity itself is the key.
	/// </summary>
	public interface IHistoryId
	{
	}
}
