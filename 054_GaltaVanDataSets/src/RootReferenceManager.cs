using System;
using System.Collections;

namespace GaltaVan.DataSets
{
	/// <summary>
	/// Class responsible for handling RootReferences (there can be only one per file).
	/// </summary>
	public sealed class RootReferenceManager
	{
		/// <summary>
		/// An event that is raised whenever a registered root reference is replaced.
		/// </summary>
		public static RootReferenceChangedEventHandlerCollection RootReferencesChanged 
		{
			get
			{
				return rootReferenceChanged.Collection;
			}
		}

		#region Private Constructor
		/// <summary>
		/// Private constructor, to prevent instantiation.
		/// </summary>
		private RootReferenceManager()
		{
		}
		#endregion
		#region FlushRootReferences
		/// <summary>
		/// Removes RootReference instances that are no longer alive.
		/// </summary>
		/// <remarks>
		/// This method must be called from a thread-safe context.
		/// </remarks>
		private static void FlushRootReferences() 
		{
			// Walks backwards so RemoveAt does not shift entries that are still to be visited.
			int i = rootReferences.Count;
			while (--i >= 0) 
			{
				WeakReference weakRef = (WeakReference) rootReferences[i];
				if (weakRef.Target == null) 
					rootReferences.RemoveAt(i);
			}
		}
		#endregion

		public static object SyncRoot
		{
			get	{ return syncRoot; }
		}

		public static void AddRootReference(RootReference rootReference)
		{
			lock (syncRoot) {
				// Dead entries are purged on each add, which keeps the list from growing with
				// collected references.
				FlushRootReferences();
				// Held weakly so that registration alone does not keep a root reference alive.
				rootReferences.Add(new WeakReference(rootReference));
			}
		}

		public static RootReference[] GetRootReferences()
		{
			lock (syncRoot) {
				FlushRootReferences();
				ArrayList result = new ArrayList();

				// A target can still be collected after the flush, so each one is checked again
				// for null.
				foreach (WeakReference weakRef in rootReferences) {
					RootReference rootReference = weakRef.Target as RootReference;
					if (rootReference != null)
						result.Add(rootReference);
				}
				return (RootReference[])result.ToArray(typeof(RootReference));
			}

		}	
		public static void OnRootReferencesChanged(RootReference newRootReference, RootReference originalRootReference)
		{
			lock (syncRoot) {
				bool originalWasRemoved = false;
				int i = rootReferences.Count;
				while (--i >= 0) 
				{
					RootReference rootReference = ((WeakReference) rootReferences[i]).Target as RootReference;
					// Matches by reference identity and removes only the first match found from
					// the end.
					if (rootReference == originalRootReference) {
						rootReferences.RemoveAt(i);
						originalWasRemoved = true;
						break;						
					}
				}
				// Throws before anything is added or raised, leaving the list unchanged for an
				// unknown original.
				if (!originalWasRemoved)
					throw new ArgumentException("The supplied originalRootReference does not exist in this RootReferenceManager");
				rootReferences.Add(new WeakReference(newRootReference));
				// Handlers run while syncRoot is held, so a handler that waits on another thread
				// taking this lock can deadlock.
				rootReferenceChanged.Invoke(null, new RootReferenceChangedEventArgs(newRootReference, originalRootReference));
			}
		}

		
		/// <summary>
		/// An arraylist with the registered root references.
		/// </summary>
		private static ArrayList rootReferences = new ArrayList();
		
		/// <summary>
		/// The synchronization object used by all static locking methods in this class.
		/// </summary>
		private static object syncRoot = new object();	
		private static RootReferenceChangedEventDispatcher rootReferenceChanged = new RootReferenceChangedEventDispatcher();
	}


	/// <summary>
	/// Provides data to the RootReferencesChanged event in RootReferenceManager.
	/// </summary>
	public class RootReferenceChangedEventArgs : EventArgs
	{
		private RootReference originalRootReference;
		private RootReference newRootReference;

		public RootReferenceChangedEventArgs(RootReference newRootReference, RootReference originalRootReference)
		{
			this.originalRootReference = originalRootReference;
			this.newRootReference = newRootReference;
		}

		public RootReference OriginalRootReference 
		{
			get { return originalRootReference; }
		}

		public RootReference NewRootReference 
		{
			get { return newRootReference; }
		}
	}

}
