/*
 * Checks the number types and formats: undefined values of DoubleEx, IntEx and CDouble, choosing
 * and reading SI prefixes, NumberConvert formatting with prefixes, durations and significant
 * digits, and its fast parser. Each test runs in the invariant culture and restores the old one,
 * so decimal points are dots.
 */
using System.Globalization;
using System.Threading;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class NumberTests
	{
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

		[Test]
		public void UndefinedValuesAndNaN()
		{
			// NaN converts to the undefined DoubleEx, which equals Undefined.
			DoubleEx nan = double.NaN;
			Assert.IsFalse(nan.Valid);
			Assert.AreEqual(DoubleEx.Undefined, nan);
			// Transform leaves an undefined value undefined rather than applying the function.
			Assert.IsFalse(DoubleEx.Undefined.Transform(v => v * 2).Valid);
			Assert.AreEqual(new DoubleEx(6), new DoubleEx(3).Transform(v => v * 2));
			Assert.IsNull(IntEx.Undefined.ToNullable());
			Assert.AreEqual(DoubleEx.Undefined, CDouble.ToDoubleEx(CDouble.FromDoubleEx(DoubleEx.Undefined)));
		}

		[Test]
		public void PrefixBringsValueIntoOneToThousand()
		{
			// 0.0045 is 4.5 milli, within 1 to 1000.
			Assert.AreEqual(Prefix.MILLI, Prefix.CalcPrefix(0.0045));
			Assert.AreEqual(Prefix.NONE, Prefix.CalcPrefix(999));
			// The sign is ignored: a magnitude of 1500 takes kilo.
			Assert.AreEqual("k", Prefix.GetStr(Prefix.CalcPrefix(-1500)));
			Assert.AreEqual(4.5, 0.0045 * Prefix.GetMultiplier(Prefix.MILLI), 1e-12);
			// With Celsius, no prefix is chosen.
			Assert.AreEqual(Prefix.NONE, Prefix.CalcPrefix(0.0045, Unit.CELCIUS));
		}

		[Test]
		public void PrefixCodesReadBack()
		{
			Assert.AreEqual(Prefix.MICRO, Prefix.FromChar(Prefix.GetStr(Prefix.MICRO)[0]));
			// u is read as micro as well.
			Assert.AreEqual(Prefix.MICRO, Prefix.FromChar('u'));
			Assert.AreEqual(Prefix.ERROR, Prefix.FromChar('x'));
			Assert.AreEqual(Prefix.NANO, Prefix.FromBitCode(Prefix.NANO.ToBitCode()));
			Assert.AreEqual(Prefix.UNDEFINED, Prefix.FromObsoleteInteger(Prefix.UNDEFINED.ToObsoleteInteger()));
			Assert.IsFalse(Prefix.IsExponentValidPrefix(-4));
		}

		[Test]
		public void FormatsWithPrefix()
		{
			// p puts the chosen prefix after the number: 0.0015 becomes 1.5 m.
			Assert.AreEqual("1.5 m", NumberConvert.DoubleToString(0.0015, "#.### p"));
			Assert.AreEqual("250k", NumberConvert.DoubleToString(250000, "###.#p"));
			Assert.AreEqual("21.5", NumberConvert.DoubleToString(21.5, "#.###p", Unit.CELCIUS));
			// A table's column in a fixed prefix, which its header names.
			Assert.AreEqual("4.500", NumberConvert.DoubleToString(0.0045, "0.000pm_"));
			// A multi-calorimeter channel's signal: its prefix, then its unit.
			Assert.AreEqual("123.57 \u00b5W", NumberConvert.DoubleToString(0.000123567, "00000. pW", 8));
		}

		[Test]
		public void FormatsDurations()
		{
			Assert.AreEqual("1h 02m 03s", NumberConvert.DoubleToString(3723, "##h ##m ##s"));
			// Zero hours are dropped, and with no spaces in the pattern the parts run together.
			Assert.AreEqual("2m05s", NumberConvert.DoubleToString(125, "##h##m##s"));
			Assert.AreEqual("7s", NumberConvert.DoubleToString(7, "##h ##m ##s"));
			// The d part takes whole days: 86405 is one day and 5 seconds.
			Assert.AreEqual("1d 0h 0m 5s", NumberConvert.DoubleToString(86405, "#d #h #m #s"));
		}

		[Test]
		public void FormatsSignificantAndScientific()
		{
			// Four zeros give four significant digits: 123.456 becomes 123.5.
			Assert.AreEqual("123.5", NumberConvert.DoubleToString(123.456, "0000."));
			// Three zeros pad 1.2 to three digits, 1.20.
			Assert.AreEqual("1.20", NumberConvert.DoubleToString(1.2, "000###."));
			// e gives scientific form with a signed three-digit exponent.
			Assert.AreEqual("1.2346E+004", NumberConvert.DoubleToString(12345.6, "00000e"));
			Assert.AreEqual("1.500E-006", NumberConvert.DoubleToString(1.5e-6, "0.000e"));
		}

		[Test]
		public void ReadsNumberAndMovesPast()
		{
			// end starts at the text length and comes back as the index just past the number, at
			// the %.
			int end = 4;
			Assert.AreEqual(150.0, NumberConvert.FastStringToDouble("150%", ref end));
			Assert.AreEqual(3, end);
			// Reading starts at index 5, after zoom=, and stops at x.
			Assert.AreEqual(-1.5e3, NumberConvert.FastStringToDouble("zoom=-1.5e3x", 5));
			// An e with no digits after it is not read as an exponent, so the result is 2.
			Assert.AreEqual(2.0, NumberConvert.FastStringToDouble("2e", 0));
		}
	}
}
