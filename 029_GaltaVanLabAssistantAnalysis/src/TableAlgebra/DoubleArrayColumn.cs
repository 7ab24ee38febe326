using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Analysis.TableAlgebra
{
	/// <summary>
	/// Column backed by private copies of the given arrays, so the caller may reuse them
	/// afterwards.
	/// </summary>
	public class DoubleArrayColumn : IColumn
	{
		private readonly double[] m_valueArray;
		private readonly bool[] m_connectWithNextArray;

		public DoubleArrayColumn(double[] valueArray, bool[] connectWithNextArray)
		{
			m_valueArray = (double[])valueArray.Clone();
			// Connection flags are optional, but when given they must match the value count one to
			// one.
			if (connectWithNextArray != null)
			{
				if (connectWithNextArray.Length != valueArray.Length)
				{
					throw new ArgumentException();
				}
				m_connectWithNextArray = (bool[])connectWithNextArray.Clone();
			}
		}

		#region IColumn Members

		public int Count
		{
			get { return m_valueArray.Length; }
		}

		/// <summary>
		/// Reports every row as connected if the column was built without connection flags, as
		/// CachedColumn does with no connection array.
		/// </summary>
		public R1Eval this[int index]
		{
			get { return new R1Eval(m_valueArray[index], m_connectWithNextArray == null || m_connectWithNextArray[index]); }
		}
		#endregion
	}
}
