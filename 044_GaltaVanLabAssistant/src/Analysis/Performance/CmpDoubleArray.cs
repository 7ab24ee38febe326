namespace GaltaVan.LabAssistant.Analysis.Performance
{
	/// <summary> Class for comparing arrays of doubles. </summary>
	public class CmpDoubleArray
	{
		/// <summary> The array represented by this object/"table-entry". </summary>
		private double[] m_array;
		
		/// <summary> Constructor that takes an arbitrary number of doubles. </summary>
		public CmpDoubleArray(double[] array)
		{
			// The array is cloned so later changes by the caller cannot alter this key's equality
			// or hash once it sits in a table.
			m_array = (double[]) array.Clone();
		}
		/// <summary> Constructor that takes 1 doubles. </summary>
		public CmpDoubleArray(double val1)
		{
			m_array = new double[] { val1 };
		}
		/// <summary> Constructor that takes 2 doubles. </summary>
		public CmpDoubleArray(double val1, double val2)
		{
			m_array = new double[] { val1, val2 };
		}
		/// <summary> Constructor that takes 3 doubles. </summary>
		public CmpDoubleArray(double val1, double val2, double val3)
		{
			m_array = new double[] { val1, val2, val3 };
		}
		
		/// <summary>
		/// Are the two arrays equal.
		/// Used by hashtable.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (obj == null || obj.GetType() != GetType())
				return false;
			CmpDoubleArray other = (CmpDoubleArray) obj;
			double[] otherArray = other.m_array;
			// Arrays of different length are never equal, even if one is a prefix of the other.
			if (otherArray.Length != m_array.Length)
				return false;
			for (int i = 0; i < m_array.Length; ++i)
				if (m_array[i] != otherArray[i])
					return false;
			return true;
		}
		
		/// <summary> Return a hashcode by combining the hashcodes of the doubles in the arrays. </summary>
		/// <remarks> Used by hashtable. </remarks>
		public override int GetHashCode()
		{
			// Combine the hashcodes of all the doubles.
			int code = 0;
			for (int i = 0; i < m_array.Length; ++i)
				code += (i + 1) * m_array[i].GetHashCode(); // lag koefficienten (i+1).
			return code;
		}
	}
}
