namespace GaltaVan.LabAssistant.Util.Dynamics {
	/// <summary>
	/// A closed range of double values.
	/// </summary>
	public struct Range {
		/// <summary>
		/// Lower bound of the range.
		/// </summary>
		public readonly double Min;
		/// <summary>
		/// Upper bound of the range.
		/// </summary>
		public readonly double Max;
		/// <summary>
		/// The constructor does not check that min is at most max; callers must keep that order.
		/// </summary>
		public Range(double min, double max) {
			Min = min;
			Max = max;
		}
	}
}
