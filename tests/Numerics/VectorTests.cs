/*
 * Checks that an ArrayDoubleVector made with capacity 1 still takes five values, then traces
 * inserts, removals, copying and Set against the exact arrays expected.
 */
using System;
using NUnit.Framework;
using GaltaVan.Util;

namespace GaltaVan.Tests.Numerics
{
	[TestFixture]
	public class VectorTests
	{
		[Test]
		public void DoubleVectorGrowsInsertsAndRemoves() {
			IDoubleVector v = new ArrayDoubleVector(1);
			for (int i = 0; i < 5; i++)
				Assert.AreEqual(i, v.Add(i * 1.5));
			v.Insert(0, -1);
			v.removeElements(2, 2);     // -1 0 [1.5 3] 4.5 6
			v.RemoveAt(v.Count - 1);
			Assert.AreEqual(new double[] { -1, 0, 4.5 }, v.ToArray());
			Assert.AreEqual(4.5, v.lastElement());
			double[] dest = new double[4];
			v.CopyTo(dest, 1);
			Assert.AreEqual(new double[] { 0, -1, 0, 4.5 }, dest);
			// Set replaces the whole contents with the two source values from index 1, so the
			// vector shrinks to 8, 9 and index 2 is out of range.
			v.Set(new double[] { 7, 8, 9 }, 1, 2);
			Assert.AreEqual(new double[] { 8, 9 }, v.ToArray());
			Assert.Throws<ArgumentOutOfRangeException>(() => { double d = v[2]; });
		}
	}
}
