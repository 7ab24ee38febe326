namespace GaltaVan.LabAssistant.Util.Filter {

	/// <summary>
	/// This delegate defines a function that performs the actual convolution
	/// by allowing the caller to specify how the source is sampled.
	/// </summary>
	public delegate double IntegralConvolutionFunction(double start, double end);
}
