namespace GaltaVan.LabAssistant.Util {
	/// <summary>
	/// Represents what the output of various kinds of output samplers (e.g.
    /// resource averagers) should be.
	/// </summary>
	public enum SampleStyle {
		/// <summary>
		/// This sample style makes a connector send the weighted average
		/// of the sources values since the last sample.
		/// </summary>
		AverageSinceLast,
		/// <summary>
		/// Step holds the last value, while PointSample takes the value at the sampling instant.
		/// </summary>
		Step,
		PointSample,
		CenteredAverage
	}
}
