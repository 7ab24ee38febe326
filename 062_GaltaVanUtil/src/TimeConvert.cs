using System;
using System.Globalization;
using System.Text;

namespace GaltaVan.Util
{
	/// <summary>
	/// Writes absolute times (seconds since 1970 UTC, as <see cref="AbsTime"/> holds them) as text.
	/// Of the two <see cref="TimeBase"/> arguments the finer unit is the precision and the coarser one the
	/// largest unit; UTC or ZuluTime among them shows the time in UTC (with a 'Z'), else it is local;
	/// without a unit the precision is the second.
	/// </summary>
	public static class TimeConvert
	{
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		public static DateTime DoubleToLocalDateTime(double time)
		{
			return Epoch.AddTicks((long)Math.Round(time * 1e7)).ToLocalTime();
		}

		/// <summary>A DateTime of unspecified kind is taken as local time.</summary>
		public static double LocalDateTimeToDouble(DateTime dateTime)
		{
			return (dateTime.ToUniversalTime() - Epoch).Ticks / 1e7;
		}

		public static string AbsTimeToString(AbsTime time, TimeFormat format)
		{
			return time.Valid ? DoubleAbsTimeToString(time.ToDouble(), format) : "";
		}

		public static string AbsTimeToString(AbsTime time, DateTimeFormat format)
		{
			return AbsTimeToString(time, format, TimeBase.None, TimeBase.None);
		}

		public static string AbsTimeToString(AbsTime time, DateTimeFormat format, TimeBase a, TimeBase b)
		{
			return time.Valid ? DoubleAbsTimeToString(time.ToDouble(), format, a, b) : "";
		}

		public static string DoubleAbsTimeToString(double time, TimeFormat format)
		{
			return DoubleAbsTimeToString(time, format.format, format.maxTimeBase, format.precision);
		}

		public static string DoubleAbsTimeToString(double time, DateTimeFormat format)
		{
			return DoubleAbsTimeToString(time, format, TimeBase.None, TimeBase.None);
		}

		public static string DoubleAbsTimeToString(double time, DateTimeFormat format, TimeBase a, TimeBase b)
		{
			if (double.IsNaN(time) || double.IsInfinity(time))
				return "";
			TimeBase precision, largest;
			Units(a, b, out precision, out largest);
			// A relative date is still an absolute time: its date is told beside it (a table's
			// header, relative to today), so below a largest unit of a day only the time of day shows.
			if ((format & DateTimeFormat.RELATIVE_DATE) != 0)
				format = largest != TimeBase.UNDEFINED && largest < TimeBase.Day ? DateTimeFormat.Time : DateTimeFormat.DateAndTime;
			bool utc = IsUtc(a) || IsUtc(b);
			DateTime dateTime = Epoch.AddTicks((long)Math.Round(time * 1e7));
			if (!utc)
				dateTime = dateTime.ToLocalTime();
			return dateTime.ToString(FormatString(format, precision, utc, CultureInfo.CurrentCulture), CultureInfo.CurrentCulture);
		}

		/// <summary>The .NET DateTime format string that writes times as <paramref name="format"/> says.</summary>
		public static string GetTimeFormatString(TimeFormat format, CultureInfo culture)
		{
			TimeBase precision, largest;
			Units(format.maxTimeBase, format.precision, out precision, out largest);
			return FormatString(format.format, precision, IsUtc(format.maxTimeBase) || IsUtc(format.precision), culture);
		}

		/// <summary>
		/// Tells how long ago <paramref name="time"/> was (or how far ahead it is), counted in days for
		/// TimeBase.Day, else in the largest whole unit: "today", "yesterday", "3 days ago", "2 hours ago", "in 5 minutes".
		/// </summary>
		public static void GenerateDateDiffStr(DateTime now, DateTime time, DateTimeFormat format, TimeBase unit, ref string result)
		{
			if (unit == TimeBase.Day)
			{
				int days = (int)(now.Date - time.Date).TotalDays;
				result = days == 0 ? "today" : days == 1 ? "yesterday" : days == -1 ? "tomorrow"
					: days > 0 ? days + " days ago" : "in " + (-days) + " days";
				return;
			}
			TimeSpan span = now - time;
			bool past = span >= TimeSpan.Zero;
			if (!past)
				span = span.Negate();
			string amount = span.TotalDays >= 1 ? Count((int)span.TotalDays, "day")
				: span.TotalHours >= 1 ? Count((int)span.TotalHours, "hour")
				: span.TotalMinutes >= 1 ? Count((int)span.TotalMinutes, "minute")
				: Count((int)span.TotalSeconds, "second");
			result = past ? amount + " ago" : "in " + amount;
		}

		public static void GenerateDateDiffStr(DateTime now, DateTime time, TimeFormat format, TimeBase unit, ref string result)
		{
			GenerateDateDiffStr(now, time, format.format, unit, ref result);
		}

		private static string Count(int n, string unit)
		{
			return n + " " + unit + (n == 1 ? "" : "s");
		}

		private static bool IsUtc(TimeBase b)
		{
			return b == TimeBase.UTC;
		}

		private static bool IsUnit(TimeBase b)
		{
			return b > TimeBase.UNDEFINED && b <= TimeBase.Years;
		}

		private static void Units(TimeBase a, TimeBase b, out TimeBase precision, out TimeBase largest)
		{
			if (IsUnit(a) && IsUnit(b))
			{
				precision = a < b ? a : b;
				largest = a < b ? b : a;
			}
			else
			{
				precision = IsUnit(a) ? a : IsUnit(b) ? b : TimeBase.Seconds;
				largest = TimeBase.UNDEFINED;
			}
		}

		private static string FractionFormat(TimeBase precision)
		{
			switch (precision)
			{
				case TimeBase.NS_1: return ".fffffff";
				case TimeBase.Micro100: return ".ffff";
				case TimeBase.Millisecond: return ".fff";
				default: return "";
			}
		}

		private static string FormatString(DateTimeFormat format, TimeBase precision, bool utc, CultureInfo culture)
		{
			DateTimeFormatInfo info = culture.DateTimeFormat;
			string date, time;
			if ((format & DateTimeFormat.ISO8601Millis) == DateTimeFormat.ISO8601Millis)
				return "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fff" + (utc ? "'Z'" : "zzz");
			if ((format & DateTimeFormat.YearMonthDay) == DateTimeFormat.YearMonthDay)
				date = "yyyy'-'MM'-'dd";
			else if ((format & DateTimeFormat.DayMonthYear) == DateTimeFormat.DayMonthYear)
				date = "dd'.'MM'.'yyyy";
			else if ((format & DateTimeFormat.LongDate) == DateTimeFormat.LongDate)
				date = info.LongDatePattern;
			else
				date = info.ShortDatePattern;
			if (precision >= TimeBase.Day)
				time = "";
			else if (precision >= TimeBase.Minute)
				time = info.ShortTimePattern;
			else
				time = "HH':'mm':'ss" + FractionFormat(precision);
			StringBuilder result = new StringBuilder();
			if ((format & DateTimeFormat.Date) != 0 || (format & DateTimeFormat.Time) == 0)
				result.Append(date);
			if ((format & DateTimeFormat.Time) != 0 && time.Length > 0)
				result.Append(result.Length > 0 ? " " : "").Append(time);
			if (utc)
				result.Append("'Z'");
			return result.ToString();
		}
	}
}
