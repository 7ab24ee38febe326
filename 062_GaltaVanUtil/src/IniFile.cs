using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GaltaVan.Util
{
	/// <summary>
	/// A settings file of "[section]" headers and "key=value" lines (';' or '#' starts a comment line);
	/// section and key names are matched without regard to case. It is read whole when opened.
	/// </summary>
	public class IniFile
	{
		/// <summary>How the file is opened; the names of one mode share its value.</summary>
		public enum Permissions
		{
			ReadOnly = 0, Read = ReadOnly, READ = ReadOnly, READONLY = ReadOnly, READ_ONLY = ReadOnly,
			ReadWrite = 1
		}

		/// <summary>The unit a time is wanted in. A value may be written as seconds, as "h:m:s", or with a unit (s, min, h, d).</summary>
		public enum TimeUnits
		{
			Seconds = 0, seconds = Seconds, SECONDS = Seconds, s = Seconds, S = Seconds, sec = Seconds, second = Seconds,
			/// <summary>Hours, minutes and seconds ("1:30:00"), given back as seconds.</summary>
			HMS = 1
		}

		private readonly Dictionary<string, List<KeyValuePair<string, string>>> sections =
			new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.OrdinalIgnoreCase);
		private List<KeyValuePair<string, string>> enumerated;
		private int enumerationIndex;

		/// <summary>Reads the file; a missing file throws FileNotFoundException.</summary>
		public IniFile(string path, Permissions permissions)
		{
			using (StreamReader reader = new StreamReader(path))
				Read(reader);
		}

		public IniFile(Stream stream)
		{
			Read(new StreamReader(stream));
		}

		private void Read(TextReader reader)
		{
			List<KeyValuePair<string, string>> section = null;
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line[0] == ';' || line[0] == '#')
					continue;
				if (line[0] == '[' && line.EndsWith("]", StringComparison.Ordinal))
				{
					string name = line.Substring(1, line.Length - 2).Trim();
					if (!sections.TryGetValue(name, out section))
						sections[name] = section = new List<KeyValuePair<string, string>>();
					continue;
				}
				int equals = line.IndexOf('=');
				if (section != null && equals > 0)
					section.Add(new KeyValuePair<string, string>(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim()));
			}
		}

		/// <summary>The value, or null when the section or key is missing.</summary>
		public string ReadString(string section, string key)
		{
			List<KeyValuePair<string, string>> entries;
			if (!sections.TryGetValue(section, out entries))
				return null;
			foreach (KeyValuePair<string, string> entry in entries)
				if (string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
					return entry.Value;
			return null;
		}

		public int? ReadInt(string section, string key)
		{
			string value = ReadString(section, key);
			return value == null ? (int?)null : int.Parse(value, CultureInfo.InvariantCulture);
		}

		/// <summary>The time under the key in seconds, or null when missing; see <see cref="TimeUnits"/>.</summary>
		public double? ReadDoubleAndConvert(string section, string key, TimeUnits unit)
		{
			string value = ReadString(section, key);
			if (string.IsNullOrEmpty(value))
				return null;
			if (value.IndexOf(':') >= 0)
			{
				double seconds = 0;
				foreach (string part in value.Split(':'))
					seconds = seconds * 60 + double.Parse(part, CultureInfo.InvariantCulture);
				return seconds;
			}
			int end = 0;
			while (end < value.Length && (char.IsDigit(value[end]) || "+-.eE".IndexOf(value[end]) >= 0))
				end++;
			double number = double.Parse(value.Substring(0, end), CultureInfo.InvariantCulture);
			switch (value.Substring(end).Trim().ToLowerInvariant())
			{
				case "": case "s": case "sec": return number;
				case "min": case "m": return number * 60;
				case "h": return number * 3600;
				case "d": return number * 86400;
				default: throw new FormatException("Unknown time unit in '" + value + "'");
			}
		}

		/// <summary>The number of keys in the section (0 when missing).</summary>
		public int KeyCount(string section)
		{
			List<KeyValuePair<string, string>> entries;
			return sections.TryGetValue(section, out entries) ? entries.Count : 0;
		}

		/// <summary>The first key and value of the section; false when it has none.</summary>
		public bool GetFirstKeyValuePair(string section, ref string key, ref string value)
		{
			if (!sections.TryGetValue(section, out enumerated))
				enumerated = new List<KeyValuePair<string, string>>();
			enumerationIndex = 0;
			return GetNextKeyValuePair(ref key, ref value);
		}

		/// <summary>The next key and value of the section that GetFirstKeyValuePair began; false after the last.</summary>
		public bool GetNextKeyValuePair(ref string key, ref string value)
		{
			if (enumerated == null || enumerationIndex >= enumerated.Count)
				return false;
			key = enumerated[enumerationIndex].Key;
			value = enumerated[enumerationIndex].Value;
			enumerationIndex++;
			return true;
		}
	}
}
