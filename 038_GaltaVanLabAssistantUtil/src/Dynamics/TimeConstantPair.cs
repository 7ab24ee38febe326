/*
 * An immutable pair of two time constants, passed to distance and closest-set lookups.
 */
namespace GaltaVan.LabAssistant.Util.Dynamics {
	public struct TimeConstantPair {
		public readonly double TimeConstant1, TimeConstant2;

		public TimeConstantPair(double timeConstant1, double timeConstant2) {
			this.TimeConstant1 = timeConstant1;
			this.TimeConstant2 = timeConstant2;
		}
	}
}
