namespace GaltaVan.Util
{
	/// <summary>
	/// A unit of time, from a nanosecond to a year, used as the precision (finest unit shown) or the
	/// largest unit of a time display; and the references Now/Past (relative to now), Local and
	/// UTC/ZuluTime (the zone an absolute time is shown in). The names that stand for the same
	/// unit share its value; the values are stored in data sets, finer units lower.
	/// </summary>
	public enum TimeBase
	{
		UNDEFINED = 0, None = UNDEFINED, NONE = UNDEFINED,
		NS_1 = 1,
		Micro100 = 2,
		Millisecond = 3, Milliseconds = Millisecond, MILLISECONDS = Millisecond, MilliSeconds = Millisecond, Milli = Millisecond, MS = Millisecond, SubSeconds = Millisecond,
		Seconds = 4, SECOND = Seconds, S_1 = Seconds,
		Minute = 5, Minutes = Minute, MINUTE = Minute,
		Hours = 6, HOUR = Hours,
		Day = 7, Days = Day, DAY = Day, Date = Day,
		MONTH = 8,
		Years = 9, YEAR = Years,
		Now = 16, Past = 17,
		Local = 18,
		UTC = 19, ZuluTime = UTC
	}
}
