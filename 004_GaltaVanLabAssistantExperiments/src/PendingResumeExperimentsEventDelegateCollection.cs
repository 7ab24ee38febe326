using System.Collections.Generic;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Delegate dispatcher for PendingResumeExperimentsEvent.
	/// </summary>
	public sealed class PendingResumeExperimentsEventDispatcher : DelegateDispatcher
	{
		/// <summary>
		/// Create an instance of the class PendingResumeExperimentsEventDispatcher.
		/// </summary>
		public PendingResumeExperimentsEventDispatcher()
			: base( false )
		{ }

		/// <summary>
		/// Create an instance of the class PendingResumeExperimentsEventDispatcher.
		/// </summary>
		/// <param name="allowSynchronous">Flag indicating whether synchronous delegates should be supported</param>
		public PendingResumeExperimentsEventDispatcher( bool allowSynchronous )
			: base( allowSynchronous )
		{ }


		/// The Collection attribute.
		private PendingResumeExperimentsEventHandlerCollection collection;

		/// <summary>
		/// Return the event handler collection.
		/// </summary>
		public PendingResumeExperimentsEventHandlerCollection Collection
		{
			get
			{
				// Locks the dispatcher itself so concurrent first callers share one collection
				// instead of each creating their own.
				lock ( this )
				{
					if ( collection == null )
					{
						collection = new PendingResumeExperimentsEventHandlerCollection( this );
					}
					return ( collection );
				}
			}
		}

		/// <summary>
		/// Invoke the event handlers.
		/// </summary>
		/// <param name="sender">The object sending the event</param>
		/// <param name="e">The event arguments</param>
		public void Invoke( System.Object sender, PendingResumeExperimentsEventArgs e )
		{
			PendingResumeExperimentsEventHandler local;

			// Local handlers run first and synchronously on the calling thread; remote handlers
			// are only reached after they return.
			local = ( PendingResumeExperimentsEventHandler ) LocalHandlers;

			if ( local != null )
			{
				// An exception from a local handler propagates and prevents the remote handlers
				// from running.
				local( sender, e );
			}

			if ( HasRemoteHandlers )
			{
				// Arguments are packed in the order sender, event args, which DoBeginInvoke
				// unpacks by index.
				InvokeRemoteHandlers( new object[2] { sender, e } );
			}
		}

		/// <summary>
		/// Implementation of the BeginInvoke method.
		/// </summary>
		/// <param name="d">The delegate being invoked</param>
		/// <param name="args">The delegate arguments</param>
		/// <param name="ac">The callback to be initiated when the call is completed</param>
		/// <param name="state">Asynchronous state</param>
		protected override System.IAsyncResult DoBeginInvoke( System.Delegate d, object[] args, System.AsyncCallback ac, object state )
		{
			// args[0] is the sender and args[1] must be PendingResumeExperimentsEventArgs, or the
			// cast throws.
			return ( ( PendingResumeExperimentsEventHandler ) d ).BeginInvoke( args[0], ( PendingResumeExperimentsEventArgs ) args[1], ac, state );
		}

		/// <summary>
		/// Implementation of the EndInvoke method.
		/// </summary>
		/// <param name="d">The delegate being invoked</param>
		/// <param name="ar">The return result of the asynchronous call</param>
		protected override void DoEndInvoke( System.Delegate d, System.IAsyncResult ar )
		{
			( ( PendingResumeExperimentsEventHandler ) d ).EndInvoke( ar );
		}
	}

	/// <summary>
	/// Handler collection class for PendingResumeExperimentsEventHandler.
	/// </summary>
	[System.Serializable]
	public sealed class PendingResumeExperimentsEventHandlerCollection : DelegateCollection
	{
		/// <summary>
		/// Internal constructor to ensure the object is only allocated via
		/// the Invoker class
		/// </summary>
		internal PendingResumeExperimentsEventHandlerCollection( PendingResumeExperimentsEventDispatcher dispatcher )
			: base( dispatcher )
		{ }


		/// <summary>
		/// Create a wrapper object of the correct type.
		/// </summary>
		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		/// <summary>
		/// Add a delegate to the collection.
		/// </summary>
		/// <param name="eventHandler">The eventHandler to add to the collection</param>
		public void Add( PendingResumeExperimentsEventHandler eventHandler )
		{
			// Passes true to the base Add; AddMainThread below does the same.
			Add( eventHandler, true );
		}

		/// <summary>
		/// Add a delegate to the collection that is always invoked on the main thread.
		/// </summary>
		/// <param name="eventHandler">The eventHandler to add to the collection</param>
		public void AddMainThread( PendingResumeExperimentsEventHandler eventHandler )
		{
			AddMainThread( eventHandler, true );
		}

		/// <summary>
		/// Remove a delegate from the collection.
		/// </summary>
		/// <param name="eventHandler">The eventHandler to remove from the collection</param>
		public void Remove( PendingResumeExperimentsEventHandler eventHandler )
		{
			base.Remove( eventHandler );
		}

		/// <summary>
		/// Wrapper class used to match an event on one object to a delegate
		/// on a different object.
		/// </summary>
		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			/// <summary>
			/// Constructor.
			/// </summary>
			internal Wrapper()
			{
				// The wrapper subscribes with its own handler so it can decide on the thread
				// before calling the destination delegate.
				InternalHandler = new PendingResumeExperimentsEventHandler( InternalEventInvoked );
			}

			/// <summary>
			/// Event handler to handle the event originating within the first object.
			/// </summary>
			/// <param name="source">Object originating the event</param>
			/// <param name="e">Event arguments</param>
			public void InternalEventInvoked( object source, PendingResumeExperimentsEventArgs e )
			{
				PendingResumeExperimentsEventHandler eventHandler;

				// When the sync target requires a thread switch, the wrapper re-enters itself
				// through SyncInvoke; on that thread InvokeRequired is false and the else branch
				// calls the destination.
				if ( SyncInvoke != null && SyncInvoke.InvokeRequired )
				{
					if ( Asynchronous )
					{
						// In asynchronous mode the caller does not wait, so handler exceptions and
						// completion are not seen by the invoker.
						SyncInvoke.BeginInvoke( InternalHandler,
							new object[2] { source, e } );
					}
					else
					{
						SyncInvoke.Invoke( InternalHandler,
							new object[2] { source, e } );
					}
				}
				else
				{
					// The destination can be null, for example once it has been removed, and is
					// then skipped.
					eventHandler = ( PendingResumeExperimentsEventHandler ) DestHandler;

					if ( eventHandler != null )
					{
						eventHandler( source, e );
					}
				}
			}
		}
	}
}
