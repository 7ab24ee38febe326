namespace GaltaVan.Util.StdMath.Optimizer
{
	/// <summary>
	/// The handle through which an optimizer (or a user) sets a model parameter.
	/// </summary>
	public interface ParameterSetter
	{
		/// <summary>Gives the parameter its value.</summary>
		void Set(double value);
	}
}
