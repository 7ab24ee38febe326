using System.Collections.Generic;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Experiments
{
	/// <summary>
	/// Delegate dispatcher for ExperimentTransferDestinationEvent.
	/// </summary>
	public sealed class ExperimentTransferDestinationEventDispatcher : DelegateDispatcher
	{
		/// <summary>
		/// Create an instance of the class ExperimentTransferDestinationEventDispatcher.
		/// </summary>
		public ExperimentTransferDestinationEventDispatcher()
			: base( false )
		{ }

		/// <summary>
		/// Create an instance of the class ExperimentTransferDestinationEventDispatcher.
		/// </summary>
		/// <param name="allowSynchronous">Flag indicating whether synchronous delegates should be supported</param>
		public ExperimentTransferDestinationEventDispatcher( bool allowSynchronous )
			: base( allowSynchronous )
		{ }


		/// The Collection attribute.
		private ExperimentTransferDestinationEventHandlerCollection collection;

		/// <summary>
		/// Return the event handler collection.
		/// </summary>
		public ExperimentTransferDestinationEventHandlerCollection Collection
		{
			get
			{
				// Locks the dispatcher so only one collection is ever created under concurrent
				// first access.
				lock ( this )
				{
					if ( collection == null )
					{
						collection = new ExperimentTransferDestinationEventHandlerCollection( this );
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
		public void Invoke( System.Object sender, ExperimentTransferDestinationEventArgs e )
		{
			ExperimentTransferDestinationEventHandler local;

			// Local handlers run synchronously before the remote ones, and an exception here stops
			// remote dispatch.
			local = ( ExperimentTransferDestinationEventHandler ) LocalHandlers;

			if ( local != null )
			{
				local( sender, e );
			}

			if ( HasRemoteHandlers )
			{
				// Sender and arguments must stay in this order for DoBeginInvoke's index-based
				// unpacking.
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
			// args[1] must be ExperimentTransferDestinationEventArgs or the cast throws.
			return ( ( ExperimentTransferDestinationEventHandler ) d ).BeginInvoke( args[0], ( ExperimentTransferDestinationEventArgs ) args[1], ac, state );
		}

		/// <summary>
		/// Implementation of the EndInvoke method.
		/// </summary>
		/// <param name="d">The delegate being invoked</param>
		/// <param name="ar">The return result of the asynchronous call</param>
		protected override void DoEndInvoke( System.Delegate d, System.IAsyncResult ar )
		{
			( ( ExperimentTransferDestinationEventHandler ) d ).EndInvoke( ar );
		}
	}

	/// <summary>
	/// Handler collection class for ExperimentTransferDestinationEventHandler.
	/// </summary>
	[System.Serializable]
	public sealed class ExperimentTransferDestinationEventHandlerCollection : DelegateCollection
	{
		/// <summary>
		/// Internal constructor to ensure the object is only allocated via
		/// the Invoker class
		/// </summary>
		internal ExperimentTransferDestinationEventHandlerCollection( ExperimentTransferDestinationEventDispatcher dispatcher )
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
		public void Add( ExperimentTransferDestinationEventHandler eventHandler )
		{
			Add( eventHandler, true );
		}

		/// <summary>
		/// Add a delegate to the collection that is always invoked on the main thread.
		/// </summary>
		/// <param name="eventHandler">The eventHandler to add to the collection</param>
		public void AddMainThread( ExperimentTransferDestinationEventHandler eventHandler )
		{
			AddMainThread( eventHandler, true );
		}

		/// <summary>
		/// Remove a delegate from the collection.
		/// </summary>
		/// <param name="eventHandler">The eventHandler to remove from the collection</param>
		public void Remove( ExperimentTransferDestinationEventHandler eventHandler )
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
				// Routes events through the wrapper so the thread can be switched before the
				// destination is called.
				InternalHandler = new ExperimentTransferDestinationEventHandler( InternalEventInvoked );
			}

			/// <summary>
			/// Event handler to handle the event originating within the first object.
			/// </summary>
			/// <param name="source">Object originating the event</param>
			/// <param name="e">Event arguments</param>
			public void InternalEventInvoked( object source, ExperimentTransferDestinationEventArgs e )
			{
				ExperimentTransferDestinationEventHandler eventHandler;

				// On a thread switch the wrapper calls itself again through SyncInvoke; the second
				// call takes the else branch.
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
					// A null destination is skipped silently.
					eventHandler = ( ExperimentTransferDestinationEventHandler ) DestHandler;

					if ( eventHandler != null )
					{
						eventHandler( source, e );
					}
				}
			}
		}
	}
}
