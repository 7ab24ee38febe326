/*
 * Describes a geometric set of time constants by three values: the largest constant, the ratio
 * between neighbouring constants and how many constants there are. FromRange derives the count
 * from a minimum and a maximum. Equals compares all three fields, and GetHashCode sums them, so
 * equal settings hash alike.
 */
using System;

namespace GaltaVan.LabAssistant.Util.Dynamics {
	public class ApproxExpData {
		public readonly double MaxTimeConstant;
		public readonly double Interval;
		public readonly int NumActualTimeConstants;

		public ApproxExpData(double maxTimeConstant, double interval, int numActualTimeConstants) {
			MaxTimeConstant = maxTimeConstant;
			Interval = interval;
			NumActualTimeConstants = numActualTimeConstants;
		}

		internal static ApproxExpData FromRange(double maxTimeConstant, double minTimeConstant, double interval) {
			if(maxTimeConstant <= 0) {
				throw new ArgumentException("Max time constant must be positive");
			}
			if(minTimeConstant <= 0) {
				throw new ArgumentException("Min time constant must be positive");
			}
			if(minTimeConstant > maxTimeConstant) {
				throw new ArgumentException("Min time constant must be greater or equal to max time constant");
			}
			if(interval <= 1) {
				throw new ArgumentException("Interval must be greater than 1");
			}
			// Counts how many steps of size interval it takes to get from max down to min, then
			// adds one so both ends are included; max 100, min 1 and interval 10 give ceil(2) + 1
			// = 3.
			int n = (int)Math.Ceiling(Math.Log(maxTimeConstant / minTimeConstant) / Math.Log(interval)) + 1;
			return new ApproxExpData(maxTimeConstant, interval, n);
		}

		public override bool Equals(object obj) {
			if(!(obj is ApproxExpData)) {
				return false;
			}
			ApproxExpData other = (ApproxExpData)obj;
			return other.MaxTimeConstant == this.MaxTimeConstant
				&& other.Interval == this.Interval
				&& other.NumActualTimeConstants == this.NumActualTimeConstants;
		}

		public override int GetHashCode() {
			return MaxTimeConstant.GetHashCode() + Interval.GetHashCode() + NumActualTimeConstants;
		}
	}
}
