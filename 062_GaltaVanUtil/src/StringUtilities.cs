using System.Text;

namespace GaltaVan.Util
{
	/// <summary>
	/// String helpers, among them those for dot paths ("device.calorimeter.tam3"): a dot path is the
	/// parent of another when the other starts with it and a dot.
	/// </summary>
	public static class StringUtilities
	{
		/// <summary>Ordinal equality; two nulls are equal.</summary>
		public static bool Equals(string a, string b)
		{
			return string.Equals(a, b);
		}

		/// <summary>True when <paramref name="path"/> is <paramref name="parent"/> or lies below it.</summary>
		public static bool DotStrMatch(string parent, string path)
		{
			return path.StartsWith(parent, System.StringComparison.Ordinal)
				&& (path.Length == parent.Length || path[parent.Length] == '.');
		}

		/// <summary>The index of the longest string of the array that <paramref name="path"/> matches (see DotStrMatch); -1 for none.</summary>
		public static int findLongestMatch(string path, IStringArray array)
		{
			int best = -1;
			for (int i = 0; i < array.Count; i++)
			{
				string s = array.stringAt(i);
				if (s != null && DotStrMatch(s, path) && (best < 0 || s.Length > array.stringAt(best).Length))
					best = i;
			}
			return best;
		}

		public static string GetCommonDotStrStart(string[] paths, bool allowWhole)
		{
			return GetCommonDotStrStart(paths, paths.Length, allowWhole);
		}

		/// <summary>
		/// The longest dot path that the first <paramref name="count"/> paths all match; empty when they share none.
		/// Unless <paramref name="allowWhole"/>, it is cut back to a parent that is shorter than every path.
		/// </summary>
		public static string GetCommonDotStrStart(string[] paths, int count, bool allowWhole)
		{
			if (count == 0)
				return "";
			string common = paths[0];
			for (int i = 1; i < count; i++)
				while (common.Length > 0 && !DotStrMatch(common, paths[i]))
					common = GetPathParent(common, '.');
			if (!allowWhole)
				for (int i = 0; i < count && common.Length > 0; i++)
					if (paths[i].Length == common.Length)
						common = GetPathParent(common, '.');
			return common;
		}

		/// <summary>Takes the common dot path start, and its dot, off each name (see GetCommonDotStrStart without the whole).</summary>
		public static void removeCommonDotStrStart(string[] names)
		{
			string common = GetCommonDotStrStart(names, names.Length, false);
			if (common.Length == 0)
				return;
			for (int i = 0; i < names.Length; i++)
				names[i] = names[i].Substring(common.Length + 1);
		}

		/// <summary>The part after the last separator (the whole string without one).</summary>
		public static string GetLastPathPart(string path, char separator)
		{
			return path.Substring(path.LastIndexOf(separator) + 1);
		}

		/// <summary>The part before the last separator; empty without one.</summary>
		public static string GetPathParent(string path, char separator)
		{
			int index = path.LastIndexOf(separator);
			return index < 0 ? "" : path.Substring(0, index);
		}

		/// <summary>Whether <paramref name="length"/> characters of a from aStart equal those of b from bStart.</summary>
		public static bool regionMatches(string a, int aStart, string b, int bStart, int length)
		{
			if (aStart < 0 || bStart < 0 || aStart + length > a.Length || bStart + length > b.Length)
				return false;
			return string.CompareOrdinal(a, aStart, b, bStart, length) == 0;
		}

		/// <summary>The low byte of each character.</summary>
		public static byte[] toBytes(string s)
		{
			byte[] bytes = new byte[s.Length];
			for (int i = 0; i < s.Length; i++)
				bytes[i] = (byte)s[i];
			return bytes;
		}

		/// <summary>The low byte of each character from <paramref name="start"/> up to <paramref name="end"/> (not included).</summary>
		public static byte[] toBytes(StringBuilder s, int start, int end)
		{
			byte[] bytes = new byte[end - start];
			for (int i = start; i < end; i++)
				bytes[i - start] = (byte)s[i];
			return bytes;
		}
	}
}
