using System;
using System.Globalization;
using System.Text;

namespace GaltaVan.Util
{
	/// <summary>
	/// Number formatting and parsing. Besides the .NET custom formats, DoubleToString reads:
	/// a duration ("##h ##m ##s", "#d #h #m #s": days, hours, minutes and seconds, leading zero parts left out);
	/// a trailing "p" (or " p"): the value shown with the SI prefix that suits it ("1.5 m"), or "p" and a unit
	/// symbol ("00000. pW": "123.57 µW");
	/// a "p", a prefix character and "_" at the end ("0.000pm_"): the value in that prefix, without its symbol;
	/// a trailing "e": scientific notation with as many significant digits as the format has 0 and #;
	/// a trailing "." after 0 and # only ("000###."): that many significant digits, of which the 0s are kept
	/// as trailing zeros; a "*" is dropped.
	/// </summary>
	public static class NumberConvert
	{
		private static CultureInfo s_secondaryCulture = CultureInfo.InvariantCulture;

		/// <summary>The culture that parsing tries after the current one.</summary>
		public static void SetSecondaryCulture(CultureInfo culture)
		{
			s_secondaryCulture = culture ?? CultureInfo.InvariantCulture;
		}

		public static string DoubleToString(double value)
		{
			return value.ToString("G", CultureInfo.CurrentCulture);
		}

		public static string DoubleToString(double value, string format)
		{
			return DoubleToString(value, format, (Unit)null);
		}

		public static void DoubleToString(double value, string format, StringBuilder destination)
		{
			destination.Append(DoubleToString(value, format, (Unit)null));
		}

		/// <summary>The value in <paramref name="format"/>; a prefix format takes no prefix for a unit that takes none.</summary>
		public static string DoubleToString(double value, string format, Unit unit)
		{
			if (string.IsNullOrEmpty(format))
				return DoubleToString(value);
			if (double.IsNaN(value) || double.IsInfinity(value))
				return value.ToString(CultureInfo.CurrentCulture);
			format = format.Replace("*", "");
			if (IsDuration(format))
				return FormatDuration(value, format);
			// A space or a hard space (\u001D) before the prefix or unit is kept between them and the number.
			if (format.EndsWith("\u001D", StringComparison.Ordinal))
				return DoubleToString(value, format.TrimEnd('\u001D'), unit) + "\u001D";
			if (format.EndsWith("p", StringComparison.Ordinal))
			{
				string numberFormat = format.Substring(0, format.Length - 1);
				string space = numberFormat.Substring(numberFormat.TrimEnd(' ', '\u001D').Length);
				Prefix prefix = Prefix.CalcPrefix(value, unit);
				string number = DoubleToString(value * prefix.Multiplier, numberFormat.TrimEnd(' ', '\u001D'), (Unit)null);
				return number + space + Prefix.GetStr(prefix);
			}
			int p = format.LastIndexOf('p');
			if (p > 0 && p < format.Length - 1 && Prefix.FromChar(format[p + 1]) == Prefix.ERROR && OnlyDigits(format.Substring(0, p).Replace(".", "").TrimEnd(' ')))
				return DoubleToString(value, format.Substring(0, p + 1), unit) + format.Substring(p + 1);
			if (format.Length > 2 && format.EndsWith("_", StringComparison.Ordinal) && format[format.Length - 3] == 'p')
				return DoubleToString(value * Prefix.FromChar(format[format.Length - 2]).Multiplier, format.Substring(0, format.Length - 3), (Unit)null);
			if (IsScientific(format))
				return value.ToString("E" + Math.Max(0, CountDigits(format) - 1), CultureInfo.CurrentCulture);
			if (format.EndsWith(".", StringComparison.Ordinal) && OnlyDigits(format.Substring(0, format.Length - 1)))
				return FormatSignificant(value, format);
			return value.ToString(format, CultureInfo.CurrentCulture);
		}

		/// <summary>As <see cref="DoubleToString(double, string, Unit)"/>, with the value shown in <paramref name="prefix"/> when it is valid.</summary>
		public static string DoubleToStringUI(double value, string format, Unit unit, Prefix prefix)
		{
			if (!prefix.Valid)
				return DoubleToString(value, format, unit);
			if (format != null && format.EndsWith("p", StringComparison.Ordinal))
				format = format.Substring(0, format.Length - 1).TrimEnd(' ');
			return DoubleToString(value * prefix.Multiplier, format, (Unit)null) + Prefix.GetStr(prefix);
		}

