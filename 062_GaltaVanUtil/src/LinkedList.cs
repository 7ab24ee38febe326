using System;
using System.Collections.Generic;

namespace GaltaVan.Util
{
	/// <summary>
	/// A doubly linked list whose links are handed to the caller, so that a value can be removed
	/// in constant time through its link. A list made with reuseEntries keeps the links given back
	/// by Deallocate and uses them for the next values added. Not synchronized.
	/// </summary>
	public class LinkedList
	{
		private readonly bool reuseEntries;
		private readonly Stack<LinkedListEntry> freeEntries = new Stack<LinkedListEntry>();
		private LinkedListEntry head;
		private LinkedListEntry tail;
		private int count;

		public LinkedList() : this(false)
		{
		}

		public LinkedList(bool reuseEntries)
		{
			this.reuseEntries = reuseEntries;
		}

		public LinkedListEntry Head
		{
			get { return head; }
		}

		public LinkedListEntry Tail
		{
			get { return tail; }
		}

		public int Count
		{
			get { return count; }
		}

		public bool IsLinkLast(LinkedListEntry entry)
		{
			return entry == tail;
		}

		public LinkedListEntry AddFirst(object value)
		{
			return Link(NewEntry(value), null, head);
		}

		public LinkedListEntry AddLast(object value)
		{
			return Link(NewEntry(value), tail, null);
		}

		/// <summary>Adds value just before the link next, which must be in this list.</summary>
		public LinkedListEntry AddBefore(object value, LinkedListEntry next)
		{
			CheckMember(next);
			return Link(NewEntry(value), next.previous, next);
		}

		/// <summary>Unlinks entry, which must be in this list.</summary>
		public void Remove(LinkedListEntry entry)
		{
			CheckMember(entry);
			if (entry.previous != null)
				entry.previous.next = entry.next;
			else
				head = entry.next;
			if (entry.next != null)
				entry.next.previous = entry.previous;
			else
				tail = entry.previous;
			entry.next = null;
			entry.previous = null;
			entry.list = null;
			count--;
		}

		/// <summary>Gives back a removed link, for reuse when the list reuses links.</summary>
		public void Deallocate(LinkedListEntry entry)
		{
			if (entry.list != null)
				throw new InvalidOperationException("The entry is still in a list");
			entry.value = null;
			if (reuseEntries)
				freeEntries.Push(entry);
		}

		/// <summary>Copies the values, head first, to array from its start.</summary>
		public void CopyTo(Array array)
		{
			int i = 0;
			for (LinkedListEntry e = head; e != null; e = e.next)
				array.SetValue(e.value, i++);
		}

		private LinkedListEntry NewEntry(object value)
		{
			LinkedListEntry entry = freeEntries.Count > 0 ? freeEntries.Pop() : new LinkedListEntry();
			entry.value = value;
			return entry;
		}

		private LinkedListEntry Link(LinkedListEntry entry, LinkedListEntry previous, LinkedListEntry next)
		{
			entry.list = this;
			entry.previous = previous;
			entry.next = next;
			if (previous != null)
				previous.next = entry;
			else
				head = entry;
			if (next != null)
				next.previous = entry;
			else
				tail = entry;
			count++;
			return entry;
		}

		private void CheckMember(LinkedListEntry entry)
		{
			if (entry.list != this)
				throw new ArgumentException("The entry is not in this list");
		}
	}
}
