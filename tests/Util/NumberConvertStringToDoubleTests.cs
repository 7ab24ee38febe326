/*
 * Checks NumberConvert.StringToDouble, which reads text with an optional prefix and unit symbol
 * into an ExtDouble and leaves the value undefined when no number is read.
 */
using System.Globalization;
using System.Threading;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class NumberConvertStringToDoubleTests
	{
		/// <summary>
		/// Fills a new ExtDouble in place and returns it for the assertions.
		/// </summary>
		private static ExtDouble Parse(string text, Unit unit)
		{
			ExtDouble value = new ExtDouble();
			NumberConvert.StringToDouble(text, 1, value, unit);
			return value;
		}

		[Test]
		public void PrefixAndUnitSymbolAreRead()
		{
			CultureInfo saved = Thread.CurrentThread.CurrentCulture;
			try
			{
				Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
				// The m prefix scales 5.2 by 1e-3 before the gram symbol, giving 0.0052.
				Assert.AreEqual(0.0052, Parse("5.2 mg", Unit.GRAM).getDouble(), 1e-15);
				// k with no unit symbol after it still scales 2.5 to 2500.
				Assert.AreEqual(2500.0, Parse("2.5k", Unit.JOULE).getDouble(), 1e-9);
				Assert.AreEqual(12.0, Parse("12 g", Unit.GRAM).getDouble());
				Assert.AreEqual(40.0, Parse("40 %", Unit.PERCENT).getDouble());
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = saved;
			}
		}

		[Test]
		public void TextThatIsNoNumberLeavesTheValueUndefined()
		{
			Assert.IsTrue(Parse("abc", Unit.GRAM).isUndefined());
			Assert.IsTrue(Parse("", Unit.GRAM).isUndefined());
			// A lone m is a prefix with no number, so the value is NaN.
			Assert.IsTrue(double.IsNaN(Parse("m", Unit.GRAM).getDouble()));
		}
	}
}
