using System;

namespace GaltaVan.Util
{
	/// <summary>
	/// An SI prefix (a power of ten in steps of three, yocto to yotta), or UNDEFINED (none chosen),
	/// or ERROR (an unknown prefix character). A value times <see cref="Multiplier"/> is the value
	/// in units of the prefix: 0.005 times the MILLI multiplier is 5.
	/// </summary>
	[Serializable]
	public struct Prefix : IEquatable<Prefix>, IComparable<Prefix>
	{
		private const int MinExponent = -24, MaxExponent = 24;
		private const string Chars = "yzafpn\u00b5m kMGTPEZY";
		private const int StateValid = 1, StateUndefined = 0, StateError = 2;

		public static readonly Prefix UNDEFINED = new Prefix();
		public static readonly Prefix ERROR = new Prefix(0, StateError);
		public static readonly Prefix NONE = new Prefix(0, StateValid);
		public static readonly Prefix NANO = new Prefix(-9, StateValid);
		public static readonly Prefix MICRO = new Prefix(-6, StateValid);
		public static readonly Prefix MILLI = new Prefix(-3, StateValid);

		private readonly int m_exponent;
		private readonly int m_state;

		private Prefix(int exponent, int state)
		{
			m_exponent = exponent;
			m_state = state;
		}

		public bool Valid
		{
			get { return m_state == StateValid; }
		}

		/// <summary>The power of ten: -3 for MILLI.</summary>
		public int Exponent
		{
			get { return m_exponent; }
		}

		/// <summary>10 to the minus exponent (1 for an invalid prefix).</summary>
		public double Multiplier
		{
			get { return Valid ? Math.Pow(10, -m_exponent) : 1.0; }
		}

		/// <summary>The prefix character; a space for NONE and an invalid prefix.</summary>
		public char Char
		{
			get { return Valid ? Chars[(m_exponent - MinExponent) / 3] : ' '; }
		}

		public static bool IsExponentValidPrefix(int exponent)
		{
			return exponent % 3 == 0 && exponent >= MinExponent && exponent <= MaxExponent;
		}

		public static Prefix FromExponent(int exponent)
		{
			return IsExponentValidPrefix(exponent) ? new Prefix(exponent, StateValid) : ERROR;
		}

		/// <summary>The prefix of a character; 'u' is taken for micro, a space for NONE; ERROR if unknown.</summary>
		public static Prefix FromChar(char c)
		{
			if (c == 'u' || c == '\u03bc')
				return MICRO;
			int index = Chars.IndexOf(c);
			return index < 0 ? ERROR : new Prefix(MinExponent + 3 * index, StateValid);
		}

		public static Prefix fromChar(char c) { return FromChar(c); }

		/// <summary>The prefix that brings |value| into [1, 1000); NONE for zero and for values that are not finite.</summary>
		public static Prefix CalcPrefix(double value)
		{
			if (value == 0 || double.IsNaN(value) || double.IsInfinity(value))
				return NONE;
			int exponent = (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3) * 3;
			return new Prefix(Math.Max(MinExponent, Math.Min(MaxExponent, exponent)), StateValid);
		}

		/// <summary>As <see cref="CalcPrefix(double)"/>; NONE for a unit that takes no prefix.</summary>
		public static Prefix CalcPrefix(double value, Unit unit)
		{
			return unit != null && !unit.AcceptsPrefix ? NONE : CalcPrefix(value);
		}

		public static Prefix FromValue(double value)
		{
			return CalcPrefix(value);
		}

		public static double GetMultiplier(Prefix prefix) { return prefix.Multiplier; }
		public static double getMultiplier(Prefix prefix) { return prefix.Multiplier; }
		public static char GetChar(Prefix prefix) { return prefix.Char; }
		public static char getChar(Prefix prefix) { return prefix.Char; }

		/// <summary>The prefix as text: "m", "k", ...; empty for NONE and an invalid prefix.</summary>
		public static string GetStr(Prefix prefix)
		{
			return prefix.Valid && prefix.m_exponent != 0 ? prefix.Char.ToString() : "";
		}

		public static string getStr(Prefix prefix) { return GetStr(prefix); }

		/// <summary>A small integer code: 0 UNDEFINED, 1 ERROR, 2 and up the valid prefixes from yocto.</summary>
		public int ToBitCode()
		{
			return m_state == StateValid ? 2 + (m_exponent - MinExponent) / 3 : m_state == StateError ? 1 : 0;
		}

		public static Prefix FromBitCode(int code)
		{
			if (code == 0)
				return UNDEFINED;
			int exponent = MinExponent + 3 * (code - 2);
			return code >= 2 && exponent <= MaxExponent ? new Prefix(exponent, StateValid) : ERROR;
		}

		/// <summary>The stored form of earlier versions: the exponent, int.MinValue when undefined.</summary>
		public int ToObsoleteInteger()
		{
			return Valid ? m_exponent : int.MinValue;
		}

		public static Prefix FromObsoleteInteger(int value)
		{
			return value == int.MinValue ? UNDEFINED : FromExponent(value);
		}

		public static bool operator ==(Prefix a, Prefix b) { return a.Equals(b); }
		public static bool operator !=(Prefix a, Prefix b) { return !a.Equals(b); }
		public static bool operator >(Prefix a, Prefix b) { return a.CompareTo(b) > 0; }
		public static bool operator <(Prefix a, Prefix b) { return a.CompareTo(b) < 0; }

		public int CompareTo(Prefix other)
		{
			return m_exponent.CompareTo(other.m_exponent);
		}

		public bool Equals(Prefix other)
		{
			return m_state == other.m_state && m_exponent == other.m_exponent;
		}

		public override bool Equals(object obj)
		{
			return obj is Prefix && Equals((Prefix)obj);
		}

		public override int GetHashCode()
		{
			return m_exponent * 4 + m_state;
		}

		public override string ToString()
		{
			return m_state == StateValid ? GetStr(this) : m_state == StateError ? "ERROR" : "UNDEFINED";
		}
	}
}
