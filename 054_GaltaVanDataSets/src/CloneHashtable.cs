/*
 * Keeps one table per thread that maps a source Value to the Value created for it.
 * createValueHashtable installs a new table for the calling thread, replacing any earlier one, and
 * removeValueHashtable clears it.
 */
using System;
using System.Collections;
using GaltaVan.Util;

namespace GaltaVan.DataSets
{
	public class CloneHashtable
	{
		#region ValueHashtable
		protected internal class ValueHashtable
		{
			private Hashtable hashtable = new Hashtable();

			internal ValueHashtable()
			{}

			/// <summary>
			/// Keys are compared with Hashtable's equality on Value. Getting a key that is absent
			/// returns null.
			/// </summary>
			public Value this[Value sourceValue]
			{
				get	{ return (Value)hashtable[sourceValue]; }
				set	{       hashtable[sourceValue] = value; }
			}
		}		
		#endregion

		#region valueHashtablePerThread
		/// <summary>
		/// ThreadStatic gives each thread its own field, so getValueHashtable returns null on any
		/// thread that has not called createValueHashtable.
		/// </summary>
		[ThreadStatic]
		private static ValueHashtable valueHashtableByThread;
		#endregion

		#region Managing hashtables
		internal static ValueHashtable getValueHashtable()
		{
			return valueHashtableByThread;
		}

		internal static ValueHashtable createValueHashtable()
		{
			ValueHashtable ht = new ValueHashtable();
			valueHashtableByThread = ht;
			return ht;
		}

		internal static void removeValueHashtable()
		{
			valueHashtableByThread = null;
		}
		#endregion
	}
}
