namespace GaltaVan.DataSets
{
	/// <summary>
	/// What an acquired lock was taken on: a value or a set of values.
	/// </summary>
	public interface ILockRoot
	{
	}
}
