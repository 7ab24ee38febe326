using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class UnitTests
	{
		[Test]
		public void TextRoundTrips()
		{
			Unit unit = Unit.Create("mol^-1*g/s");
			Assert.AreEqual("g/mol/s", unit.GetSymbolString(true));
			Assert.AreEqual(unit, Unit.Create(unit.GetSymbolString(true)));
			Assert.AreEqual("1/s", Unit.Create("1/s").GetSymbolString(false));
		}

		[Test]
		public void AlgebraCancelsPowers()
		{
			Assert.AreEqual(Unit.Create("W"), Unit.DivideUnits(Unit.Create("J"), Unit.Create("J/W")));
			Assert.AreEqual(Unit.Create("W*s"), Unit.MultiplyUnits(Unit.WATT, Unit.SECOND, UnitTransform.None));
			Assert.AreEqual(Unit.Create("s"), Unit.DivideUnits(Unit.Create("1"), Unit.SECOND, UnitTransform.InvertUnit));
			Assert.AreEqual(Unit.Create("W/K"), Unit.DivideUnits(Unit.WATT, Unit.CELCIUS, UnitTransform.StripNonPositivePowerOffsetUnits));
			Assert.IsTrue(Unit.Create("W/g").DerivedFrom(Unit.WATT));
			Assert.IsFalse(Unit.Create("g/W").DerivedFrom(Unit.WATT));
		}

		[Test]
		public void ConvertsBetweenPrefixesAndTimeUnits()
		{
			Unit.Conversion conversion = Unit.Create("J/s").WantUnit("mJ/h");
			Assert.AreEqual(3.6e6, conversion.multiplier, 1e-3);
			Assert.AreEqual(Unit.Create("mJ/h"), conversion.unit);
			Assert.IsNull(Unit.WATT.WantUnit("J"));
			// No wanted unit (the empty text that the forms' designers give): the value keeps its own.
			Assert.AreEqual(Unit.WATT, Unit.WATT.WantUnit("").unit);
		}
	}
}
