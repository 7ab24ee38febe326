namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	/// <summary>
	/// A time span that AdaptiveReducer reduces on its own: a section of the data, or with
	/// blocked set, the gap between two sections.
	/// </summary>
	public class ReductionSegment
	{
		public readonly double start;
		public readonly double end;
		public readonly bool blocked;

		public ReductionSegment(double start, double end, bool blocked) {
			this.start = start;
			this.end = end;
			this.blocked = blocked;
		}
	}
}
