namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// A real function of one variable that gives its derivative too: what NewtonRaphsonSolver
	/// finds a root of.
	/// </summary>
	public interface NewtonEvaluator
	{
		/// <summary>The value and derivative at x.</summary>
		NewtonEvaluation evaluate(double x);
	}
}
