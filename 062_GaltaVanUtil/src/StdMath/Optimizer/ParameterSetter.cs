namespace GaltaVan.Util.StdMath.Optimizer
{
	/// <summary>
	/// The handle through which an optimizer (or a user) sets a model parameter.
	/// </summary>
	public interface ParameterSetter
	{
		/// <summary>Gives the parameter its value.</summary>
		void Set(double value);
		/// <summary>True once a value has been set.</summary>
		bool Valid { get; }
		/// <summary>The value last set.</summary>
		double Value { get; }
	}
}
