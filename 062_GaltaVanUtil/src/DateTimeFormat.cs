using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// How <see cref="TimeConvert"/> writes a time: the parts (Date, Time), their order or style
	/// (YearMonthDay, DayMonthYear, LongDate, ISO 8601), or a relative display (RELATIVE_DATE: the
	/// value is a duration; NonZero: leading zero units left out). Names of one style share its value.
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
