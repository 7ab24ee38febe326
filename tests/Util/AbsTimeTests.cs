/*
 * Checks AbsTime, an absolute time held as seconds since the Unix epoch. It covers arithmetic with
 * TimeSpan, conversion to and from DateTime and a long form, the undefined value, and the clock
 * behind Now. The clock test swaps the static TimeRetriever and restores it in finally, so later
 * tests see the real clock again.
 */
using System;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class AbsTimeTests
	{
		[Test]
		public void DifferenceAndOffsetAreSeconds()
		{
			AbsTime start = AbsTime.FromDouble(1000.25);
			AbsTime end = start + TimeSpan.FromSeconds(90.5);
			// 1000.25 plus 90.5 is 1090.75; the tolerance absorbs rounding of the sum.
			Assert.AreEqual(1090.75, end.ToDouble(), 1e-9);
			Assert.AreEqual(90.5, (end - start).TotalSeconds, 1e-9);
			Assert.AreEqual(start, end - TimeSpan.FromSeconds(90.5));
			Assert.IsTrue(start < end && end >= start);
		}

		[Test]
		public void DateTimeRoundTripsThroughEpochSeconds()
		{
			DateTime utc = new DateTime(2020, 2, 29, 12, 30, 15, 250, DateTimeKind.Utc);
			AbsTime time = AbsTime.FromDateTime(utc);
			Assert.AreEqual(1582979415.25, time.ToDouble(), 1e-6);
			Assert.AreEqual(utc, time.ToDateTime().ToUniversalTime());
		}

		[Test]
		public void UndefinedHasNoValueAndComparesToNothing()
		{
			AbsTime undefined = AbsTime.Undefined;
			Assert.IsFalse(undefined.Valid);
			Assert.IsFalse(new AbsTime(double.NaN).Valid);
			Assert.IsNull(undefined.ToNullable());
			// Undefined is neither less nor greater than a defined time, so both comparisons are
			// false.
			Assert.IsFalse(undefined < AbsTime.FromDouble(0) || undefined > AbsTime.FromDouble(0));
			Assert.AreEqual(undefined, AbsTime.FromDoubleEx(DoubleEx.Undefined));
		}

		[Test]
		public void LongFormKeepsTheExactTime()
		{
			AbsTime time = AbsTime.FromDouble(1234567890.123456);
			Assert.AreEqual(time, AbsTime.FromLong(time.ToLong()));
			// The undefined time survives the long form and comes back invalid.
			Assert.IsFalse(AbsTime.FromLong(AbsTime.Undefined.ToLong()).Valid);
		}

		private class FixedTime : AbsTime.ITimeRetriever
		{
			public double getTime() { return 42; }
		}

		[Test]
		public void NowComesFromTheInstalledRetriever()
		{
			AbsTime.ITimeRetriever previous = AbsTime.TimeRetriever;
			AbsTime.TimeRetriever = new FixedTime();
			try
			{
				Assert.AreEqual(42.0, AbsTime.Now.ToDouble());
				Assert.AreEqual(42.0, AbsTime.GetDoubleAbsoluteTime());
				// SystemNow ignores the installed retriever: the fixed 42 would fail this bound,
				// while a real clock reading in epoch seconds exceeds 1e9.
				Assert.Greater(AbsTime.SystemNow.ToDouble(), 1e9);
			}
			finally
			{
				AbsTime.TimeRetriever = previous;
			}
		}
	}
}
