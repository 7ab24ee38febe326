namespace GaltaVan.Util
{
	/// <summary>A link of a <see cref="LinkedList"/>: its value and its neighbours.</summary>
	public class LinkedListEntry
	{
		internal LinkedList list;
		internal LinkedListEntry next;
		internal LinkedListEntry previous;
		internal object value;

		internal LinkedListEntry()
		{
		}

		public object Value
		{
			get { return value; }
			set { this.value = value; }
		}

		/// <summary>The next link, null at the tail.</summary>
		public LinkedListEntry Next
		{
			get { return next; }
		}

		/// <summary>The previous link, null at the head.</summary>
		public LinkedListEntry Previous
		{
			get { return previous; }
		}
	}
}
