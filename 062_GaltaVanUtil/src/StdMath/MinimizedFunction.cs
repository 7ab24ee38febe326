namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// A real function of a vector of parameters that a minimiser searches for its least value.
	/// </summary>
	public interface MinimizedFunction
	{
		/// <summary>The value at parameters.</summary>
		double evaluate(double[] parameters);
	}
}
