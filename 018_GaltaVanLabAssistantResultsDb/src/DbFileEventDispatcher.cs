using System;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.ResultsDb
{
	/// <summary>
	/// Defines	a dispatcher handling the DbFile event.
	/// </summary>
	public sealed class	DbFileEventDispatcher :	DelegateDispatcher
	{
		/// <summary>
		/// Contains all event handlers and additional behaviours	to events.
		/// </summary>
        private DbFileEventHandlerCollection collection;

		/// <summary>
		/// Constructs an instance of the DbFileEventDispatcher class.
		/// </summary>
		public DbFileEventDispatcher()
			:base(false)
		{
		}

		/// <summary>
		/// Constructs an instance of the DbFileEventDispatcher class.
		/// </summary>
		///	<param name="allowSynchronous">
		/// If set to true, any remote event handlers will be called synchronously.
		/// </param>
		public DbFileEventDispatcher(bool allowSynchronous)
			: base(allowSynchronous)
		{
		}

		/// <summary>
		///	Gets the event handler collection.
		/// </summary>
		public DbFileEventHandlerCollection	Collection
		{
			get	
			{
				lock(this)
				{
					// Created on first use under the lock, so two threads never create two
					// collections for the same dispatcher.
					if (collection == null)
						collection = new DbFileEventHandlerCollection(this);
					return collection;
				}
			}
		}

		/// <summary>
		/// Invokes all event handlers.
		/// </summary>
		/// <param name="sender">
		/// The object to pass	as the sender argument of the event.
		/// </param>
		/// <param name="e">
		/// The	event arguments
		/// </param>
		public void Invoke(object sender, DbFileEventArgs e)
		{
			// Invoke any local handlers
			DbFileEventHandler localHandlers = (DbFileEventHandler)
				LocalHandlers;
			if (localHandlers != null)
			{
				localHandlers(sender, e);
			}
		
			// Invoke any remote handlers
			if (HasRemoteHandlers)
			{
				// The order sender, e here must match the index order that DoBeginInvoke reads.
				InvokeRemoteHandlers(new object[] {	sender,	e });
			}
		}

		/// <summary>
		///	Begins	an asynchronous	invocation of the specified delegate.
		/// </summary>
		///	<param name="d">
		/// Delegate to invoke.
		/// </param>
		///	<param name="args">
		/// Arguments to the invocation.
		/// </param>
		///	<param name="ac">
		/// Optional	callback delegate.
		/// </param>
		///	<param name="state">
		/// Optional	state object.
		/// </param>
		///	<returns>
		/// An	IAsyncResult to be passed to EndInvoke.
		/// </returns>
		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
		{
			// args[0] is the sender and args[1] the event args, as packed in Invoke. Any other
			// layout fails on the cast.
			return((DbFileEventHandler)d).BeginInvoke(args[0],
				(DbFileEventArgs)args[1], ac, state);
		}

		/// <summary>
		/// Completes an asynchronous invocation.
		/// </summary>
		/// <param name="d">
		/// Delegate	to end.
		/// </param>
		/// <param name="ar">
		/// An IAsyncResult returned from an earlier call to DoBeginInvoke.
		/// </param>
		protected override void	DoEndInvoke(Delegate d,	IAsyncResult ar)
		{
			((DbFileEventHandler)d).EndInvoke(ar);
		}
	}
}
