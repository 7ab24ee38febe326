/*
 * Checks two things. ObjectPool makes new objects of the given type but hands back returned ones
 * first. The pooling LinkedList gives back entries that work as handles for unlinking, and later
 * adds reuse entries that were deallocated.
 */
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	/// <summary>The rules of the pools, and of the list that reuses its links.</summary>
	public class PoolTests
	{
		private sealed class Item
		{
		}

		[Test]
		public void ObjectPoolHandsBackReturnedObjectsBeforeMakingNew()
		{
			ObjectPool pool = new ObjectPool(typeof(Item));
			object a = pool.getObjectSynchronized();
			object b = pool.getObjectSynchronized();
			Assert.AreNotSame(a, b);
			pool.returnObjectSynchronized(a);
			Assert.AreSame(a, pool.getObjectSynchronized());
			Assert.IsInstanceOf<Item>(pool.getObject());
			pool.returnObject(b);
			// Returning the same object a second time is refused with InvalidOperationException.
			Assert.Throws<System.InvalidOperationException>(() => pool.returnObject(b));
		}

		[Test]
		public void LinkedListUnlinksThroughEntriesAndReusesDeallocatedOnes()
		{
			LinkedList list = new LinkedList(true);
			LinkedListEntry two = list.AddLast(2);
			list.AddFirst(1);
			LinkedListEntry three = list.AddLast(3);
			list.AddBefore(0, list.Head);
			list.Remove(two);
			object[] values = new object[list.Count];
			list.CopyTo(values);
			CollectionAssert.AreEqual(new object[] { 0, 1, 3 }, values);
			Assert.IsTrue(list.IsLinkLast(three));

			// The entry two, already unlinked by Remove, is handed back to the list, and the next
			// AddLast reuses that same entry to hold 4.
			list.Deallocate(two);
			Assert.AreSame(two, list.AddLast(4));
			Assert.AreEqual(4, list.Count);
		}
	}
}
