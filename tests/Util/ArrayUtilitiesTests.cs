/*
 * Checks ArrayUtilities, which treats arrays as values: every Add, Insert, Remove and AddRange
 * returns a new array and leaves its argument unchanged. The tests also cover lookup by reference
 * versus Equals, conversion of a non-generic collection to a typed array, and the read-only
 * snapshot of a list.
 */
using System;
using System.Collections.Generic;
using GaltaVan.Util;
using NUnit.Framework;

namespace GaltaVan.Tests.Util
{
	[TestFixture]
	public class ArrayUtilitiesTests
	{
		/// <summary>
		/// Two Keys with the same Name are Equals but distinct references, which separates identity
		/// lookups from equality lookups below.
		/// </summary>
		private class Key
		{
			public readonly string Name;
			public Key(string name) { Name = name; }
			public override bool Equals(object obj) { Key k = obj as Key; return k != null && k.Name == Name; }
			public override int GetHashCode() { return Name.GetHashCode(); }
		}

		[Test]
		public void AddInsertAndRemoveAtKeepOrderAndLeaveTheOriginal()
		{
			string[] original = { "a", "c" };
			string[] added = ArrayUtilities.Add(original, "d");
			string[] inserted = ArrayUtilities.Insert("b", 1, added);
			CollectionAssert.AreEqual(new[] { "a", "b", "c", "d" }, inserted);
			CollectionAssert.AreEqual(new[] { "a", "c", "d" }, ArrayUtilities.RemoveAt(inserted, 1));
			CollectionAssert.AreEqual(new[] { "x", "a", "c" }, ArrayUtilities.Insert("x", 0, original));
			// The original is unchanged after all the calls above that took it.
			CollectionAssert.AreEqual(new[] { "a", "c" }, original);
			CollectionAssert.AreEqual(new[] { "a", "c", "a", "c", "d" }, ArrayUtilities.AddRange(original, added));
			// Index 3 lies beyond the end of the two-element array and is rejected.
			Assert.Throws<ArgumentOutOfRangeException>(() => ArrayUtilities.Insert("y", 3, original));
		}

		[Test]
		public void NewArrayKeepsTheRuntimeElementType()
		{
			object[] strings = new string[] { "a" };
			object[] grown = ArrayUtilities.Add(strings, "b");
			// The new array keeps the argument's runtime type, string[], rather than the static
			// object[].
			Assert.AreEqual(typeof(string[]), grown.GetType());
			// A null array counts as empty, so adding one element gives length 1.
			Assert.AreEqual(1, ArrayUtilities.Add(null, 7).Length);
		}

		[Test]
		public void IdentityComparesByReferenceElseByEquals()
		{
			Key stored = new Key("k");
			Key[] keys = { new Key("first"), stored };
			Key equal = new Key("k");
			Assert.AreEqual(1, ArrayUtilities.IndexOf(keys, equal));
			// With identity set, the equal but distinct key is not found.
			Assert.AreEqual(-1, ArrayUtilities.IndexOf(keys, equal, true));
			Assert.AreEqual(1, ArrayUtilities.IndexOf(keys, stored, true));
			// Nothing matched by reference, so the same array instance comes back rather than a
			// copy.
			Assert.AreSame(keys, ArrayUtilities.Remove(keys, equal, true));
			Assert.AreEqual(1, ArrayUtilities.Remove(keys, equal, false).Length);
			Assert.IsFalse(ArrayUtilities.Contains(keys, new Key("none")));
			// Removing by value drops only the first 2; the later one stays.
			CollectionAssert.AreEqual(new[] { 1, 2, 1 }, ArrayUtilities.Remove(new[] { 2, 1, 2, 1 }, 2));
		}

		[Test]
		public void ToArrayConvertsCollectionsAndAsReadOnlyCopies()
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList { "p", "q" };
			string[] array = (string[])ArrayUtilities.toArray(list, typeof(string));
			CollectionAssert.AreEqual(new[] { "p", "q" }, array);
			List<int> ints = new List<int> { 3, 4 };
			var readOnly = ArrayUtilities.AsReadOnly(ints);
			ints.Add(5);
			// The view was taken before Add and still has two elements, so it is a copy rather
			// than a wrapper.
			Assert.AreEqual(2, readOnly.Count);
		}
	}
}
