/*
 * Declares read-only access to a key, localized name and value.
 */
namespace GaltaVan.DataSets
{
	public interface INamedValue
	{
		string Key {get;}

		string LocalizedName {get;}

		Value Value {get;}
	}
}
