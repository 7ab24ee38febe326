using System;

namespace GaltaVan.Util
{
	/// <summary>A physical quantity ("Time", "mass") with its <see cref="Util.Unit"/>; Empty has neither.</summary>
	[Serializable]
	public struct QuantifiedUnit
	{
		public static readonly QuantifiedUnit Empty = new QuantifiedUnit();

		private readonly string m_quantity;
		private readonly Unit m_unit;

		/// <summary>The quantity and the unit's text (read by <see cref="Util.Unit.Create(string)"/>; null for none).</summary>
		public QuantifiedUnit(string quantity, string unit)
		{
			m_quantity = quantity;
			m_unit = Unit.Create(unit);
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
