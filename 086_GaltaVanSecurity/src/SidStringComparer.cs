using System;
using System.Collections.Generic;

namespace GaltaVan.Security
{
	/// <summary>Compares security identifiers in string form; their letters are compared without case.</summary>
	public sealed class SidStringComparer : IEqualityComparer<string>
	{
		public bool Equals(string x, string y)
		{
			return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
		}

		public int GetHashCode(string sid)
		{
			return StringComparer.OrdinalIgnoreCase.GetHashCode(sid);
		}
	}
}