		/// <summary>
		/// As <see cref="DoubleToStringUI"/>, the value first rounded to at most maxPrecision significant
		/// digits.
		/// </summary>
		public static string DoubleToString(double value, string format, Unit unit, Prefix prefix, int maxPrecision)
		{
			if (maxPrecision < 15 && value != 0 && !double.IsNaN(value) && !double.IsInfinity(value))
			{
				double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) + 1 - Math.Max(1, maxPrecision));
				value = Math.Round(value / scale) * scale;
			}
			return DoubleToStringUI(value, format, unit, prefix);
		}

		/// <summary>The value in <paramref name="format"/>, first rounded to at most maxPrecision significant digits.</summary>
		public static string DoubleToString(double value, string format, int maxPrecision)
		{
			return DoubleToString(value, format, null, Prefix.UNDEFINED, maxPrecision);
		}

		/// <summary>The value in a .NET number format or the scientific "e" format, in the given culture (the invariant one for text that is stored).</summary>
		public static string DoubleToString(double value, string format, IFormatProvider provider)
		{
			if (format != null && IsScientific(format))
				return value.ToString("E" + Math.Max(0, CountDigits(format) - 1), provider);
			return value.ToString(format, provider);
		}

		/// <summary>Appends the value in the invariant culture, exactly enough to be read back.</summary>
		public static void AppendDouble(StringBuilder destination, double value)
		{
			destination.Append(value.ToString("R", CultureInfo.InvariantCulture));
		}

		/// <summary>Appends the value in the invariant culture: precision decimals with fixedDecimals, else precision significant digits.</summary>
		public static void AppendDouble(StringBuilder destination, double value, int precision, bool fixedDecimals)
		{
			destination.Append(value.ToString((fixedDecimals ? "F" : "G") + precision, CultureInfo.InvariantCulture));
		}

		private static bool OnlyDigits(string s)
		{
			if (s.Length == 0)
				return false;
			foreach (char c in s)
				if (c != '0' && c != '#')
					return false;
			return true;
		}

		/// <summary>0s and #s, with or without a decimal point ("00000e", "0.000e"), then "e".</summary>
		private static bool IsScientific(string format)
		{
			return format.EndsWith("e", StringComparison.Ordinal) && OnlyDigits(format.Substring(0, format.Length - 1).Replace(".", ""));
		}

		private static int CountDigits(string s)
		{
			int n = 0;
			foreach (char c in s)
				if (c == '0' || c == '#')
					n++;
			return n;
		}

		private static string FormatSignificant(double value, string format)
		{
			int digits = CountDigits(format);
			int kept = format.IndexOf('#') < 0 ? digits : format.IndexOf('#');
			if (value == 0)
				return 0.0.ToString("F" + Math.Max(0, kept - 1), CultureInfo.CurrentCulture);
			int magnitude = (int)Math.Floor(Math.Log10(Math.Abs(value)));
			int decimals = Math.Max(0, digits - 1 - magnitude);
			int keptDecimals = Math.Max(0, kept - 1 - magnitude);
			double rounded = Math.Round(value, Math.Min(decimals, 15));
			string pattern = "0" + (decimals > 0 ? "." + new string('0', keptDecimals) + new string('#', decimals - keptDecimals) : "");
			return rounded.ToString(pattern, CultureInfo.CurrentCulture);
		}

		private static bool IsDuration(string format)
		{
			return format.IndexOf('#') >= 0 && (format.IndexOf('h') >= 0 || format.IndexOf('s') >= 0);
		}

		/// <summary>Each run of # or 0 followed by d, h, m or s (spaces between allowed) takes that part of the duration;
		/// after the first part shown, a part has at least as many digits as its run.</summary>
		private static string FormatDuration(double seconds, string format)
		{
			bool negative = seconds < 0;
			long total = (long)Math.Round(Math.Abs(seconds));
			bool hasDays = format.IndexOf('d') >= 0, hasHours = format.IndexOf('h') >= 0, hasMinutes = format.IndexOf('m') >= 0;
			long days = hasDays ? total / 86400 : 0;
			long hours = hasHours ? (total - days * 86400) / 3600 : 0;
			long minutes = hasMinutes ? (total - days * 86400 - hours * 3600) / 60 : 0;
			long secs = total - days * 86400 - hours * 3600 - minutes * 60;
			StringBuilder result = new StringBuilder();
			bool started = false;
			int i = 0;
			while (i < format.Length)
			{
				if (format[i] != '#' && format[i] != '0')
				{
					if (started)
						result.Append(format[i]);
					i++;
					continue;
				}
				int j = i;
				while (j < format.Length && (format[j] == '#' || format[j] == '0'))
					j++;
				int k = j;
				while (k < format.Length && format[k] == ' ')
					k++;
				char part = k < format.Length ? format[k] : 's';
				long number = part == 'd' ? days : part == 'h' ? hours : part == 'm' ? minutes : secs;
				bool last = format.IndexOfAny(new[] { '#', '0' }, k) < 0;
				if (number != 0 || started || last)
				{
					result.Append(number.ToString(started ? new string('0', j - i) : "0", CultureInfo.InvariantCulture));
					result.Append(format, j, Math.Min(k + 1, format.Length) - j);
					started = true;
				}
				i = Math.Min(k + 1, format.Length);
			}
			return (negative ? "-" : "") + result.ToString().TrimEnd(' ');
		}

		/// <summary>
		/// Reads text as <see cref="DoubleToString(double, string, Unit)"/> writes it: a number, then
		/// optionally an SI prefix (for a unit that takes one) and the unit's symbol ("5.2 mg" for grams
		/// is 0.0052). A number without a prefix is multiplied by <paramref name="defaultMultiplier"/>.
		/// The number is read in the current culture, else in the secondary one; <paramref name="result"/>
		/// is left undefined when neither reads it.
		/// </summary>
		public static void StringToDouble(string text, int defaultMultiplier, ExtDouble result, Unit unit)
		{
			result.setUndefined();
			if (text == null)
				return;
			string number = text.Trim();
			string symbol = unit == null ? "" : unit.GetSymbolString(false);
			if (symbol.Length > 0 && number.EndsWith(symbol, StringComparison.Ordinal))
				number = number.Substring(0, number.Length - symbol.Length).TrimEnd();
			double multiplier = defaultMultiplier;
			if (number.Length > 1 && (unit == null || unit.AcceptsPrefix))
			{
				Prefix prefix = Prefix.FromChar(number[number.Length - 1]);
				if (prefix.Valid && prefix.Exponent != 0)
				{
					multiplier = Math.Pow(10, prefix.Exponent);
					number = number.Substring(0, number.Length - 1).TrimEnd();
				}
			}
			double value;
			if (double.TryParse(number, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
				|| double.TryParse(number, NumberStyles.Float, s_secondaryCulture, out value))
				result.setDouble(value * multiplier);
		}

		/// <summary>Reads the number that starts at <paramref name="start"/> (invariant form: digits, sign, '.', exponent).</summary>
		public static double FastStringToDouble(string text, int start)
		{
			int end = NumberEnd(i => i < text.Length ? text[i] : '\0', start);
			return double.Parse(text.Substring(start, end - start), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		/// <summary>Reads the number at the start of the first <paramref name="end"/> characters of the text ("150%" gives 150); <paramref name="end"/> is moved to the number's end.
		/// Where no number starts the text (an empty text), NaN, and <paramref name="end"/> is 0.</summary>
		public static double FastStringToDouble(string text, ref int end)
		{
			int limit = end;
			end = NumberEnd(i => i < limit && i < text.Length ? text[i] : '\0', 0);
			double value;
			if (double.TryParse(text.Substring(0, end), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
				return value;
			end = 0;
			return double.NaN;
		}

		/// <summary>As <see cref="FastStringToDouble(string, ref int)"/>, on ASCII bytes.</summary>
		public static double FastStringToDouble(byte[] text, ref int position)
		{
			int end = NumberEnd(i => i < text.Length ? (char)text[i] : '\0', position);
			double value = double.Parse(Encoding.ASCII.GetString(text, position, end - position), NumberStyles.Float, CultureInfo.InvariantCulture);
			position = end;
			return value;
		}

		private static int NumberEnd(Func<int, char> at, int i)
		{
			if (at(i) == '-' || at(i) == '+')
				i++;
			while (char.IsDigit(at(i)) || at(i) == '.')
				i++;
			if ((at(i) == 'e' || at(i) == 'E') && (char.IsDigit(at(i + 1)) || ((at(i + 1) == '-' || at(i + 1) == '+') && char.IsDigit(at(i + 2)))))
			{
				i += 2;
				while (char.IsDigit(at(i)))
					i++;
			}
			return i;
		}
	}
}
