namespace GaltaVan.Util.StdMath.Optimizer
{
	/// <summary>
	/// Told of the parameter values each time an optimizer has found a better point.
	/// </summary>
	public interface OptimizerListener : IEventListener
	{
		void parameterState(double[] parameters);
	}
}
