using System;

namespace GaltaVan.Collections
{
	/// <summary>A key and value of a long-to-int dictionary, as DictionaryEntry is for object ones.</summary>
	[Serializable]
	public struct LongToIntDictionaryEntry
	{
		private readonly long key;
		private readonly int value;

		public LongToIntDictionaryEntry(long key, int value)
		{
			this.key = key;
			this.value = value;
		}

		public long Key
		{
			get { return key; }
		}

		public int Value
		{
			get { return value; }
		}
	}
}
