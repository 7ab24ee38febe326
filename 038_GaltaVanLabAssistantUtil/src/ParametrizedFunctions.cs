namespace GaltaVan.LabAssistant.Util {
	/// <summary>
	/// Evaluates the function at the given time.
	/// </summary>
	public delegate double DoubleFunctionDelegate(double time);

	public interface IParametersSetter {
        /// <summary>
        /// Sets the parameters of an object
        /// </summary>
        void setParameters(double[] parameters);
	}
}
