using System.Linq;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class IntUtilitiesTests
	{
		[Test]
		public void ClampBringsValuesIntoTheRange()
		{
			Assert.AreEqual(0, IntUtilities.clamp(-7, 0, 4095));
			Assert.AreEqual(4095, IntUtilities.clamp(5000, 0, 4095));
			Assert.AreEqual(17, IntUtilities.clamp(17, 0, 4095));
		}

		[Test]
		public void Log2IsTheIndexOfTheHighestSetBit()
		{
			CollectionAssert.AreEqual(new[] { 0, 1, 1, 2, 2, 3, 30 },
				new[] { 1, 2, 3, 4, 7, 8, int.MaxValue }.Select(IntUtilities.Log2));
		}
	}
}
