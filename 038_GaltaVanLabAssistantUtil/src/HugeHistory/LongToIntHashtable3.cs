/*
 * Keeps the same long-to-int mapping in two tables, LongToIntHashtable and LongToIntHashtable2,
 * and for every Add or Remove it appends an AddAct or RemoveAct to the acts list, which only ever
 * grows.
 */
#region Using

using System.Collections;

#endregion

namespace GaltaVan.LabAssistant.Util.HugeHistory
{
	public class LongToIntHashtable3
	{
		#region Inner classes

		class Act
		{
		}

		class AddAct : Act
		{
			long key;
			int val;

			internal AddAct(long key, int val)
			{
				this.key = key;
				this.val = val;
			}
		}

		class RemoveAct : Act
		{
			long key;

			internal RemoveAct(long key)
			{
				this.key = key;
			}
		}

		#endregion

		#region Fields

		LongToIntHashtable hash = new LongToIntHashtable();
		LongToIntHashtable2 hash2 = new LongToIntHashtable2();

		ArrayList acts = new ArrayList();

		#endregion

		#region Properties

		/// <summary>
		/// Only the first table's answer is returned, with the second table not consulted.
		/// </summary>
		public int this[long key]
		{
			get
			{
				int val = hash[key];
				int val2 = hash[key];
				
				return val;
			}
		}

		#endregion

		#region Methods

		public void Add(long key, int val)
		{
			hash.Add(key, val);
			hash2.Add(key, val);

			acts.Add(new AddAct(key, val));
		}

		/// <summary>
		/// Both tables are read before removal, and the removal is logged even if the key was
		/// absent.
		/// </summary>
		public void Remove(long key)
		{
			int size = acts.Count;
			int val = hash[key];
			int val2 = hash2[key];


			hash.Remove(key);
			hash2.Remove(key);

			acts.Add(new RemoveAct(key));
		}

		#endregion
	}
}
