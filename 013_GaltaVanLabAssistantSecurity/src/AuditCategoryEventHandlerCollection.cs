/*
 * A typed front end over DelegateCollection for AuditCategoryEventHandler delegates, created only
 * by an AuditCategoryEventDispatcher. Each added handler is held in a Wrapper whose
 * InternalHandler is the delegate that gets invoked; the wrapper decides on which thread the
 * stored DestHandler runs.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	[Serializable()]
	public sealed class AuditCategoryEventHandlerCollection : DelegateCollection 
	{ 
		internal AuditCategoryEventHandlerCollection(AuditCategoryEventDispatcher dispatcher)
			: base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new AuditCategoryEventHandlerCollection.Wrapper();
		}

		public void Add (AuditCategoryEventHandler eventHandler)  
		{ 
			Add (eventHandler, true);
		}
		
		public void AddMainThread (AuditCategoryEventHandler eventHandler)  
		{ 
			AddMainThread (eventHandler, true);
		}

		public void Remove (AuditCategoryEventHandler eventHandler)  
		{ 
			base.Remove (eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				this.InternalHandler = new AuditCategoryEventHandler(InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, AuditCategoryEventArgs e)
			{
				// When SyncInvoke reports that another thread is needed, InternalHandler is sent
				// there. InternalHandler points back at this method, so the call re-enters it on
				// that thread. The call is queued when Asynchronous is set and blocks otherwise.
				if(SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					if(Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] {source, e});
					else
						SyncInvoke.Invoke(InternalHandler, new object[] {source, e});
				}
				else
				{
					AuditCategoryEventHandler dest = (AuditCategoryEventHandler)DestHandler;
					if(dest != null)
						dest(source, e);
				}
			}
		}
	}
}
