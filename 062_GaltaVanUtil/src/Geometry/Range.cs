using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// An interval of doubles from From to To. A bound that is NaN is not set: Undefined has
	/// neither, and only a range with both bounds set is valid.
	/// </summary>
	[Serializable]
	public struct Range
	{
		/// <summary>The range with no bounds set.</summary>
		public static readonly Range Undefined = new Range(double.NaN, double.NaN);

		private double from;
		private double to;

		public Range(double from, double to) {
			this.from = from;
			this.to = to;
		}

		public double From {
			get { return from; }
			set { from = value; }
		}

		public double To {
			get { return to; }
			set { to = value; }
		}

		/// <summary>The lesser bound.</summary>
		public double Min { get { return Math.Min(from, to); } }
		/// <summary>The greater bound.</summary>
		public double Max { get { return Math.Max(from, to); } }

		/// <summary>To less From.</summary>
		public double Length { get { return to - from; } }

		/// <summary>True when both bounds are set.</summary>
		public bool IsValid { get { return !double.IsNaN(from) && !double.IsNaN(to); } }
		/// <summary>True when the upper bound is set.</summary>
		public bool IsToValid { get { return !double.IsNaN(to); } }

		public static bool operator ==(Range r1, Range r2) {
			return r1.Equals(r2);
		}

		public static bool operator !=(Range r1, Range r2) {
			return !r1.Equals(r2);
		}

		public override bool Equals(object obj) {
			return obj is Range && from.Equals(((Range)obj).from) && to.Equals(((Range)obj).to);
		}

		public override int GetHashCode() {
			return from.GetHashCode() ^ (to.GetHashCode() * 31);
		}

		public override string ToString() {
			return "[" + from + ", " + to + "]";
		}
	}
}
