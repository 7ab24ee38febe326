using System.Collections.Generic;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Delegate dispatcher for ExperimentTransferEvent.
	/// </summary>
	public sealed class ExperimentTransferEventDispatcher : DelegateDispatcher
	{
		/// <summary>
		/// Create an instance of the class ExperimentTransferEventDispatcher.
		/// </summary>
		public ExperimentTransferEventDispatcher()
			: base( false )
		{ }

		/// <summary>
		/// Create an instance of the class ExperimentTransferEventDispatcher.
		/// </summary>
		/// <param name="allowSynchronous">Flag indicating whether synchronous delegates should be supported</param>
		public ExperimentTransferEventDispatcher( bool allowSynchronous )
			: base( allowSynchronous )
		{ }


		/// The Collection attribute.
		private ExperimentTransferEventHandlerCollection collection;

		/// <summary>
		/// Return the event handler collection.
		/// </summary>
		public ExperimentTransferEventHandlerCollection Collection
		{
			get
			{
				// Locks the dispatcher so concurrent first access creates a single collection.
				lock ( this )
				{
					if ( collection == null )
					{
						collection = new ExperimentTransferEventHandlerCollection( this );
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
		public void Invoke( System.Object sender, ExperimentTransferEventArgs e )
		{
			ExperimentTransferEventHandler local;

			// Local handlers run synchronously first; a throwing handler stops remote dispatch.
			local = ( ExperimentTransferEventHandler ) LocalHandlers;

			if ( local != null )
			{
				local( sender, e );
			}

			if ( HasRemoteHandlers )
			{
				// Sender first, event args second; DoBeginInvoke depends on this order.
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
			// args[1] must be ExperimentTransferEventArgs or the cast throws.
			return ( ( ExperimentTransferEventHandler ) d ).BeginInvoke( args[0], ( ExperimentTransferEventArgs ) args[1], ac, state );
		}

		/// <summary>
		/// Implementation of the EndInvoke method.
		/// </summary>
		/// <param name="d">The delegate being invoked</param>
		/// <param name="ar">The return result of the asynchronous call</param>
		protected override void DoEndInvoke( System.Delegate d, System.IAsyncResult ar )
		{
			( ( ExperimentTransferEventHandler ) d ).EndInvoke( ar );
		}
	}

	/// <summary>
	/// Handler collection class for ExperimentTransferEventHandler.
	/// </summary>
	[System.Serializable]
	public sealed class ExperimentTransferEventHandlerCollection : DelegateCollection
	{
		/// <summary>
		/// Internal constructor to ensure the object is only allocated via
		/// the Invoker class
		/// </summary>
		internal ExperimentTransferEventHandlerCollection( ExperimentTransferEventDispatcher dispatcher )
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
		public void Add( ExperimentTransferEventHandler eventHandler )
		{
			Add( eventHandler, true );
		}

		/// <summary>
		/// Add a delegate to the collection that is always invoked on the main thread.
		/// </summary>
		/// <param name="eventHandler">The eventHandler to add to the collection</param>
		public void AddMainThread( ExperimentTransferEventHandler eventHandler )
		{
			AddMainThread( eventHandler, true );
		}

		/// <summary>
		/// Remove a delegate from the collection.
		/// </summary>
		/// <param name="eventHandler">The eventHandler to remove from the collection</param>
		public void Remove( ExperimentTransferEventHandler eventHandler )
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
				InternalHandler = new ExperimentTransferEventHandler( InternalEventInvoked );
			}

			/// <summary>
			/// Event handler to handle the event originating within the first object.
			/// </summary>
			/// <param name="source">Object originating the event</param>
			/// <param name="e">Event arguments</param>
			public void InternalEventInvoked( object source, ExperimentTransferEventArgs e )
			{
				ExperimentTransferEventHandler eventHandler;

				// A required thread switch re-enters this method through SyncInvoke, and the
				// retried call reaches the destination.
				if ( SyncInvoke != null && SyncInvoke.InvokeRequired )
				{
					if ( Asynchronous )
					{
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
					// A null destination is skipped.
					eventHandler = ( ExperimentTransferEventHandler ) DestHandler;

					if ( eventHandler != null )
					{
						eventHandler( source, e );
					}
				}
			}
		}
	}
}
