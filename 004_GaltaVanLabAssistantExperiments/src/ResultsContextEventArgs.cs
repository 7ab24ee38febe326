/*
 * Carries an array of results contexts to event handlers and dispatches it to them.
 * ResultsContextsEventDispatcher invokes local handlers directly and then any remote ones. It
 * hands out one lazily created ResultsContextsEventHandlerCollection through which handlers are
 * added or removed. That collection supplies Wrapper instances that can move a call onto the
 * thread of a SyncInvoke target before running the destination handler.
 */
namespace GaltaVan.LabAssistant.Experiments {
	using System;

	using GaltaVan.Util;
	

	[Serializable]
	public class ResultsContextsEventArgs : System.EventArgs
	{
		private ResultsContext[] resultsContexts;

		internal ResultsContextsEventArgs(ResultsContext[] resultsContexts) {
			this.resultsContexts = resultsContexts;
		}

		public ResultsContext[] ResultsContexts {
			get { return this.resultsContexts; }
		}
	}

	public sealed class ResultsContextsEventDispatcher: DelegateDispatcher {
		private ResultsContextsEventHandlerCollection collection;

		public ResultsContextsEventDispatcher(): base(false) {
		}

		public ResultsContextsEventDispatcher(bool allowSynchronous): base(allowSynchronous) {
		}

		public ResultsContextsEventHandlerCollection Collection {
			get {
				// Locking makes concurrent first reads share one collection instead of each
				// creating its own.
				lock(this) {
					if(this.collection == null)
						this.collection = new ResultsContextsEventHandlerCollection(this);

					return this.collection;
				}
			}
		}
		
		/// <summary>
		/// Local handlers run first on the caller's thread. Remote handlers then get sender and e
		/// packed as a two-element array, in the order DoBeginInvoke reads them back as args[0] and
		/// args[1].
		/// </summary>
		public void Invoke(object sender, ResultsContextsEventArgs e) {
			ResultsContextsEventHandler handler = (ResultsContextsEventHandler)this.LocalHandlers;

			if(handler != null)
				handler(sender, e);

			if(this.HasRemoteHandlers)
				this.InvokeRemoteHandlers(new object[2]{sender, e});
		}

		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, 
			AsyncCallback ac, object state) 
		{
			return ((ResultsContextsEventHandler)d).BeginInvoke(args[0], 
					(ResultsContextsEventArgs)args[1], ac, state);
		}

		protected override void DoEndInvoke(Delegate d, IAsyncResult ar) {
			((ResultsContextsEventHandler)d).EndInvoke(ar);
		}
	}
	
	[Serializable]
	public sealed class ResultsContextsEventHandlerCollection: DelegateCollection {
		internal ResultsContextsEventHandlerCollection(ResultsContextsEventDispatcher dispatcher): base(dispatcher) {
		}

		protected override DelegateCollection.Wrapper CreateWrapper() {
			return new Wrapper();
		}

		public void Add(ResultsContextsEventHandler eventHandler) {
			this.Add(eventHandler, true);
		}

		public void AddMainThread(ResultsContextsEventHandler eventHandler) {
			this.AddMainThread(eventHandler, true);
		}

		public void Remove(ResultsContextsEventHandler eventHandler) {
			base.Remove(eventHandler);
		}      
    
		private sealed class Wrapper: DelegateCollection.Wrapper {
			internal Wrapper(): base() {
				this.InternalHandler = new ResultsContextsEventHandler(this.InternalEventInvoked);
			}

			public void InternalEventInvoked(object source, ResultsContextsEventArgs e) {
				// When marshalling is needed, the wrapper re-posts its own InternalHandler, so on
				// the target thread InvokeRequired is false and the else branch runs. Asynchronous
				// chooses BeginInvoke, which does not wait, over Invoke, which blocks.
				if(this.SyncInvoke != null && this.SyncInvoke.InvokeRequired) {
					if(this.Asynchronous)
						this.SyncInvoke.BeginInvoke(this.InternalHandler, new object[2]{source, e});
					else 
						this.SyncInvoke.Invoke(this.InternalHandler, new object[2]{source, e});
				}
				else {
					ResultsContextsEventHandler handler = (ResultsContextsEventHandler)this.DestHandler;

					if(handler != null)
						handler(source, e);
				}
			}
		}
	}
}
