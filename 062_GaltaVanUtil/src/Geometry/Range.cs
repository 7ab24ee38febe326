using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// An interval of doubles from From to To. A bound that is NaN is not set: Undefined and a
	/// new Range() have neither, and only a range with both bounds set is valid.
	/// </summary>
	[Serializable]
	public struct Range
	{
		/// <summary>The range with no bounds set.</summary>
		public static readonly Range Undefined = new Range(double.NaN, double.NaN);

		private double from;
		private double to;
		private bool hasFrom;
		private bool hasTo;

		public Range(double from, double to) {
			this.from = from;
			this.to = to;
			hasFrom = hasTo = true;
		}

		public double From {
			get { return hasFrom ? from : double.NaN; }
			set { from = value; hasFrom = true; }
		}

		public double To {
			get { return hasTo ? to : double.NaN; }
			set { to = value; hasTo = true; }
		}

		/// <summary>The lesser bound.</summary>
		public double Min { get { return Math.Min(From, To); } }
		/// <summary>The greater bound.</summary>
		public double Max { get { return Math.Max(From, To); } }

		/// <summary>To less From.</summary>
		public double Length { get { return To - From; } }

		/// <summary>True when both bounds are set.</summary>
		public bool IsValid { get { return !double.IsNaN(From) && !double.IsNaN(To); } }
		/// <summary>True when the upper bound is set.</summary>
		public bool IsToValid { get { return !double.IsNaN(To); } }

		public static bool operator ==(Range r1, Range r2) {
			return r1.Equals(r2);
		}

		public static bool operator !=(Range r1, Range r2) {
			return !r1.Equals(r2);
		}

		public override bool Equals(object obj) {
			return obj is Range && From.Equals(((Range)obj).From) && To.Equals(((Range)obj).To);
		}

		public override int GetHashCode() {
			return From.GetHashCode() ^ (To.GetHashCode() * 31);
		}

		public override string ToString() {
			return "[" + From + ", " + To + "]";
		}
	}
}
