using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// A boxed integer whose value can be changed, so one instance can serve as a hashtable key for
	/// look-ups. Equal values make equal keys.
	/// </summary>
	[Serializable]
	public class MutableInt
	{
		public int Value;

		public MutableInt()
		{
		}

		public MutableInt(int value)
		{
			Value = value;
		}

		public override bool Equals(object obj)
		{
			MutableInt other = obj as MutableInt;
			return other != null && other.Value == Value;
		}

		public override int GetHashCode()
		{
			return Value;
		}

		public override string ToString()
		{
			return Value.ToString();
		}
	}
}
