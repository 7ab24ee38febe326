/*
 * Pairs a time vector with a value vector. The static Equals treats two nulls as equal; otherwise
 * both vectors must be the same instances, not just hold equal contents.
 */
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	public class DoubleArrayHistory {
		public readonly IDoubleArray TimeVec;
		public readonly IDoubleArray YVec;

		public DoubleArrayHistory(IDoubleArray timeVec, IDoubleArray yVec) {
			TimeVec = timeVec;
			YVec = yVec;
		}

		public static bool Equals(DoubleArrayHistory op1, DoubleArrayHistory op2) {
			if(op1 == null && op2 == null) {
				return true;
			}
			if(op1 == null || op2 == null) {
				return false;
			}
			return op1.TimeVec == op2.TimeVec && op1.YVec == op2.YVec;
		}
	}
}
