namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// A real function of one real variable.
	/// </summary>
	public interface SingleParameterFunction
	{
		/// <summary>The value at x.</summary>
		double evaluate(double x);
	}
}
