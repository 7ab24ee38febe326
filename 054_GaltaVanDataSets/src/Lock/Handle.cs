namespace GaltaVan.DataSets.Lock
{
	/// <summary>
	/// Handle to an entry of a multiset.
	/// </summary>
	public interface Handle
	{
	}
}
