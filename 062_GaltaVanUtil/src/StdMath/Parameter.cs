namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// A number that a model reads while it is evaluated: a constant, or a parameter that an
	/// optimizer sets.
	/// </summary>
	public interface Parameter
	{
		double Value { get; }
	}
}
