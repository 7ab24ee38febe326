using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GaltaVan.UI
{
	/// <summary>
	/// Writes a list of names that differ only in a number as one short text: "Channel 1",
	/// "Channel 2", "Channel 3", "Channel 5" give "Channel 1-3,5". Names are grouped by the text
	/// around their last number, groups keep the order of their first name, and a name without a
	/// number stands on its own; groups are joined by ", ".
	/// </summary>
	public static class NumericStringsMerger
	{
		private sealed class Group
		{
			internal string Prefix;
			internal string Suffix;
			internal readonly List<long> Numbers = new List<long>();
		}

		public static string MergeNumericStrings(string[] strings)
		{
			List<Group> groups = new List<Group>();
			Dictionary<string, Group> byKey = new Dictionary<string, Group>();
			foreach (string s in strings)
			{
				string text = s ?? string.Empty;
				string prefix, suffix;
				long number;
				if (!Split(text, out prefix, out number, out suffix))
				{
					groups.Add(new Group { Prefix = text });
					continue;
				}
				string key = prefix + "\0" + suffix;
				Group group;
				if (!byKey.TryGetValue(key, out group))
				{
					group = new Group { Prefix = prefix, Suffix = suffix };
					byKey.Add(key, group);
					groups.Add(group);
				}
				if (!group.Numbers.Contains(number))
					group.Numbers.Add(number);
			}

			StringBuilder result = new StringBuilder();
			foreach (Group group in groups)
			{
				if (result.Length > 0)
					result.Append(", ");
				result.Append(group.Prefix);
				AppendRanges(result, group.Numbers);
				result.Append(group.Suffix);
			}
			return result.ToString();
		}

		/// <summary>Splits a name at its last run of digits; false if it has none.</summary>
		private static bool Split(string text, out string prefix, out long number, out string suffix)
		{
			int end = text.Length;
			while (end > 0 && !char.IsDigit(text[end - 1]))
				end--;
			int start = end;
			while (start > 0 && char.IsDigit(text[start - 1]))
				start--;
			prefix = text.Substring(0, start);
			suffix = text.Substring(end);
			number = 0;
			return end > start && end - start <= 18
				&& long.TryParse(text.Substring(start, end - start), NumberStyles.None, CultureInfo.InvariantCulture, out number);
		}

		/// <summary>Sorted numbers, runs of consecutive ones as "first-last", joined by ','.</summary>
		private static void AppendRanges(StringBuilder result, List<long> numbers)
		{
			numbers.Sort();
			for (int i = 0; i < numbers.Count; )
			{
				int j = i;
				while (j + 1 < numbers.Count && numbers[j + 1] == numbers[j] + 1)
					j++;
				if (i > 0)
					result.Append(',');
				result.Append(numbers[i].ToString(CultureInfo.InvariantCulture));
				if (j > i)
					result.Append('-').Append(numbers[j].ToString(CultureInfo.InvariantCulture));
				i = j + 1;
			}
		}
	}
}
