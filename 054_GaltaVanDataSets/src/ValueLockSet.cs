/*
 * Collects Values, each flagged recursive or non-recursive, and locks them all as one group. Lock
 * gives every member one pooled LockContext and a GroupLock bound to the calling thread, and has
 * each Value start its lock into them while GroupLock.StaticSyncRoot is held. It then acquires the
 * group and resolves the context into a single AcquiredLock; an empty set returns null.
 */
namespace GaltaVan.DataSets
{
using System;

using Lock;

public class ValueLockSet : ILockRoot
{
	private class ValueEntry
	{
		internal Value val;
		internal bool recursive;

		internal
		ValueEntry(Value val, bool recursive)
		{
			this.val = val;
			this.recursive = recursive;
		}
	}

	private ValueEntry[] values = new ValueEntry[0];

	public void
	AddNonRecursive(Value val)
	{
		if (val == null)
			throw new ArgumentNullException("val");

		Add(val, false);
	}

	public void
	AddRecursive(Value val)
	{
		if (val == null)
			throw new ArgumentNullException("val");

		Add(val, true);
	}

	public void
	Add(Value val, bool recursive)
	{
		if (val == null)
			throw new ArgumentNullException("val");

		lock (this)
		{
			// Duplicates are not checked. The field is reassigned under lock(this), the same lock
			// that Lock holds while it walks the entries.
			values = GaltaVan.Util.ArrayUtilities.Add(values,
				new ValueEntry(val, recursive));
		}
	}

	AcquiredLock
	Lock(int lockType, bool placeholder, NoArgsHandler placeHeldCallback)
	{
		if(values.Length==0)
			return null;

		LockContext context = LockContextPool.getLockContext();
		GroupLock groupLock;

		using(GroupLock.StaticSyncRoot.Lock())
		{
			groupLock = Value.AllocateGroupLock();
			groupLock.setThread(System.Threading.Thread.CurrentThread);
			context.setGroupLock(lockType, groupLock,this, placeholder,
				placeHeldCallback);
			 
	
			lock(this)
			{ 
				for(int i = 0; i < values.Length; ++i)
				{
					ValueEntry entry = values[i];
					Value val = entry.val;

					if(!placeholder && (lockType & 2)!=0)
					{	
					ClientChannel clientChannel = val.getClientChannel();
					ClientWriteTokenManager writeTokenManager = null;
		
					if(clientChannel != null)
						writeTokenManager =
							clientChannel.getClientWriteTokenManager();
					}
					// Each entry's own recursive flag decides how its Value joins the shared
					// context.
					val.initiateLock(lockType, context, entry.recursive);
				}
			}
				
			groupLock.Acquire();
		}

		return Value.ResolveLockContext(this, lockType, context);
	}

	public AcquiredLock
	Lock(int lockType)
	{
		return Lock(lockType, false, null);
	}

	public bool
	Contains(Value val)
	{
		for(int i=0; i < this.values.Length; ++i)
			if(this.values[i].val == val)
				return true;

		return false;
	}
}
}
