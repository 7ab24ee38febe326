using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GaltaVan.Util
{
	/// <summary>
	/// A physical unit as a product of symbols raised to integer powers, read from and written as text
	/// such as "W", "mol/s", "J/mol", "mol^-1*g/s" or "1/s" ("1" is the dimensionless unit).
	/// </summary>
	[Serializable]
	public class Unit
	{
		/// <summary>A conversion to a wanted unit: a value in this unit times <see cref="multiplier"/> is the value in <see cref="unit"/>.</summary>
		public class Conversion
		{
			public readonly Unit unit;
			public readonly double multiplier;

			public Conversion(Unit unit, double multiplier)
			{
				this.unit = unit;
				this.multiplier = multiplier;
			}
		}

		public static readonly Unit WATT = Create("W");
		public static readonly Unit JOULE = Create("J");
		public static readonly Unit SECOND = Create("s");
		public static readonly Unit HOUR = Create("h");
		public static readonly Unit VOLT = Create("V");
		public static readonly Unit CELCIUS = Create("\u00b0C");
		public static readonly Unit KELVIN = Create("K");
		public static readonly Unit PERCENT = Create("%");
		public static readonly Unit CUBICMETER = Create("m^3");
		public static readonly Unit BAR = Create("bar");
		public static readonly Unit MOLE = Create("mol");
		public static readonly Unit GRAM = Create("g");

		// Symbols that may carry an SI prefix, and units that are a fixed multiple of another.
		private static readonly string[] PrefixableSymbols = { "W", "J", "s", "V", "A", "g", "l", "L", "mol", "m", "K", "bar", "Pa", "Hz", "M", "Ohm" };
		private static readonly Dictionary<string, KeyValuePair<string, double>> Multiples = new Dictionary<string, KeyValuePair<string, double>>
		{
			{ "h", new KeyValuePair<string, double>("s", 3600) },
			{ "min", new KeyValuePair<string, double>("s", 60) },
			{ "d", new KeyValuePair<string, double>("s", 86400) },
		};
		private const string OffsetSymbol = "\u00b0C";

		// symbol -> power, in the order first written
		private readonly List<KeyValuePair<string, int>> m_factors;

		private Unit(List<KeyValuePair<string, int>> factors)
		{
			m_factors = factors;
		}

		/// <summary>Reads a unit from its text; null for null. A null unit counts as dimensionless in products and quotients.</summary>
		public static Unit Create(string text)
		{
			if (text == null)
				return null;
			List<KeyValuePair<string, int>> factors = new List<KeyValuePair<string, int>>();
			int sign = 1;
			int start = 0;
			for (int i = 0; i <= text.Length; i++)
			{
				if (i < text.Length && text[i] != '*' && text[i] != '/')
					continue;
				AddFactor(factors, text.Substring(start, i - start).Trim(), sign);
				if (i < text.Length)
					sign = text[i] == '/' ? -1 : 1;
				start = i + 1;
			}
			return new Unit(factors);
		}

		public static Unit Create(string text, UnitTransform transform)
		{
			Unit unit = Create(text);
			return unit == null ? null : Combine(unit, new Unit(new List<KeyValuePair<string, int>>()), 1, transform);
		}

		public static implicit operator Unit(string text)
		{
			return Create(text);
		}

		private static void AddFactor(List<KeyValuePair<string, int>> factors, string factor, int sign)
		{
			if (factor.Length == 0 || factor == "1")
				return;
			int power = 1;
			int caret = factor.IndexOf('^');
			if (caret >= 0)
			{
				power = int.Parse(factor.Substring(caret + 1), CultureInfo.InvariantCulture);
				factor = factor.Substring(0, caret).Trim();
			}
			Add(factors, factor, sign * power);
		}

		private static void Add(List<KeyValuePair<string, int>> factors, string symbol, int power)
		{
			int index = factors.FindIndex(f => f.Key == symbol);
			if (index < 0)
			{
				if (power != 0)
					factors.Add(new KeyValuePair<string, int>(symbol, power));
				return;
			}
			int sum = factors[index].Value + power;
			if (sum == 0)
				factors.RemoveAt(index);
			else
				factors[index] = new KeyValuePair<string, int>(symbol, sum);
		}

		/// <summary>False for units shown without an SI prefix: dimensionless, %, °C and hours.</summary>
		public bool AcceptsPrefix
		{
			get { return m_factors.Count > 0 && !Equals(PERCENT) && !Equals(CELCIUS) && !Equals(HOUR); }
		}

		public static Unit MultiplyUnits(Unit a, Unit b)
		{
			return Combine(a, b, 1, UnitTransform.None);
		}

		public static Unit MultiplyUnits(Unit a, Unit b, UnitTransform transform)
		{
			return Combine(a, b, 1, transform);
		}

		public static Unit DivideUnits(Unit a, Unit b)
		{
			return Combine(a, b, -1, UnitTransform.None);
		}

		public static Unit DivideUnits(Unit a, Unit b, UnitTransform transform)
		{
			return Combine(a, b, -1, transform);
		}

		private static Unit Combine(Unit a, Unit b, int sign, UnitTransform transform)
		{
			List<KeyValuePair<string, int>> factors = new List<KeyValuePair<string, int>>();
			if (a != null)
				foreach (KeyValuePair<string, int> f in a.m_factors)
					Add(factors, f.Key, f.Value);
			if (b != null)
				foreach (KeyValuePair<string, int> f in b.m_factors)
					Add(factors, f.Key, sign * f.Value);
			if ((transform & UnitTransform.InvertUnit) != 0)
			{
				for (int i = 0; i < factors.Count; i++)
					factors[i] = new KeyValuePair<string, int>(factors[i].Key, -factors[i].Value);
			}
			if ((transform & UnitTransform.StripNonPositivePowerOffsetUnits) != 0)
			{
				// A negative power of the offset unit is a change per degree: per kelvin.
				int index = factors.FindIndex(f => f.Key == OffsetSymbol);
				if (index >= 0 && factors[index].Value < 0)
				{
					int power = factors[index].Value;
					factors.RemoveAt(index);
					Add(factors, "K", power);
				}
			}
			return new Unit(factors);
		}

		/// <summary>True when this unit is <paramref name="unit"/> times some other unit (W/g is derived from W).</summary>
		public bool DerivedFrom(Unit unit)
		{
			foreach (KeyValuePair<string, int> f in unit.m_factors)
			{
				int index = m_factors.FindIndex(g => g.Key == f.Key);
				if (index < 0 || Math.Sign(m_factors[index].Value) != Math.Sign(f.Value) || Math.Abs(m_factors[index].Value) < Math.Abs(f.Value))
					return false;
			}
			return true;
		}

		/// <summary>
		/// The conversion to the unit written as <paramref name="wanted"/>, where the two differ in SI prefixes
		/// or in multiples of the second (h, min, d); null when they measure different things.
		/// </summary>
		public Conversion WantUnit(string wanted)
		{
			return WantUnit(Create(wanted));
		}

		public Conversion WantUnit(Unit want)
		{
			if (want == null)
				return null;
			// No wanted symbols ("" as the forms' designers give it): the value keeps its own unit.
			if (want.m_factors.Count == 0)
				return new Conversion(this, 1);
			Dictionary<string, int> mine, theirs;
			double scaleMine = Reduce(this, out mine), scaleTheirs = Reduce(want, out theirs);
			if (mine.Count != theirs.Count)
				return null;
			foreach (KeyValuePair<string, int> f in mine)
			{
				int power;
				if (!theirs.TryGetValue(f.Key, out power) || power != f.Value)
					return null;
			}
			return new Conversion(want, scaleMine / scaleTheirs);
		}

		// The unit as base symbols and powers, and the factor from a value in the unit to one in the base symbols.
		private static double Reduce(Unit unit, out Dictionary<string, int> bases)
		{
			bases = new Dictionary<string, int>();
			double scale = 1;
			foreach (KeyValuePair<string, int> f in unit.m_factors)
			{
				string symbol = f.Key;
				double factor = 1;
				KeyValuePair<string, double> multiple;
				if (Multiples.TryGetValue(symbol, out multiple))
				{
					symbol = multiple.Key;
					factor = multiple.Value;
				}
				else if (Array.IndexOf(PrefixableSymbols, symbol) < 0 && symbol.Length > 1)
				{
					Prefix prefix = Prefix.FromChar(symbol[0]);
					if (prefix.Valid && prefix.Exponent != 0 && Array.IndexOf(PrefixableSymbols, symbol.Substring(1)) >= 0)
					{
						symbol = symbol.Substring(1);
						factor = Math.Pow(10, prefix.Exponent);
					}
				}
				scale *= Math.Pow(factor, f.Value);
				int power;
				bases.TryGetValue(symbol, out power);
				bases[symbol] = power + f.Value;
				if (bases[symbol] == 0)
					bases.Remove(symbol);
			}
			return scale;
		}

		/// <summary>The unit as text, as <see cref="Create"/> reads it; a dimensionless unit is "1" if <paramref name="showOne"/>, else empty.</summary>
		public string GetSymbolString(bool showOne)
		{
			return Format(showOne, false);
		}

		/// <summary>As <see cref="GetSymbolString"/>, with powers set as RTF superscripts.</summary>
		public string GetRtfSymbolString(bool showOne)
		{
			return Format(showOne, true);
		}

		private string Format(bool showOne, bool rtf)
		{
			StringBuilder numerator = new StringBuilder();
			StringBuilder denominator = new StringBuilder();
			foreach (KeyValuePair<string, int> f in m_factors)
			{
				StringBuilder sb = f.Value > 0 ? numerator : denominator;
				if (f.Value > 0 && sb.Length > 0)
					sb.Append(rtf ? "\u00b7" : "*");
				if (f.Value < 0)
					sb.Append('/');
				sb.Append(f.Key);
				int power = Math.Abs(f.Value);
				if (power != 1)
					sb.Append(rtf ? "{\\super " + power + "}" : "^" + power);
			}
			if (numerator.Length == 0 && (denominator.Length > 0 || showOne))
				numerator.Append('1');
			return numerator.ToString() + denominator.ToString();
		}

		public override bool Equals(object obj)
		{
			Unit other = obj as Unit;
			if (other == null || other.m_factors.Count != m_factors.Count)
				return false;
			foreach (KeyValuePair<string, int> f in m_factors)
				if (!other.m_factors.Contains(f))
					return false;
			return true;
		}

		public override int GetHashCode()
		{
			int hash = 0;
			foreach (KeyValuePair<string, int> f in m_factors)
				hash ^= f.Key.GetHashCode() * 31 + f.Value;
			return hash;
		}

		public override string ToString()
		{
			return GetSymbolString(true);
		}
	}
}
