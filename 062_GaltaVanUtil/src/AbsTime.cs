using System;
using System.Globalization;

namespace GaltaVan.Util
{
	/// <summary>
	/// An absolute point in time: seconds since 1.1.1970 00:00 UTC as a double, or undefined.
	/// The current time comes from a replaceable <see cref="ITimeRetriever"/> (SmoothedTime installs its own).
	/// </summary>
	[Serializable]
	public struct AbsTime : IComparable, IComparable<AbsTime>, IEquatable<AbsTime>
	{
		/// <summary>Source of the current time, in seconds since the epoch.</summary>
		public interface ITimeRetriever
		{
			double getTime();
		}

		private class SystemTimeRetriever : ITimeRetriever
		{
			public double getTime()
			{
				return SystemDouble();
			}
		}

		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		private static ITimeRetriever s_timeRetriever = new SystemTimeRetriever();

		public static readonly AbsTime Undefined = new AbsTime();

		private readonly double m_seconds;
		private readonly bool m_valid;

		/// <summary>A time at <paramref name="seconds"/> since the epoch; NaN gives an undefined time.</summary>
		public AbsTime(double seconds)
		{
			m_valid = !double.IsNaN(seconds);
			m_seconds = m_valid ? seconds : 0;
		}

		public AbsTime(AbsTime time)
		{
			this = time;
		}

		public static ITimeRetriever TimeRetriever
		{
			get { return s_timeRetriever; }
			set { s_timeRetriever = value ?? new SystemTimeRetriever(); }
		}

		/// <summary>The current time, as the installed time retriever tells it.</summary>
		public static AbsTime Now
		{
			get { return new AbsTime(s_timeRetriever.getTime()); }
		}

		/// <summary>The current time of the system clock, whatever time retriever is installed.</summary>
		public static AbsTime SystemNow
		{
			get { return new AbsTime(SystemDouble()); }
		}

		public static double GetDoubleAbsoluteTime()
		{
			return s_timeRetriever.getTime();
		}

		private static double SystemDouble()
		{
			return (DateTime.UtcNow - Epoch).Ticks / 1e7;
		}

		public bool Valid
		{
			get { return m_valid; }
		}

		public static AbsTime FromDouble(double seconds)
		{
			return new AbsTime(seconds);
		}

		public static AbsTime FromDoubleEx(DoubleEx seconds)
		{
			return seconds.Valid ? new AbsTime(seconds.Value) : Undefined;
		}

		public static implicit operator AbsTime(DoubleEx seconds)
		{
			return FromDoubleEx(seconds);
		}

		/// <summary>Seconds since the epoch; NaN when undefined.</summary>
		public double ToDouble()
		{
			return m_valid ? m_seconds : double.NaN;
		}

		public double? ToNullable()
		{
			return m_valid ? m_seconds : (double?)null;
		}

		/// <summary>A DateTime of unspecified kind is taken as local time.</summary>
		public static AbsTime FromDateTime(DateTime dateTime)
		{
			return new AbsTime((dateTime.ToUniversalTime() - Epoch).Ticks / 1e7);
		}

		/// <summary>The local time of this time stamp.</summary>
		public DateTime ToDateTime()
		{
			if (!m_valid)
				throw new InvalidOperationException("The time is undefined.");
			return Epoch.AddTicks((long)Math.Round(m_seconds * 1e7)).ToLocalTime();
		}

		/// <summary>The exact bits of the time, for transfer; <see cref="FromLong"/> reads them back.</summary>
		public long ToLong()
		{
			return BitConverter.DoubleToInt64Bits(ToDouble());
		}

		public static AbsTime FromLong(long bits)
		{
			return new AbsTime(BitConverter.Int64BitsToDouble(bits));
		}

		public static TimeSpan operator -(AbsTime a, AbsTime b)
		{
			return TimeSpan.FromTicks((long)Math.Round((a.ToDouble() - b.ToDouble()) * 1e7));
		}

		public static AbsTime operator +(AbsTime a, TimeSpan span)
		{
			return new AbsTime(a.ToDouble() + span.Ticks / 1e7);
		}

		public static AbsTime operator -(AbsTime a, TimeSpan span)
		{
			return new AbsTime(a.ToDouble() - span.Ticks / 1e7);
		}

		public static bool operator <(AbsTime a, AbsTime b) { return a.ToDouble() < b.ToDouble(); }
		public static bool operator >(AbsTime a, AbsTime b) { return a.ToDouble() > b.ToDouble(); }
		public static bool operator <=(AbsTime a, AbsTime b) { return a.ToDouble() <= b.ToDouble(); }
		public static bool operator >=(AbsTime a, AbsTime b) { return a.ToDouble() >= b.ToDouble(); }
		public static bool operator ==(AbsTime a, AbsTime b) { return a.Equals(b); }
		public static bool operator !=(AbsTime a, AbsTime b) { return !a.Equals(b); }

		public bool Equals(AbsTime other)
		{
			return m_valid == other.m_valid && m_seconds == other.m_seconds;
		}

		public override bool Equals(object obj)
		{
			return obj is AbsTime && Equals((AbsTime)obj);
		}

		public override int GetHashCode()
		{
			return m_seconds.GetHashCode();
		}

		/// <summary>Undefined sorts before every defined time.</summary>
		public int CompareTo(AbsTime other)
		{
			if (m_valid != other.m_valid)
				return m_valid ? 1 : -1;
			return m_seconds.CompareTo(other.m_seconds);
		}

		public int CompareTo(object obj)
		{
			return CompareTo((AbsTime)obj);
		}

		/// <summary>Local date and time to the millisecond, or "Undefined".</summary>
		public override string ToString()
		{
			return m_valid ? ToDateTime().ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : "Undefined";
		}
	}
}
