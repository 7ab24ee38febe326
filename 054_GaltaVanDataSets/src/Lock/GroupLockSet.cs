using System;
using System.Threading;
using GaltaVan.Util;
namespace GaltaVan.DataSets.Lock
{
	/// <summary> Stores locks that are relative to each other in a lock group hierarchy.
	/// This is a three-way lock group i.e. there are parents (collections), children
	/// (elements), and groups (friends).
	/// </summary>
	public class GroupLockSet
	{
		/// <summary>
		/// Blockers and blockees are kept apart; each add pairs the new entry with every entry on
		/// the other side owned by another thread.
		/// </summary>
		private MultiSet blockers = new MultiSet(multiSetContext);
		private MultiSet blockees = new MultiSet(multiSetContext);
		
		private static MultiSetContext multiSetContext = new MultiSetContext(true);
		
		/// <summary>
		/// Shared static pools across all GroupLockSet instances, so objects returned here are
		/// reused by other sets.
		/// </summary>
		private static LossyPool singleExclusionAddPool = new LossyPool(new SingleExclusionAddCreator(), 200);
		private static LossyPool multiSetPool = new LossyPool(new MultiSetCreator(), 200);
		private static LossyPool blockeeAddPool = new LossyPool(new BlockeeAddCreator(), 200);
		private static LossyPool blockerAddPool = new LossyPool(new BlockerAddCreator(), 200);
		
		/// <summary>
		/// Link between one blocker and one blockee. Both sides hold a handle to it in their
		/// childAdds, so removing either side can unlink it from the other.
		/// </summary>
		private class SingleExclusionAdd
		{
			internal Handle hExclusionAdd;
			
			internal BlockerAdd blocker;
			internal Handle hBlockerChild;
			
			internal BlockeeAdd blockee;
			internal Handle hBlockeeChild;
		}


		private class SingleExclusionAddCreator:IObjectCreator
		{
			public System.Object newInstance()
			{
				return new SingleExclusionAdd();
			}
		}

		
		private class MultiSetCreator:IObjectCreator
		{
			public System.Object newInstance()
			{
				return new MultiSet(GroupLockSet.multiSetContext);
			}
		}

		public class FullBlock:Handle
		{
			internal GroupLock groupLock;
			internal MultiSet childAdds;
			internal ObjectHandle hLocalAdd;

			protected FullBlock()
			{
			}
		}


		public class BlockerAdd:FullBlock
		{
		}
		
		public class BlockeeAdd:FullBlock
		{
		}


		private class BlockerAddCreator:IObjectCreator
		{
			public System.Object newInstance()
			{
				return new BlockerAdd();
			}
		}
		
		private class BlockeeAddCreator:IObjectCreator
		{
			public System.Object newInstance()
			{
				return new BlockeeAdd();
			}
		}

		public class Creator:IObjectCreator
		{
			public System.Object newInstance()
			{
				return new GroupLockSet();
			}
		}

		public enum LockOwnership
		{
			Pending,
			Owns,
			AssertOwns
		}


		/// <summary>Adds a block. </summary>
		internal BlockeeAdd addBlockee(GroupLock groupLock, Thread acceptThread)
		{
			// The pooled object may hold old fields; groupLock and childAdds are set here, and
			// hLocalAdd is set last, after pairing.
			BlockeeAdd newBlockee = (BlockeeAdd) blockeeAddPool.getObject();
			
			newBlockee.groupLock = groupLock;
			
			newBlockee.childAdds = (MultiSet) multiSetPool.getObject();
			
			ObjectHandle hBlocker = blockers.getFirst();
			while (hBlocker != null)
			{
				BlockerAdd blocker = (BlockerAdd) hBlocker.getObject();
				GroupLock blockerGroup = blocker.groupLock;
				// Don't bind objects in the same thread
				if (blockerGroup.getThread() != acceptThread)
				{
					// Make a group that governs the exclusion behaviour
					Handle hExclusionAdd = GroupLock.AddMutualExclusion(groupLock, blockerGroup);
					
					// Make a token object, that will be forcibly deleted when add is removed
					SingleExclusionAdd newExclusionAdd = (SingleExclusionAdd) singleExclusionAddPool.getObject();
					
					newExclusionAdd.hExclusionAdd = hExclusionAdd;
					
					newExclusionAdd.blockee = newBlockee;
					newExclusionAdd.hBlockeeChild = newBlockee.childAdds.addObject(newExclusionAdd);
					
					newExclusionAdd.blocker = blocker;
					newExclusionAdd.hBlockerChild = blocker.childAdds.addObject(newExclusionAdd);
				}
				
				hBlocker = blockers.getNext(hBlocker);
			}
			
			// --- End of Add Blocker Knowledge
			
			newBlockee.hLocalAdd = blockees.addObject(newBlockee);
			
			return newBlockee;
		}
		
