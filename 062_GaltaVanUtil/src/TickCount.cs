/*
 * Gives a monotonic millisecond timestamp read from one Stopwatch, which the type starts when it
 * is first used. Points can be subtracted to give a TimeSpan, shifted by a TimeSpan and compared.
 * All values count from that shared start, so they can only be compared within the one process
 * that made them.
 */
using System;
using System.Diagnostics;

namespace GaltaVan.Util
{
	/// <summary>
	/// A point on the machine's monotonic millisecond clock. Unlike Environment.TickCount it does
	/// not wrap, so differences between two points are always right.
	/// </summary>
	[Serializable]
	public struct TickCount : IComparable<TickCount>
	{
		/// <summary>
		/// Started once, when the type is initialized; Zero is that start instant, and Now reads
		/// the time elapsed since.
		/// </summary>
		private static readonly Stopwatch clock = Stopwatch.StartNew();

		public static readonly TickCount Zero = new TickCount(0);

		private readonly long milliseconds;

		private TickCount(long milliseconds)
		{
			this.milliseconds = milliseconds;
		}

		public static TickCount Now
		{
			get { return new TickCount(clock.ElapsedMilliseconds); }
		}

		public static TimeSpan operator -(TickCount a, TickCount b)
		{
			// The difference in whole milliseconds, negative when a is the earlier point: 250 ms
			// minus 1000 ms gives -750 ms.
			return TimeSpan.FromMilliseconds(a.milliseconds - b.milliseconds);
		}

		public static TickCount operator +(TickCount a, TimeSpan span)
		{
			// TotalMilliseconds is cut, not rounded, to whole milliseconds, so adding 1.7 ms adds
			// 1.
			return new TickCount(a.milliseconds + (long)span.TotalMilliseconds);
		}

		public static TickCount operator -(TickCount a, TimeSpan span)
		{
			return new TickCount(a.milliseconds - (long)span.TotalMilliseconds);
		}

		public static bool operator <(TickCount a, TickCount b) { return a.milliseconds < b.milliseconds; }
		public static bool operator >(TickCount a, TickCount b) { return a.milliseconds > b.milliseconds; }
		public static bool operator <=(TickCount a, TickCount b) { return a.milliseconds <= b.milliseconds; }
		public static bool operator >=(TickCount a, TickCount b) { return a.milliseconds >= b.milliseconds; }
		public static bool operator ==(TickCount a, TickCount b) { return a.milliseconds == b.milliseconds; }
		public static bool operator !=(TickCount a, TickCount b) { return a.milliseconds != b.milliseconds; }

		public int CompareTo(TickCount other)
		{
			return milliseconds.CompareTo(other.milliseconds);
		}

		public override bool Equals(object obj)
		{
			return obj is TickCount && ((TickCount)obj).milliseconds == milliseconds;
		}

		public override int GetHashCode()
		{
			return milliseconds.GetHashCode();
		}

		public override string ToString()
		{
			return milliseconds + " ms";
		}
	}
}
