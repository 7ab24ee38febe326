namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// This class handles linear systems.
	/// </summary>
	/// <remarks>
	/// A linear system is a subtype of a vector space. It has the operations
	/// of linear combination SUM(i, a_i * I_i), subtraction, differentiation
	/// and multiplication (among others) defined. These points are handled
	/// by corresponding handles. Also, there is the identity element in
	/// the system which is created by the constructor and accessible a
	/// property.
	/// </remarks>
	public interface ILinearSystemManager {
		/// <summary>
		/// Gets a handle to the identity element of the linear system.
		/// </summary>
		HandleLinearTerm Identity { get; }

		/// <summary>
		/// Allocates an array of doubles for linear term coefficients.
		/// The length equals to the system length.
		/// </summary>
		/// <param name="length">The length of the array to allocate</param>
		/// <returns>An array of doubles of length <see>length .</see></returns>
		double[] AllocateCoeffArray(int length);

		/// <summary>
		/// Returns the derivative of the linear combination encoded in
		/// <paramref>coeffArray</paramref>.
		/// </summary>
		/// <param name="coeffArray">A vector of coefficients in the basis to
		/// differentiate</param>
		/// <returns>A new instance of a vector of the same length with
		/// coefficients of the derivative.</returns>
		/// <remarks>
		/// The derivative is computed by taking the sum of all terms in
		/// <paramref>coeffArray</paramref> after multiplying with the
		/// derivative (1 for all terms but not the identity which goes to 0) of
		/// each term.
		/// </remarks>
		double[] Differentiate(double[] coeffArray);
	}
}
