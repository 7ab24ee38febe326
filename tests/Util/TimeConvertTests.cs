/*
 * Checks TimeConvert on one absolute time given in seconds since the epoch. It covers UTC text at
 * chosen precisions, a local DateTime round trip, relative-date formats keyed by their largest
 * unit, and wording for how far a time lies from a given now. Setup switches the thread culture to
 * invariant and teardown restores it, so the formatted text doesn't depend on the machine.
 */
using System;
using System.Globalization;
using System.Threading;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class TimeConvertTests
	{
		/// <summary>
		/// The culture in force before the test, which RestoreCulture puts back.
		/// </summary>
		private CultureInfo m_culture;

		[SetUp]
		public void UseInvariantCulture()
		{
			m_culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
		}

		[TearDown]
		public void RestoreCulture()
		{
			Thread.CurrentThread.CurrentCulture = m_culture;
		}

		// 2020-02-29 12:30:15.250 UTC
		private const double Time = 1582979415.25;

		[Test]
		public void AbsoluteTimeInUtcWithPrecision()
		{
			Assert.AreEqual("2020-02-29T12:30:15.250Z", TimeConvert.DoubleAbsTimeToString(Time, DateTimeFormat.ISO8601Millis, TimeBase.Milli, TimeBase.UTC));
			Assert.AreEqual("2020-02-29 12:30:15Z", TimeConvert.DoubleAbsTimeToString(Time, DateTimeFormat.YearMonthDay, TimeBase.Seconds, TimeBase.ZuluTime));
			// The TimeFormat overload gives the same year-month-day text, with milliseconds added.
			Assert.AreEqual("2020-02-29 12:30:15.250Z", TimeConvert.DoubleAbsTimeToString(Time, new TimeFormat(DateTimeFormat.YearMonthDay, TimeBase.UTC, TimeBase.MS)));
			Assert.AreEqual("", TimeConvert.AbsTimeToString(AbsTime.Undefined, DateTimeFormat.Standard));
		}

		[Test]
		public void LocalTimeRoundTrips()
		{
			DateTime local = TimeConvert.DoubleToLocalDateTime(Time);
			Assert.AreEqual(DateTimeKind.Local, local.Kind);
			// Compared within a microsecond, since converting through DateTime may not return the
			// exact double.
			Assert.AreEqual(Time, TimeConvert.LocalDateTimeToDouble(local), 1e-6);
		}

		[Test]
		public void RelativeDateIsAnAbsoluteTimeFromItsLargestUnit()
		{
			// A table's time column (RELATIVE_DATE from the hour): the time of day, not hours since 1970.
			DateTime local = TimeConvert.DoubleToLocalDateTime(Time);
			Assert.AreEqual(local.ToString("HH:mm:ss", CultureInfo.InvariantCulture), TimeConvert.DoubleAbsTimeToString(Time, new TimeFormat(DateTimeFormat.RELATIVE_DATE, TimeBase.HOUR, TimeBase.SECOND)));
			// Starting from the year instead, the same local time also shows its full date.
			Assert.AreEqual(local.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture), TimeConvert.DoubleAbsTimeToString(Time, new TimeFormat(DateTimeFormat.RELATIVE_DATE, TimeBase.YEAR, TimeBase.SECOND)));
		}

		[Test]
		public void DifferenceToNowInWords()
		{
			DateTime now = new DateTime(2021, 3, 10, 9, 0, 0);
			string text = null;
			// Going one day back and then five hours forward lands 19 hours before now, which with
			// DAY as the unit reads as yesterday.
			TimeConvert.GenerateDateDiffStr(now, now.AddDays(-1).AddHours(5), DateTimeFormat.Standard, TimeBase.DAY, ref text);
			Assert.AreEqual("yesterday", text);
			// 2.5 hours back shows whole hours only, and a minute ahead reads in the future form.
			TimeConvert.GenerateDateDiffStr(now, now.AddHours(-2.5), DateTimeFormat.Standard, TimeBase.Past, ref text);
			Assert.AreEqual("2 hours ago", text);
			TimeConvert.GenerateDateDiffStr(now, now.AddMinutes(1), DateTimeFormat.Standard, TimeBase.Past, ref text);
			Assert.AreEqual("in 1 minute", text);
		}
	}
}
