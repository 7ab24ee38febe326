/*
 * Checks DoubleUtilities: rounding, validity of NaN and the infinities, cutting a value to a
 * number of significant digits, and text conversion in the invariant format whatever the thread
 * culture.
 */
using System;
using System.Globalization;
using System.Threading;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class DoubleUtilitiesTests
	{

		[Test]
		public void RoundTakesHalvesAwayFromZero()
		{
			// Halves go away from zero: 2.5 gives 3 and -2.5 gives -3, where banker's rounding
			// would give 2 and -2.
			Assert.AreEqual(3, DoubleUtilities.Round(2.5));
			Assert.AreEqual(-3, DoubleUtilities.Round(-2.5));
			Assert.AreEqual(2, DoubleUtilities.Round(2.49));
			Assert.AreEqual(3, DoubleUtilities.Ceiling(2.01));
		}

		[Test]
		public void NaNAndInfinityAreInvalidAndGiveUndefined()
		{
			Assert.IsFalse(DoubleUtilities.IsValid(double.NaN));
			Assert.IsFalse(DoubleUtilities.IsValid(double.PositiveInfinity));
			Assert.IsFalse(DoubleUtilities.DoubleExFromDouble(double.NegativeInfinity).Valid);
			Assert.AreEqual(21.5, DoubleUtilities.DoubleExFromDouble(21.5).Value);
		}

		[Test]
		public void StripInsignificantDigitsKeepsSignificantDigits()
		{
			// Five significant digits of 0.00123456789 are 1.2346e-3, the fifth digit rounded up.
			Assert.AreEqual(0.0012346, DoubleUtilities.StripInsignificantDigits(0.00123456789, 5), 1e-15);
			// Digits left of the point are cut too: 123456.7 keeps 12346 and becomes 123460.
			Assert.AreEqual(123460.0, DoubleUtilities.StripInsignificantDigits(123456.7, 5), 1e-9);
			Assert.AreEqual(0.0, DoubleUtilities.StripInsignificantDigits(0.0, 5));
		}

		[Test]
		public void TextIsInvariantWhateverTheCulture()
		{
			CultureInfo saved = Thread.CurrentThread.CurrentCulture;
			try
			{
				// Swedish culture uses a decimal comma, so a culture-dependent format would give
				// different text here.
				Thread.CurrentThread.CurrentCulture = new CultureInfo("sv-SE");
				Assert.AreEqual("25.125", DoubleUtilities.toString(25.125));
				Assert.AreEqual("0.5000", DoubleUtilities.toString(0.5, "0.0000"));
				Assert.AreEqual(-1.5e-3, DoubleUtilities.parse(" -1.5E-3 "));
				Assert.AreEqual(0.1, DoubleUtilities.parse(DoubleUtilities.toString(0.1)));
				// A comma is no decimal separator in the invariant format, so this text is
				// rejected.
				Assert.Throws<FormatException>(() => DoubleUtilities.parse("1,5x"));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = saved;
			}
		}
	}
}
