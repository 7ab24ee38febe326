namespace GaltaVan.LabAssistant.Util.Filter {
    /// <summary>
    /// This delegate points to a method that returns the weight at an integer value
    /// of type <c>double</c>.
    /// </summary>
    public delegate double ConvolutionIndexFunction(int index);

    /// <summary>
    /// This interface is implemented by all weight functions that need
    /// to do convolution.
    /// </summary>
    public interface IEquidistantFilter {
        /// <summary>
        /// Works on samples taken at equal spacing.
        /// </summary>
        double[] Filter(double[] sourceData);
    }
}
