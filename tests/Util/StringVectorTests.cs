/*
 * Checks that RemoveAt, Remove and Clear all pass through the overridable removeElements, so a
 * subclass sees every removal.
 */
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class StringVectorTests
	{
		private class Watched : StringVector
		{
			public int removed;

			public override void removeElements(int index, int nRemovedElements)
			{
				removed += nRemovedElements;
				base.removeElements(index, nRemovedElements);
			}
		}

		[Test]
		public void EveryRemovalGoesThroughRemoveElements()
		{
			Watched vector = new Watched();
			foreach (string s in new[] { "a", "b", "c", "d" })
				vector.Add(s);
			vector.RemoveAt(0);
			vector.Remove("c");
			Assert.AreEqual(new[] { "b", "d" }, vector.ToArray());
			vector.Clear();
			// RemoveAt and Remove each remove one element, and Clear removes the remaining b and
			// d, which makes four.
			Assert.AreEqual(4, vector.removed);
		}
	}
}
