namespace GaltaVan.LabAssistant.Util {
	/// <summary>
	/// Produces noise values that depend on absolute time alone, so that repeated runs stay
	/// reproducible.
	/// </summary>
	public interface INoiseGenerator {
		/// <summary>
		/// Called once for each data point to compute the error. To be
		/// re-entrant, this method may not change any part of the object
		/// as it may be used for computing a new run.
		/// </summary>
		/// <param name="absTime">The absolute time for the computation.</param>
		/// <returns>The computed random value.</returns>
		double Evaluate(double absTime);
	}
}
