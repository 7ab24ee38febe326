namespace GaltaVan.DataSets
{
	/*=
	interface {public KeyedCollection}
	{
		keyEnumerator enumerateKeys()
	}
	=*/
	public interface KeyedCollection
	{
		KeyEnumerator enumerateKeys();

	}
}
