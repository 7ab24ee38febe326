/*
 * Checks that IntUtilities.Log2 gives the index of the highest set bit, so int.MaxValue, with 31
 * one-bits, gives 30.
 */
using System.Linq;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class IntUtilitiesTests
	{

		[Test]
		public void Log2IsTheIndexOfTheHighestSetBit()
		{
			CollectionAssert.AreEqual(new[] { 0, 1, 1, 2, 2, 3, 30 },
				new[] { 1, 2, 3, 4, 7, 8, int.MaxValue }.Select(IntUtilities.Log2));
		}
	}
}
