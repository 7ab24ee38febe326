namespace GaltaVan.Util
{
	/// <summary>
	/// A read-only indexed list of doubles.
	/// </summary>
	public interface IDoubleArray
	{
		/// <summary>Number of elements.</summary>
		int Count { get; }
		/// <summary>The element at index.</summary>
		double this[int index] { get; }
	}
}
