namespace GaltaVan.DataSets
{
	/// <summary>
	/// An object that may be reused after a call; GetPersistentObject gives one to keep.
	/// </summary>
	public interface IVolatileObject
	{
		object GetPersistentObject();
	}
}
