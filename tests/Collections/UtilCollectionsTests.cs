/*
 * Exercises the keyed containers of GaltaVan.Util one at a time: IntHashtable,
 * ReferenceDictionary, WeakReferenceDictionary, Cache, TimedCache and
 * GarbageConservativeHashtable. Each test fills a container and then asserts the lookup rule it
 * keeps. These rules include comparing keys by identity rather than equality, dropping the least
 * recently used entry, expiring entries, and emptying the table on flush.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Collections
{
	[TestFixture]
	public class UtilCollectionsTests
	{
		[Test]
		public void IntHashtableKeyedAddFindRemove()
		{
			IntHashtable table = new IntHashtable();
			table.Add(7, "seven");
			// Negative keys are accepted. The indexer sets a value, whereas Add on a key already
			// present throws ArgumentException.
			table[-1] = "root";
			Assert.AreEqual("seven", table[7]);
			Assert.IsNull(table[8], "a missing key reads as null");
			Assert.Throws<ArgumentException>(() => table.Add(7, "again"));

			foreach (int key in table.GetKeys())
				table.Remove(key);
			Assert.IsFalse(table.Contains(7));
			Assert.AreEqual(0, table.Count);
		}

		[Test]
		public void ReferenceDictionaryTellsEqualKeysApart()
		{
			// These are two distinct string objects with equal content. A value-keyed dictionary
			// would throw on the second Add, so both entries being found shows keys are compared
			// by reference.
			string a = new string('x', 3);
			string b = new string('x', 3);
			ReferenceDictionary<string, int> dictionary = new ReferenceDictionary<string, int>();
			dictionary.Add(a, 1);
			dictionary.Add(b, 2);
			Assert.AreEqual(1, dictionary[a]);
			Assert.AreEqual(2, dictionary[b]);
		}

		[Test]
		public void WeakReferenceDictionaryFindsByReference()
		{
			string a = new string('y', 3);
			WeakReferenceDictionary<string, int> dictionary = new WeakReferenceDictionary<string, int>();
			dictionary.Add(a, 5);
			int value;
			Assert.IsTrue(dictionary.TryGet(a, out value));
			Assert.AreEqual(5, value);
			Assert.IsFalse(dictionary.TryGet(new string('y', 3), out value));
		}

		[Test]
		public void CacheDropsLeastRecentlyUsed()
		{
			Cache<int, string> cache = new Cache<int, string>(2);
			cache[1] = "one";
			cache[2] = "two";
			// Reading key 1 makes it the most recently used. When key 3 then exceeds the capacity
			// of 2, key 2 is the one dropped.
			Assert.AreEqual("one", cache[1]);
			cache[3] = "three";
			Assert.IsTrue(cache.ContainsKey(1));
			Assert.IsFalse(cache.ContainsKey(2));
			Assert.IsTrue(cache.ContainsKey(3));
		}

		[Test]
		public void TimedCacheEntryExpires()
		{
			TimedCache lasting = new TimedCache(10, TimeSpan.FromHours(1));
			// A zero lifetime makes an entry stale as soon as it is stored, so reading it gives
			// null.
			TimedCache expired = new TimedCache(10, TimeSpan.Zero);
			lasting["user"] = "info";
			expired["user"] = "info";
			Assert.AreEqual("info", lasting["user"]);
			Assert.IsNull(expired["user"]);
		}

		[Test]
		public void GarbageConservativeHashtablePutGetRemoveFlush()
		{
			GarbageConservativeHashtable.Context context = new GarbageConservativeHashtable.Context(8);
			GarbageConservativeHashtable table = new GarbageConservativeHashtable(4, true, context);
			for (int i = 0; i < 50; i++)
				table.put("k" + i, i);
			table.put("k3", "replaced");
			// Even keys k0 to k48 are removed, so k3 (holding its replaced value) and k49 remain,
			// while k48 reads null.
			for (int i = 0; i < 50; i += 2)
				table.remove("k" + i);

			Assert.AreEqual("replaced", table.get("k3"));
			Assert.AreEqual(49, table.get("k49"));
			Assert.IsNull(table.get("k48"));

			// flush drops every entry, yet the table still accepts new puts afterwards.
			table.flush();
			Assert.IsNull(table.get("k3"));
			table.put("k3", 3);
			Assert.AreEqual(3, table.get("k3"));
		}
	}
}
