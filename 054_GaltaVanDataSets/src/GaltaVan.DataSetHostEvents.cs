using System;
using GaltaVan.Util;
using System.Runtime.Remoting.Messaging;

namespace GaltaVan.DataSets {
/// <summary>
/// Public event args for the DataSetHostDisconnected event
/// </summary>
[Serializable()]
public class DataSetHostEventArgs : EventArgs {
	private Object idHost;

	public DataSetHostEventArgs( Object idHost ) {
		this.idHost = idHost;
	}

	public Object IdHost {
		get { return idHost; }
	}
}

	#region DispatcherClass
	/// <summary>
	///   This class is responsible for dispatching DataSetHost events to registered
	/// objects and remote delegates.
	/// It is recommended that this class is used in conjunction with the <see cref="DataSetHostEventHandlerCollection">
	/// DataSetHostEventHandlerCollection</see> to manage registered callback
	/// objects.
	/// </summary>
	public sealed class DataSetHostEventDispatcher : DelegateDispatcher {
		private DataSetHostEventHandlerCollection collection;

		/// <summary>
		/// Initializes a new instance of the 
		///		<see cref="DataSetHostEventDispatcher"/> class.
		/// </summary>
		public DataSetHostEventDispatcher() : base( false ) {
		}

		/// <summary>
		/// Initializes a new instance of the 
		///		<see cref="DataSetHostEventDispatcher"/> class.
		/// </summary>
		public DataSetHostEventDispatcher( bool allowSynchronous ) : base( allowSynchronous ) {
		}

		/// <summary>
		/// A DataSetHostEventHandlerCollection to manage the registered objects listening
		/// to this event.
		/// </summary>
		public DataSetHostEventHandlerCollection Collection {
			// Created lazily under a lock so concurrent first callers share one collection.
			get {
				// Only create the collection the first time.
				lock( this ) {
					if( collection == null )
						collection = new DataSetHostEventHandlerCollection( this );
					return collection;
				}
			}
		}

		/// <summary>
		/// Invokes the <see cref="DataSetHostEventHandlerCollection"/> with the  
		/// supplied event arguments.
		/// </summary>
		/// <param name="sender">The sender of the event (this object).</param>
		public void Invoke( object sender, DataSetHostEventArgs e ) {
			// First, invoke any local handlers that might be registered.
			DataSetHostEventHandler handler = LocalHandlers as DataSetHostEventHandler;
			// Local handlers run first and synchronously on the caller's thread; remote handlers
			// are invoked only after them.
			if( handler != null )
				handler( sender, e );

			// If remote handlers are registered, then invoke them.
			if( HasRemoteHandlers ) {
				object[] args = new object[ 2 ];
				args[ 0 ] = sender;
				args[ 1 ] = e;
				InvokeRemoteHandlers( args );
			}
		}

		/// <summary>
		/// Allows local delegates to be invoked in a asynchronous fashion. This
		/// technique could be used to avoid unexpected deadlock situations.
		/// </summary>
		protected override IAsyncResult DoBeginInvoke( Delegate d, object[] args, AsyncCallback ac, object state ) {
			// args holds sender at index 0 and the event args at index 1, matching the array built
			// in Invoke.
			return ( (DataSetHostEventHandler)d ).BeginInvoke( args[ 0 ], (DataSetHostEventArgs)args[ 1 ], ac, state );
		}

		protected override void DoEndInvoke( Delegate d, IAsyncResult ar ) {
			( (DataSetHostEventHandler)d ).EndInvoke( ar );
		}
	}
	#endregion

	#region CollectionClass
	/// <summary>
	///   This class is providing the collection to manage handlers for the DataSets
	/// </summary>
	/// <remarks>
	///   A collection operates closely with the <see cref="DataSetHostEventDispatcher">
	/// DataSetHostEventDispatcher</see>.
	/// </remarks>
	[Serializable()]
	public sealed class DataSetHostEventHandlerCollection : DelegateCollection {
		internal DataSetHostEventHandlerCollection( DataSetHostEventDispatcher dispatcher )
			: base( dispatcher ) {
		}

		/// <summary>
		///   For internal usage.  Returns an instance a wrapper class responsible
		/// for dispatching DataSetHost events to GUI objects.
		/// </summary>
		/// <returns>Returns a instance of <see cref="DataSetHostEventHandlerCollection.Wrapper"/> class.</returns>
		protected override DelegateCollection.Wrapper CreateWrapper( ) {
			return new Wrapper( );
		}

		/// <summary>
		/// Adds a DataSetHostEventHandler to this collection.
		/// </summary>
		public void Add( DataSetHostEventHandler eventHandler ) {
			base.Add( eventHandler, true );
		}

		/// <summary>
		/// Adds a DataSetHostEventHandler to this collection but with all
		/// its callbacks marshaled onto the main GUI thread.
		/// </summary>
		public void AddMainThread( DataSetHostEventHandler eventHandler ) {
			base.AddMainThread( eventHandler, true );
		}

		/// <summary>
		/// Removes a DataSetHostEventHandler from this collection.
		/// </summary>
		public void Remove( DataSetHostEventHandler eventHandler ) {
			base.Remove( eventHandler );
		}

		/// <summary>
		/// Creates and manages a DataSetHostEventHandler that is being
		/// raised by a non-GUI thread.
		/// </summary>
		private sealed class Wrapper : DelegateCollection.Wrapper {
			internal Wrapper( ) {
				// Create the internal handler
				InternalHandler = new DataSetHostEventHandler( InternalEventInvoked );
			}

			/// <summary>
			/// This is the event handler that is going to be registered to each
			/// of the GUI objects.
			/// </summary>
			public void InternalEventInvoked( object source, DataSetHostEventArgs e ) {
				// Raised off the GUI thread, the handler is marshalled onto it, queued when
				// Asynchronous is set and blocking otherwise; on the GUI thread or without
				// SyncInvoke it calls the target directly.
				if( SyncInvoke != null && SyncInvoke.InvokeRequired ) {
					if( Asynchronous ) {
						// Re-enters this same handler on the target thread, where InvokeRequired
						// is false, so the direct branch runs.
						SyncInvoke.BeginInvoke( InternalHandler, new object[] { source, e } );
					} else {
						SyncInvoke.Invoke( InternalHandler, new object[] { source, e } );
					}
				} else {
					DataSetHostEventHandler handler = DestHandler as DataSetHostEventHandler;
					if( handler != null )
						handler( source, e );
				}
			}
		}
	}
	#endregion
}
