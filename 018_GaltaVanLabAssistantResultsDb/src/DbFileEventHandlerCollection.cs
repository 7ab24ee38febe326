using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Defines	a collection of event handlers.
	/// </summary>
	[Serializable]
	public sealed class	DbFileEventHandlerCollection :	DelegateCollection
	{
		///	<summary>
		/// Constructs	a new DbFileEventHandlerCollection object.
		/// </summary>
		/// <remarks>
		///	Please note that different event handler	collections
		///	can	not be shared between several dispatchers.
		/// </remarks>
		///	<param name="dispatcher">
		/// The	DelegateDispatcher passed from the Collection key in
		/// the	EventDispatcher.
		/// </param>
		internal DbFileEventHandlerCollection(DbFileEventDispatcher	dispatcher)
			: base(dispatcher)
		{
		}

		/// <summary>
		///	Returns	a Wrapper delegate.
		/// </summary>
		protected override DelegateCollection.Wrapper CreateWrapper()
		{
			return new Wrapper();
		}

		/// <summary>
		/// Adds an event handler for the specified event.
		/// </summary>
		///	<param name="eventHandler">
		/// An EventHandler specifying the event handler to be added.
		/// </param>
		public void	Add(DbFileEventHandler eventHandler)
		{
			Add(eventHandler, true);
		}

		/// <summary>
		/// Adds an event handler for the specified event. Will execute on the	main thread.
		/// </summary>
		///	<param name="eventHandler">
		/// An EventHandler specifying the event handler to be added.
		/// </param>
		public void	AddMainThread(DbFileEventHandler eventHandler)
		{
			AddMainThread(eventHandler,	true);
		}

		/// <summary>
		/// Removes an event handler for the specified event.
		/// </summary>
		///	<param name="eventHandler">
		/// An EventHandler specifying the event handler to be removed.
		/// </param>
		public void	Remove(DbFileEventHandler eventHandler)
		{
			base.Remove(eventHandler);
		}

		/// <summary>
		/// Defines	an internal	object wrapper used	to
		/// form	a published	interface in IDispatch.
		/// </summary>
		[Serializable]
		private sealed class Wrapper : DelegateCollection.Wrapper
		{
			/// <summary>
			/// Constructs a new Wrapper object.
			/// </summary>
			internal Wrapper()
				:	base()
			{
				// Handlers added to this wrapper are called through InternalEventInvoked.
				this.InternalHandler = new DbFileEventHandler(InternalEventInvoked);
			}

			/// <summary>
			///	Handles events.
			/// </summary>
			/// <param name="source">
			/// The object that invoked event
			/// </param>
			/// <param name="e">
			/// The event arguments
			/// </param>
			public void InternalEventInvoked(object	source,	DbFileEventArgs	e)
			{
				// When a marshalling target is set and the call arrived on another thread, the
				// event is sent to that target's thread, which in Windows Forms is the UI thread.
				if (this.SyncInvoke	!= null && this.SyncInvoke.InvokeRequired)
				{
					if (Asynchronous)
					{
						// In asynchronous mode the call is posted and this method returns without
						// waiting for the handlers to finish.
						SyncInvoke.BeginInvoke(InternalHandler,	new	object[]{source, e});
					}
					else
					{
						// Blocks until the target thread has run the handlers.
						SyncInvoke.Invoke(InternalHandler, new object[]{source,	e});
					}
				}
				else
				{
					DbFileEventHandler localHandlers = (DbFileEventHandler)DestHandler;
					if (localHandlers != null)
					{
						// Runs the wrapped handlers here when already on the right thread or when
						// no target is set.
						localHandlers(source, e);
					}
				}
			}
		}
	}
}
