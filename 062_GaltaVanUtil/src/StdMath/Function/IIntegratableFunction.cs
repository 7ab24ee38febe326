namespace GaltaVan.Util.StdMath.Function
{
	/// <summary>
	/// A function that gives its own integral, for integrators that would otherwise sum samples.
	/// </summary>
	public interface IIntegratableFunction
	{
		/// <summary>
		/// The integral from from to to; with ignoreGaps set, the parts where the function is
		/// undefined count as zero.
		/// </summary>
		double integrate(double from, double to, bool ignoreGaps);
	}
}