		/// <summary>Adds a block. </summary>
		internal BlockerAdd addBlocker(GroupLock groupLock, Thread acceptThread)
		{
			// Mirror of addBlockee, with the blocker and blockee roles swapped.
			BlockerAdd newBlocker = (BlockerAdd) blockerAddPool.getObject();
			
			newBlocker.groupLock = groupLock;
			
			newBlocker.childAdds = (MultiSet) multiSetPool.getObject();
			
			ObjectHandle hBlockee = blockees.getFirst();
			while (hBlockee != null)
			{
				BlockeeAdd blockee = (BlockeeAdd) hBlockee.getObject();
				GroupLock blockeeGroup = blockee.groupLock;
				// Don't bind objects in the same thread
				if (blockeeGroup.getThread() != acceptThread)
				{
					// Make a group that governs the exclusion behaviour
					Handle hExclusionAdd = GroupLock.AddMutualExclusion(groupLock, blockeeGroup);

					// Make a token object, that will be forcibly deleted when add is removed
					SingleExclusionAdd newExclusionAdd = (SingleExclusionAdd) singleExclusionAddPool.getObject();
					
					newExclusionAdd.hExclusionAdd = hExclusionAdd;
					
					newExclusionAdd.blocker = newBlocker;
					newExclusionAdd.hBlockerChild = newBlocker.childAdds.addObject(newExclusionAdd);
					
					newExclusionAdd.blockee = blockee;
					newExclusionAdd.hBlockeeChild = blockee.childAdds.addObject(newExclusionAdd);
				}
				
				hBlockee = blockees.getNext(hBlockee);
			}
			
			// --- End of Add Blocker Knowledge
			
			newBlocker.hLocalAdd = blockers.addObject(newBlocker);
			
			return newBlocker;
		}
		
		
		/// <summary>
		/// Undoes addBlockee: unlinks every pairing from both sides, removes its exclusion, then
		/// returns all pooled objects. The blockee must not be used afterwards.
		/// </summary>
		internal void  removeBlockee(BlockeeAdd blockee)
		{
			// Destroy the knowledge of the blockee
			blockees.removeObject(blockee.hLocalAdd);
			blockee.hLocalAdd = null;
			
			// Destroy knowledge of the blockers, and exclusion between blockers and blockee
			MultiSet blockeeChildAdds = blockee.childAdds;
			
			ObjectHandle hChildHandle = blockeeChildAdds.getFirst();
			while (hChildHandle != null)
			{
				// The next handle is read first because removing the current link invalidates the
				// current handle.
				ObjectHandle hNextChildHandle = blockeeChildAdds.getNext(hChildHandle);
				
				SingleExclusionAdd childAdd = (SingleExclusionAdd) hChildHandle.getObject();
				
				// Destroy knowledge of the blocker
				childAdd.blockee.childAdds.removeObject(childAdd.hBlockeeChild);
				
				// Destroy knowledge of the blockee
				childAdd.blocker.childAdds.removeObject(childAdd.hBlockerChild);
				
				// Destory exclusion between the two
				GroupLock.RemoveMutualExclusion(childAdd.hExclusionAdd);
				
				singleExclusionAddPool.returnObject(childAdd);
				
				// Next!
				hChildHandle = hNextChildHandle;
			}
			
			// Every link must have been removed from this side's childAdds before the set goes
			// back to the pool.
			if (blockeeChildAdds.getFirst() != null)
				throw new System.InvalidOperationException("childAdds was not empty");
			
			// Destroy the structure in the add
			multiSetPool.returnObject(blockeeChildAdds);
			blockee.childAdds = null;
			
			blockeeAddPool.returnObject(blockee);
		}
		
