using System;
using System.Collections;
using System.Runtime.CompilerServices;

namespace GaltaVan.Util
{
	/// <summary>
	/// Compares objects by reference, for the non-generic collections that take an IComparer
	/// (a ListDictionary): 0 for the same object only, else an order by identity hash code.
	/// </summary>
	[Serializable]
	public class ReferenceComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			if (ReferenceEquals(x, y))
				return 0;
			int hx = x == null ? 0 : RuntimeHelpers.GetHashCode(x), hy = y == null ? 0 : RuntimeHelpers.GetHashCode(y);
			return hx < hy ? -1 : 1;
		}
	}
}
