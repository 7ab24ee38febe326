/*
 * Maps long keys to int values over a non-generic Hashtable, boxing both.
 */
#region Using

using System;
using System.Collections;

#endregion

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	public class LongToIntHashtable2
	{
		#region Fields

		Hashtable hash = new Hashtable();

		#endregion

		#region Properties

		/// <summary>
		/// Absent keys read as -1, so a stored -1 looks like a missing key.
		/// </summary>
		public int this[long key]
		{
			get
			{
				Object obj = hash[key];
				if (obj == null)
					return -1;
				return (int)obj;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Hashtable.Add throws ArgumentException on a duplicate key.
		/// </summary>
		public void Add(long key, int val)
		{
			hash.Add(key, val);
		}

		public void Remove(long key)
		{
			hash.Remove(key);
		}

		#endregion
	}
}
