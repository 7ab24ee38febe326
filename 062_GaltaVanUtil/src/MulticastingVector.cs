/*
 * An ArrayList that reports insertions, removals and replacements to listeners held by a private
 * Multicaster. Each mutating override changes the list under lock(this), then fires a VectorEvent
 * outside the lock. The Multicaster turns that event into elementAdded, elementRemoved or
 * elementChanged on each IVectorListener. Remove and Clear go through RemoveAt, so every removed
 * element produces its own event.
 */
using System;
using System.Collections;
using GaltaVan.Util.Event;

namespace GaltaVan.Util
{
	/// <summary>
	/// A list that tells its IVectorListeners of each element added, removed or replaced, with the
	/// element's index at that moment.
	/// </summary>
	public class MulticastingVector : ArrayList
	{
		private enum Change { Added, Removed, Changed }

		private sealed class VectorEvent
		{
			internal readonly Change change;
			internal readonly object element;
			internal readonly int index;

			internal VectorEvent(Change change, object element, int index)
			{
				this.change = change;
				this.element = element;
				this.index = index;
			}
		}

		private sealed class Multicaster : EventMulticaster
		{
			/// <summary>
			/// Every listener registered through addListener must be an IVectorListener, or this
			/// cast throws.
			/// </summary>
			protected override object callListener(IEventListener eventListener, object _event)
			{
				IVectorListener listener = (IVectorListener)eventListener;
				VectorEvent e = (VectorEvent)_event;
				switch (e.change)
				{
					case Change.Added: listener.elementAdded(e.element, e.index); break;
					case Change.Removed: listener.elementRemoved(e.element, e.index); break;
					default: listener.elementChanged(e.element, e.index); break;
				}
				return null;
			}
		}

		private Multicaster multicaster = new Multicaster();

		public void addListener(IEventListener listener)
		{
			multicaster.addListener(listener);
		}

		public void removeListener(IEventListener listener)
		{
			multicaster.removeListener(listener);
		}

		private void fire(Change change, object element, int index)
		{
			multicaster.callListeners(new VectorEvent(change, element, index));
		}

		public override int Add(object value)
		{
			int index;
			// The event fires after the lock is released, so listener code never runs while
			// holding the list's lock.
			lock (this)
				index = base.Add(value);
			fire(Change.Added, value, index);
			return index;
		}

		public override void Insert(int index, object value)
		{
			lock (this)
				base.Insert(index, value);
			fire(Change.Added, value, index);
		}

		public override void RemoveAt(int index)
		{
			object element;
			lock (this)
			{
				element = base[index];
				base.RemoveAt(index);
			}
			fire(Change.Removed, element, index);
		}

		public override void Remove(object obj)
		{
			int index = IndexOf(obj);
			if (index >= 0)
				RemoveAt(index);
		}

		public override void Clear()
		{
			// Removing from the last index down keeps each reported index equal to the element's
			// position at that moment; three elements report 2, 1, 0.
			for (int index = Count - 1; index >= 0; index--)
				RemoveAt(index);
		}

		public override object this[int index]
		{
			get { return base[index]; }
			set
			{
				lock (this)
					base[index] = value;
				// Only the new value and index are reported; the replaced element is not passed to
				// listeners.
				fire(Change.Changed, value, index);
			}
		}
	}
}
