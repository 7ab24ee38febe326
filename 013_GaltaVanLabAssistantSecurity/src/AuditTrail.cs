/*
 * Base for audit trail services that push newly added audit entries to subscribers, each with its
 * own filter. A subscriber gets a FilteredAuditEntryEventHandlerCollection that wraps a
 * per-subscriber dispatcher and an acquired RemoteResource. When that resource's acquired state
 * changes, the subscriber is dropped from the shared listener list. Derived classes call
 * OnAuditEntryAdded to fan entries out, and every access to the list is locked on its SyncRoot.
 */
using System;
using System.Collections;

using GaltaVan;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security {
	public abstract class AuditTrail : MarshalByRefObject {
		#region Events
		private ArrayList auditEntryListeners = new ArrayList();

		/// <summary>
		/// Pairs a subscriber's filter with the resource that tracks its lifetime and the
		/// dispatcher its handlers are added to.
		/// </summary>
		private sealed class AuditEntryListener {
			private AuditEntryFilter filter;
			private RemoteResource listenerResource = new RemoteResource();
			private AuditEntryEventDispatcher dispatcher = new AuditEntryEventDispatcher();

			internal AuditEntryListener(AuditEntryFilter filter) {
				this.filter = filter;
			}

			internal AuditEntryFilter Filter {
				get { return filter; }
			}

			internal RemoteResource ListenerResource {
				get { return listenerResource; }
			}

			internal AuditEntryEventDispatcher Dispatcher {
				get { return dispatcher; }
			}
		}

		public virtual FilteredAuditEntryEventHandlerCollection GetAuditEntryAddedCollection(AuditEntryFilter filter) {
			lock(auditEntryListeners.SyncRoot) {
				AuditEntryListener listener = new AuditEntryListener(filter);
				auditEntryListeners.Add(listener);

				// The resource is acquired before the change handler is attached, so any
				// AcquiredChanged raised by this Acquire call does not reach the handler and
				// remove the new listener.
				AcquiredRemoteResource resource = listener.ListenerResource.Acquire();
				listener.ListenerResource.AcquiredChanged +=
					new EventHandler(listenerResource_AcquiredChanged);

				return new FilteredAuditEntryEventHandlerCollection(
					listener.Dispatcher.Collection, resource);
			}
		}

		/// <summary>
		/// Matches listeners by reference identity of their resource and returns null when none
		/// matches.
		/// </summary>
		private AuditEntryListener GetAuditEntryListener(RemoteResource resource) {
			for(int i = 0; i < auditEntryListeners.Count; i++) {
				AuditEntryListener listener = (AuditEntryListener)auditEntryListeners[i];
				if(listener.ListenerResource == resource) return listener;
			}
			return null;
		}

		/// <summary>
		/// Any change of the acquired state removes the listener, whatever the new state is. If no
		/// listener matches, Remove is given null and the list is left as it was.
		/// </summary>
		private void listenerResource_AcquiredChanged(object source, EventArgs e ) {
			lock(auditEntryListeners.SyncRoot) {
				RemoteResource acquiredCollectionResource = (RemoteResource)source;
				AuditEntryListener listener = GetAuditEntryListener(acquiredCollectionResource);
				auditEntryListeners.Remove(listener);
			}
		}

		/// <summary>
		/// Entries go to every listener whose filter is null or accepts the entry. The lock is held
		/// during dispatch, so other threads cannot add or remove listeners meanwhile; a copy of the
		/// list is walked, so a handler on this thread may.
		/// </summary>
		protected virtual void OnAuditEntryAdded(AuditEntryEventArgs auditEntryEventArgs) {
			lock(auditEntryListeners.SyncRoot) {
				foreach(AuditEntryListener listener in auditEntryListeners.ToArray()) {
					if(listener.Filter == null || listener.Filter.Filter(auditEntryEventArgs.Entry)) {

						listener.Dispatcher.Invoke(this, auditEntryEventArgs);
					}
				}
			}
		}

		#endregion

		#region Public Methods
		public abstract EventHandlerCollection AuditCategoriesChanged { get; }

		public abstract FullAuditEntry[] GetEntries(AuditEntryFilter filter, long startEntryNo, int count, AuditSearchOrigin searchStart, out long lastEntryNo, out bool hasMoreEntries );

		public abstract DomainEntityInfo GetBaseUserInfo(UserId userId);

		public abstract AuditCategory[] GetAuditCategories();

		public abstract AuditCategory GetAuditCategory(Guid categoryId);

		public abstract string GetObjectName(Guid objectId, ObjectIdType idType);

		public abstract long GetCurrentEntryNo();
		#endregion
	}

	[Serializable]
	public class FilteredAuditEntryEventHandlerCollection : IDisposable {
		/// <summary>
		/// This is the listener's dispatcher collection, so handlers added here are the ones
		/// OnAuditEntryAdded invokes for this subscriber.
		/// </summary>
		private AuditEntryEventHandlerCollection collection;
		private AcquiredRemoteResource acquiredCollectionResource;

		internal FilteredAuditEntryEventHandlerCollection(
			AuditEntryEventHandlerCollection collection,
			AcquiredRemoteResource acquiredCollectionResource) {
			this.collection = collection;

			this.acquiredCollectionResource = acquiredCollectionResource;
		}

		public bool TakeOwnerShip() {
			return acquiredCollectionResource.TakeOwnership();
		}

		public void Release() {
			acquiredCollectionResource.Release();
		}

		public void Add(AuditEntryEventHandler eventHandler) {
			collection.Add(eventHandler);
		}

		public void AddMainThread(AuditEntryEventHandler eventHandler) {
			collection.AddMainThread(eventHandler);
		}

		public void Remove(AuditEntryEventHandler eventHandler) {
			collection.Remove(eventHandler);
		}

		/// <summary>
		/// Disposing releases the acquired resource, the same as calling Release.
		/// </summary>
		void IDisposable.Dispose() {
			this.Release();
		}
	}
}
