namespace GaltaVan.Util
{
	/// <summary>
	/// An indexed list of primitive values, seen apart from the type of its elements.
	/// </summary>
	public interface IPrimitiveArray
	{
		/// <summary>Number of elements.</summary>
		int Count { get; }
	}
}
