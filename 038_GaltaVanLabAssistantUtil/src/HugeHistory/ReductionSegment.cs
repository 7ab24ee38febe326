namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	/// <summary>
	/// A time span that AdaptiveReducer reduces on its own: a section of the data, or with
	/// ignore set, the gap between two sections, which gets no points of its own.
	/// </summary>
	public class ReductionSegment
	{
		public readonly double start;
		public readonly double end;
		public readonly bool ignore;

		public ReductionSegment(double start, double end, bool ignore) {
			this.start = start;
			this.end = end;
			this.ignore = ignore;
		}

		public double Start { get { return start; } }
		public double End { get { return end; } }
	}
}
