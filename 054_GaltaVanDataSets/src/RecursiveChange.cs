namespace GaltaVan.DataSets
{
	/// <summary>
	/// Marks a value change that also covers the children of the changed value.
	/// </summary>
	public interface RecursiveChange
	{
	}
}
