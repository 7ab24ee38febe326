namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// A model whose residuals depend on a vector of parameters: what least-squares solvers fit.
	/// </summary>
	public interface MultiParameterFunction
	{
		/// <summary>The residuals at parameters, or ErrorVector.Illegal outside the model's domain.</summary>
		ErrorVector evaluate(double[] parameters);
	}
}
