namespace GaltaVan.DataSets
{
	/// <summary>
	/// An object whose identity hash code differs from its content hash code.
	/// </summary>
	public interface IHashCodedObject
	{
		int GetObjectHashCode();
	}
}
