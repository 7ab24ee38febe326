using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace GaltaVan.Collections
{
	/// <summary>
	/// A typed list that tells its subclass of each change through OnInsertComplete,
	/// OnRemoveComplete and OnSetComplete (in the manner of CollectionBase), and tells bound
	/// controls through ListChanged. Clear removes the items one by one, so each removal is told.
	/// </summary>
	[Serializable]
	public class SimpleBindingList<T> : Collection<T>
	{
		[field: NonSerialized]
		public event ListChangedEventHandler ListChanged;

		public SimpleBindingList() : base(new List<T>())
		{
		}

		/// <summary>The list that holds the items; changing it directly tells no one.</summary>
		protected List<T> InnerList
		{
			get { return (List<T>)Items; }
		}

		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, item);
			OnInsertComplete(index, item);
		}

		protected override void RemoveItem(int index)
		{
			T item = this[index];
			base.RemoveItem(index);
			OnRemoveComplete(index, item);
		}

		protected override void SetItem(int index, T item)
		{
			T oldItem = this[index];
			base.SetItem(index, item);
			OnSetComplete(index, oldItem, item);
		}

		protected override void ClearItems()
		{
			for (int i = Count - 1; i >= 0; i--)
				RemoveItem(i);
		}

		protected virtual void OnInsertComplete(int index, T value)
		{
			OnListChanged(new ListChangedEventArgs(ListChangedType.ItemAdded, index));
		}

		protected virtual void OnRemoveComplete(int index, T value)
		{
			OnListChanged(new ListChangedEventArgs(ListChangedType.ItemDeleted, index));
		}

		protected virtual void OnSetComplete(int index, T oldValue, T newValue)
		{
			OnListChanged(new ListChangedEventArgs(ListChangedType.ItemChanged, index));
		}

		protected virtual void OnListChanged(ListChangedEventArgs e)
		{
			ListChangedEventHandler handler = ListChanged;
			if (handler != null)
				handler(this, e);
		}
	}
}
