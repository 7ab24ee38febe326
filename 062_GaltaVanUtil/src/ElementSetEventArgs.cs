/*
 * Carries one list replacement as event data: the index replaced, the element it held before and
 * the element that took its place, all fixed at construction.
 */
using System;

namespace GaltaVan.Util
{
	/// <summary>An element of a list replaced by another, with its index.</summary>
	[Serializable]
	public class ElementSetEventArgs : EventArgs
	{
		private readonly int index;
		private readonly object oldValue;
		private readonly object newValue;

		public ElementSetEventArgs(int index, object oldValue, object newValue)
		{
			this.index = index;
			this.oldValue = oldValue;
			this.newValue = newValue;
		}

		public int Index
		{
			get { return index; }
		}

		public object OldValue
		{
			get { return oldValue; }
		}

		public object NewValue
		{
			get { return newValue; }
		}
	}
}
