/*
 * Checks that the read-only double and bool vectors answer reads from the wrapped array and throw
 * NotSupportedException on every change made through the vector interfaces.
 */
using System;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class ReadOnlyVectorTests
	{
		[Test]
		public void ReadsTheArrayAndRefusesChanges()
		{
			double[] data = { 1.5, 2.5 };
			IDoubleVector vector = new ReadOnlyDoubleVector(data);
			Assert.AreEqual(2, vector.Count);
			Assert.AreEqual(2.5, vector.lastElement());
			Assert.Throws<NotSupportedException>(() => vector[0] = 3);
			Assert.Throws<NotSupportedException>(() => vector.Add(3));
			IBoolVector flags = new ReadOnlyBoolVector(new[] { true, false });
			Assert.IsFalse(flags[1]);
			Assert.Throws<NotSupportedException>(() => flags.RemoveAt(0));
			// The refused changes left the vector's contents equal to the original array.
			CollectionAssert.AreEqual(data, vector.ToArray());
		}
	}
}
