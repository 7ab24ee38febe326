/*
 * Records which objects have already been seen so a caller can detect a repeat, and pools these
 * recorders for reuse. A RecursionCapper keeps flagged objects in a small array searched linearly,
 * then moves to a Hashtable once the array fills; Clear empties it again. RecursionCapperPool
 * hands out cappers from a LossyPool and clears each one as it is returned, so cappers should be
 * given back through the pool.
 */
using System.Collections;
using GaltaVan.Util;
namespace GaltaVan.DataSets
{
	internal class RecursionCapper
	{
		/// <summary>
		/// With 20 objects flagged, the next Flag call builds the hashtable; from then on lookups
		/// use the table.
		/// </summary>
		const int ArrayLength=20;
		private object[] flaggedObjs;
		private int nObjs;
		private Hashtable hashtable=null;
		internal RecursionCapper()
		{
			this.flaggedObjs=new object[ArrayLength];
		}
		internal void Clear()
		{
			// In hashtable mode nObjs can exceed the array length, so the whole array is wiped
			// rather than the first nObjs slots.
			if(this.hashtable!=null)
			{
				this.hashtable=null;
				for(int i=0;i<this.flaggedObjs.Length;i++)
				{
					this.flaggedObjs[i]=null;
				}
			}
			else
			{
				for(int i=0;i<this.nObjs;i++)
				{
					this.flaggedObjs[i]=null;
				}
			}
			this.nObjs=0;
		}
		internal bool IsFlagged(object obj)
		{
			if(this.hashtable!=null)
			{
				// Each object is stored as its own value, so a non-null lookup means it was
				// flagged.
				return this.hashtable[obj]!=null;
			}
			else
			{
				for(int i=0;i<this.nObjs;i++)
				{
					if(this.flaggedObjs[i]==obj)
					{
						return true;
					}
				}
			}
			return false;
		}
		private void CreateHashtable()
		{
			this.hashtable=new Hashtable();
			for(int i=0;i<this.nObjs;i++)
			{
				this.hashtable.Add(this.flaggedObjs[i],this.flaggedObjs[i]);
			}
		}
		internal bool Flag(object obj)
		{
			// The array is copied into the new table but left in place; nObjs keeps counting past
			// its length.
			if(this.nObjs==this.flaggedObjs.Length)
			{
				CreateHashtable();
			}
			if(this.hashtable!=null)
			{
				if(this.hashtable[obj]!=null)
				{
					// Flag returns false for an object already flagged and true when it is newly
					// added.
					return false;
				}
				this.hashtable.Add(obj,obj);
				this.nObjs++;
			}
			else
			{
				for(int i=0;i<this.nObjs;i++)
				{
					if(this.flaggedObjs[i]==obj)
					{
						return false;
					}
				}
				this.flaggedObjs[this.nObjs++]=obj;
			}
			return true;
		}
	}
	internal class RecursionCapperPool
	{
		private LossyPool pool;
		internal RecursionCapperPool()
		{
			pool=new LossyPool(new CreateObjectHandler(this.CreateExtractBuffer), 10);
		}
		private object CreateExtractBuffer()
		{
			return new RecursionCapper();
		}
		internal RecursionCapper GetRecursionCapper()
		{
			return (RecursionCapper)pool.getObject();
		}
		internal void ReturnRecursionCapper(RecursionCapper recursionCapper)
		{
			// Clearing before pooling means the next capper taken from the pool starts empty.
			recursionCapper.Clear();
			pool.returnObject(recursionCapper);
		}
		internal static RecursionCapper StaticGetRecursionCapper()
		{
			return defaultPool.GetRecursionCapper();
		}
		internal static void StaticReturnRecursionCapper(RecursionCapper recursionCapper)
		{
			defaultPool.ReturnRecursionCapper(recursionCapper);
		}
		private static RecursionCapperPool defaultPool=new RecursionCapperPool();
	}
}
