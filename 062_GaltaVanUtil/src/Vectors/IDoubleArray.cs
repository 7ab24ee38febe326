namespace GaltaVan.Util
{
	/// <summary>
	/// A read-only indexed list of doubles.
	/// </summary>
	public interface IDoubleArray : IPrimitiveArray
	{
		/// <summary>The element at index.</summary>
		double this[int index] { get; }
	}
}
