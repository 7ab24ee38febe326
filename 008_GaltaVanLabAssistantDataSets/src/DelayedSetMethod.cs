namespace GaltaVan.LabAssistant.DataSets
{
	/// <summary>
	/// Ways to handle sets that are delayed.
	/// </summary>
	public enum DelayedSetMethod {
		All,
		Latest,
		Regularly,
	}
}
