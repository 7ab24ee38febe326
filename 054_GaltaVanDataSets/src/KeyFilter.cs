/*
 * Declares a predicate that accepts or rejects a string key.
 */
namespace GaltaVan.DataSets
{
	public interface KeyFilter
	{
		bool accept(string key);
	}
}
