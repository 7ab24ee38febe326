namespace GaltaVan.DataSets
{
	/// <summary>
	/// Handle by which the value client manager knows one of its value clients.
	/// </summary>
	public interface HandleValueClient
	{
	}
}