		/// <summary>
		/// Mirror of removeBlockee, for the blocker side.
		/// </summary>
		internal void  removeBlocker(BlockerAdd blocker)
		{
			// Destroy the knowledge of the blocker
			blockers.removeObject(blocker.hLocalAdd);
			blocker.hLocalAdd = null;
			
			// Destroy knowledge of the blockees, and exclusion between blockers and blocker
			MultiSet blockerChildAdds = blocker.childAdds;
			
			ObjectHandle hChildHandle = blockerChildAdds.getFirst();
			while (hChildHandle != null)
			{
				ObjectHandle hNextChildHandle = blockerChildAdds.getNext(hChildHandle);
				
				SingleExclusionAdd childAdd = (SingleExclusionAdd) hChildHandle.getObject();
				
				// Destroy knowledge of the blocker
				childAdd.blockee.childAdds.removeObject(childAdd.hBlockeeChild);
				
				// Destroy knowledge of the blockee
				childAdd.blocker.childAdds.removeObject(childAdd.hBlockerChild);
				
				// Destory exclusion between the two
				GroupLock.RemoveMutualExclusion(childAdd.hExclusionAdd);
				
				singleExclusionAddPool.returnObject(childAdd);
				
				// Next!
				hChildHandle = hNextChildHandle;
			}
			
			if (blockerChildAdds.getFirst() != null)
				throw new System.InvalidOperationException("childAdds was not empty");
			
			// Destroy the structure in the add
			multiSetPool.returnObject(blockerChildAdds);
			blocker.childAdds = null;
			
			blockerAddPool.returnObject(blocker);
		}


		/// <summary>
		/// A null thread matches entries of any thread. Pending and AssertOwns succeed on the first
		/// match; Owns also needs the group to be locked.
		/// </summary>
		private bool IsBlockerInSet(MultiSet multiSet, Thread thread, LockOwnership lockOwnership)
		{
			for (ObjectHandle item = multiSet.getFirst(); item != null; item = multiSet.getNext(item))
			{
				BlockerAdd blockerAdd = (BlockerAdd)item.getObject();
				GroupLock group = blockerAdd.groupLock;
				if (group.getThread() == thread || thread == null)
				{
					// Ensure that the group is correctly owned, unless this is a don't care call
					switch (lockOwnership)
					{
						case LockOwnership.Pending:
							return true;
						case LockOwnership.Owns:
							if(group.IsLocked)
								return true;
							break;
						case LockOwnership.AssertOwns:
							return true;
					}
				}
			}
			return false;
		}
		
		/// <summary>
		/// Same test as IsBlockerInSet, run over the blockee side.
		/// </summary>
		private bool IsInSet(MultiSet multiSet, Thread thread, LockOwnership lockOwnership)
		{
			for (ObjectHandle item = multiSet.getFirst(); item != null; item = multiSet.getNext(item))
			{
				BlockeeAdd blockeeAdd = (BlockeeAdd)item.getObject();
				GroupLock group = blockeeAdd.groupLock;
				if (group.getThread() == thread || thread == null)
				{
					// Ensure that the group is correctly owned, unless this is a don't care call
					switch (lockOwnership)
					{
						case LockOwnership.Pending:
							return true;
						case LockOwnership.Owns:
							if(group.IsLocked)
								return true;
							break;
						case LockOwnership.AssertOwns:
							return true;
					}
				}
			}
			return false;
		}

		#region Properties


		internal bool HasBlocker(Thread thread, LockOwnership lockOwnership)
		{
			return IsBlockerInSet(blockers, thread, lockOwnership);
		}

		internal bool HasBlockee(Thread thread, LockOwnership lockOwnership)
		{
			return IsInSet(blockees, thread, lockOwnership);
		}

		#endregion


		/// <summary>
		/// True only when neither blockers nor blockees hold entries.
		/// </summary>
		internal bool isEmpty()
		{
			return blockers.isEmpty() && blockees.isEmpty();
		}
	}
}
