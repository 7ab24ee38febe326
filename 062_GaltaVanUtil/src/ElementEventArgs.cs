using System;

namespace GaltaVan.Util
{
	/// <summary>An element added to or removed from a list, with its index.</summary>
	[Serializable]
	public class ElementEventArgs : EventArgs
	{
		private readonly int index;
		private readonly object value;

		public ElementEventArgs(int index, object value)
		{
			this.index = index;
			this.value = value;
		}

		public int Index
		{
			get { return index; }
		}

		public object Value
		{
			get { return value; }
		}
	}
}
