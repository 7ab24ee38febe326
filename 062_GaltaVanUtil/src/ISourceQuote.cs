namespace GaltaVan.Util
{
	/// <summary>A stretch of source text kept as it was read, to be written out again unchanged.</summary>
	public interface ISourceQuote
	{
	}
}
