namespace GaltaVan.Util
{
	/// <summary>A read-only row of strings, for <see cref="StringUtilities.findLongestMatch"/>.</summary>
	public interface IStringArray
	{
		int Count { get; }
		string stringAt(int index);
	}
}
