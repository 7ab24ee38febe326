namespace GaltaVan.Util.StdMath.Optimizer
{
	/// <summary>
	/// A set of equations that are linear in a few parameters x: equation i reads
	/// eval[0]*x[0] + ... + eval[width-1]*x[width-1] + c = 0, where getEquation fills eval and
	/// returns c. Its coefficients may depend on other (non-linear) parameters; Update recalculates
	/// them after those have been set.
	/// </summary>
	public interface LinearEquationSet
	{
		int getNumEquations();
		int getEquationWidth();
		void Update();
		double getEquation(int index, double[] eval);
	}
}
