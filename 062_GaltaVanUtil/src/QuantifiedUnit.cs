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

		public override string ToString()
		{
			return m_quantity + (m_unit == null ? "" : " [" + m_unit.GetSymbolString(true) + "]");
		}
	}
}
