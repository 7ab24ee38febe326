namespace GaltaVan.Util.StdMath
{
	/// <summary>
	/// A function's value and first derivative at one point, as a NewtonEvaluator hands them to
	/// NewtonRaphsonSolver.
	/// </summary>
	public class NewtonEvaluation
	{
		/// <summary>The function's value.</summary>
		public double fn;
		/// <summary>The derivative of the function.</summary>
		public double dFndX;
	}
}
