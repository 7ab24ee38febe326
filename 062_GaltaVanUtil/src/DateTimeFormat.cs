using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// How <see cref="TimeConvert"/> writes a time: the parts (Date, Time), their order or style
	/// (YearMonthDay, DayMonthYear, LongDate, ISO 8601), or a relative date (RELATIVE_DATE, NonZero: the
	/// date is told beside the time, relative to today). Names of one style share its value.
	/// </summary>
	[Flags]
	public enum DateTimeFormat
	{
		Date = 1,
		Time = 2,
		DateAndTime = Date | Time,
		Standard = DateAndTime, Normal = DateAndTime, REAL_DATE_TIME = DateAndTime, Numeric = DateAndTime,
		FullDateAndTime = DateAndTime, StandardDateWithSeconds = DateAndTime,
		YearMonthDay = DateAndTime | 4,
		DayMonthYear = DateAndTime | 8,
		LongDate = DateAndTime | 16,
		ISO8601Millis = DateAndTime | 32,
		RELATIVE_DATE = 64,
		NonZero = RELATIVE_DATE | 128
	}
}
