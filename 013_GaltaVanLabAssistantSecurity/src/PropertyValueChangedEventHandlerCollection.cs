/*
 * A typed DelegateCollection for PropertyValueChangedEventHandler, created through the internal
 * constructor by PropertyValueChangedEventDispatcher.Collection. Each added handler is held in a
 * Wrapper, which forwards a call to DestHandler, first moving it to another thread when SyncInvoke
 * asks for that.
 */
using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Security
{
	[Serializable()]
	public sealed class PropertyValueChangedEventHandlerCollection : DelegateCollection 
	{ 
		internal PropertyValueChangedEventHandlerCollection(PropertyValueChangedEventDispatcher dispatcher)
			: base(dispatcher)
		{
		}

		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new PropertyValueChangedEventHandlerCollection.Wrapper();
		}

		public void Add (PropertyValueChangedEventHandler eventHandler)  
		{ 
			Add (eventHandler, true);
		}
		
		public void AddMainThread (PropertyValueChangedEventHandler eventHandler)  
		{ 
			AddMainThread (eventHandler, true);
		}

		public void Remove (PropertyValueChangedEventHandler eventHandler)  
		{ 
			base.Remove (eventHandler);
		}

		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			internal Wrapper()
			{
				this.InternalHandler = new PropertyValueChangedEventHandler(InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, PropertyValueChangedEventArgs e)
			{
				// If a thread switch is needed, InternalHandler, which points back at this method,
				// is re-invoked through SyncInvoke; it is queued when Asynchronous is set and
				// blocks otherwise. Without a switch, DestHandler runs here if it is set.
				if(SyncInvoke != null && SyncInvoke.InvokeRequired)
				{
					if(Asynchronous)
						SyncInvoke.BeginInvoke(InternalHandler, new object[] {source, e});
					else
						SyncInvoke.Invoke(InternalHandler, new object[] {source, e});
				}
				else
				{
					PropertyValueChangedEventHandler dest = (PropertyValueChangedEventHandler)DestHandler;
					if(dest != null)
						dest(source, e);
				}
			}
		}
	}
}
