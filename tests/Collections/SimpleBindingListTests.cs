/*
 * Checks that SimpleBindingList reports each change in two ways. A subclass sees it through its
 * On...Complete overrides, and bound listeners see it through ListChanged. TellingList records
 * each hook as it fires, and the test compares that record and the ListChangedType sequence after
 * two adds, a replace and a clear.
 */
using System.Collections.Generic;
using System.ComponentModel;
using GaltaVan.Collections;
using NUnit.Framework;

namespace GaltaVan.Tests.Collections
{
	[TestFixture]
	public class SimpleBindingListTests
	{
		private sealed class TellingList : SimpleBindingList<string>
		{
			internal readonly List<string> Told = new List<string>();

			protected override void OnInsertComplete(int index, string value) { Told.Add("+" + value); base.OnInsertComplete(index, value); }
			protected override void OnRemoveComplete(int index, string value) { Told.Add("-" + value); base.OnRemoveComplete(index, value); }
			protected override void OnSetComplete(int index, string oldValue, string newValue) { Told.Add(oldValue + ">" + newValue); base.OnSetComplete(index, oldValue, newValue); }
		}

		[Test]
		public void EveryChangeIsToldToSubclassAndBinding()
		{
			TellingList list = new TellingList();
			List<ListChangedType> bound = new List<ListChangedType>();
			list.ListChanged += (sender, e) => bound.Add(e.ListChangedType);

			list.Add("a");
			list.Add("b");
			list[0] = "c";
			list.Clear();

			// The expected order shows Clear removing items from the last index back: "b" at index
			// 1 goes before "c" at index 0.
			CollectionAssert.AreEqual(new[] { "+a", "+b", "a>c", "-b", "-c" }, list.Told);
			CollectionAssert.AreEqual(new[] { ListChangedType.ItemAdded, ListChangedType.ItemAdded, ListChangedType.ItemChanged,
				ListChangedType.ItemDeleted, ListChangedType.ItemDeleted }, bound);
			Assert.AreEqual(0, list.Count);
		}
	}
}
