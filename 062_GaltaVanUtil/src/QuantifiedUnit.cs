using System;

namespace GaltaVan.Util
{
	/// <summary>A physical quantity ("Time", "mass") with its <see cref="Util.Unit"/>; Empty has neither.</summary>
	[Serializable]
	public class QuantifiedUnit
	{
		public static readonly QuantifiedUnit Empty = new QuantifiedUnit(null, (Unit)null);

		private readonly string m_quantity;
		private readonly Unit m_unit;

		/// <summary>The quantity and the unit's text (read by <see cref="Util.Unit.Create(string)"/>; null for none).</summary>
		public QuantifiedUnit(string quantity, string unit) : this(quantity, Unit.Create(unit))
		{
		}

		public QuantifiedUnit(string quantity, Unit unit)
		{
			m_quantity = quantity;
			m_unit = unit;
		}

		public string PhysicalQuantity
		{
			get { return m_quantity; }
		}

		public Unit Unit
		{
			get { return m_unit; }
		}

		/// <summary>The unit's symbol text; empty without a unit.</summary>
		public string GetSymbolString(bool showOne)
		{
			return m_unit == null ? "" : m_unit.GetSymbolString(showOne);
		}

		/// <summary>The same quantity in the same unit (a plot's curves share an axis between equal units).</summary>
		public override bool Equals(object obj)
		{
			QuantifiedUnit other = obj as QuantifiedUnit;
			return other != null && m_quantity == other.m_quantity && Equals(m_unit, other.m_unit);
		}

		public override int GetHashCode()
		{
			return (m_quantity ?? "").GetHashCode() ^ (m_unit == null ? 0 : m_unit.GetHashCode());
		}

		public override string ToString()
		{
			return m_quantity + (m_unit == null ? "" : " [" + m_unit.GetSymbolString(true) + "]");
		}
	}
}
