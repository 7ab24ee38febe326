namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.MultiCal.Configurator
{
    using System;

	/// <summary>
	/// Represents a MiniCals hardwareId.
	/// </summary>
    [Serializable]
	public struct MiniCalHardwareId
	{
		/// <summary>
		/// The default struct has both fields zero, which HasValue treats as having no value.
		/// </summary>
		private readonly int m_unitSN;
		private readonly int m_AD;

		/// <summary>
		/// Scepifies a MiniCals hardwareId.
		/// </summary>
		/// <param name="unitSN">The unit serial number</param>
		/// <param name="AD">The AD number</param>
		public MiniCalHardwareId(int unitSN, int AD)
		{
			// Both parts must be at least 1, so a constructed id always has a value and cannot
			// match the default.
			if (unitSN <= 0)
				throw new ArgumentException("unitSN must be greater than 0", nameof(unitSN));

			if (AD <= 0)
				throw new ArgumentException("AD must be greater or equal to 1", nameof(AD));
			m_unitSN = unitSN;
			m_AD = AD;
		}
        /// <summary>
        /// Gets a value indicating whether the struct contains an 
        /// initialized value.
        /// </summary>
        public bool HasValue
        {
            get { return m_AD > 0; }
        }
		/// <summary>
		/// Gets the hardware AD number.
		/// </summary>
        public int? AD
        {
            get
            {
                if (!HasValue) return null;
                return m_AD;
            }
        }
        /// <summary>
        /// Gets the hardware serial number.
        /// </summary>
        public int? UnitSN
        {
            get
            {
                if (!HasValue) return null;
                return m_unitSN;
            }
        }
		/// <summary>
		/// Checks whether an instance of this type is equal to another instance of this type.
		/// </summary>
		/// <param name="obj">Object to compare to</param>
		/// <returns>True if equal, false if not.</returns>
		public override bool Equals(object obj)
		{
			if (obj == null || obj.GetType() != GetType()) return false;

			MiniCalHardwareId other = (MiniCalHardwareId) obj;
			return ((other.m_AD == m_AD) &&
				(other.m_unitSN == m_unitSN));
		}
        /// <summary>
        /// Gets the hash code of this object.
        /// </summary>
        /// <returns>The hash code for this object.</returns>
        public override int GetHashCode()
        {
            // Example: unitSN 3 and AD 2 hash to 2 + 3 * 2344 = 7034; large serial numbers wrap
            // around without error.
            return m_AD + (m_unitSN * 2344);
        }
    }
}
