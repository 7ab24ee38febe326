/*
 * Dispatches ExtractedHistoriesEventHandler calls to handlers added through a collection that is
 * created on first access under a lock. Invoke calls the local handlers on the caller's thread
 * before handing the sender and arguments to the base class's remote handlers.
 */
using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	public sealed class ExtractedHistoriesEventDispatcher : DelegateDispatcher
	{
		public ExtractedHistoriesEventDispatcher() : base (false)
		{
		}

		public ExtractedHistoriesEventDispatcher(bool allowSynchronous) : base(allowSynchronous)
		{
		}

		private ExtractedHistoriesEventHandlerCollection collection;
		public ExtractedHistoriesEventHandlerCollection Collection
		{
			get 
			{
				lock(this)
				{
					if (collection == null)
						collection = new ExtractedHistoriesEventHandlerCollection(this);
					return collection; 
				}
			}
		}

		public void Invoke(object sender, ExtractedHistoriesEventArgs e)
		{
			ExtractedHistoriesEventHandler localHandler = 
				(ExtractedHistoriesEventHandler)LocalHandlers;
			if (localHandler != null)
				localHandler(sender, e);
			if (HasRemoteHandlers)
				InvokeRemoteHandlers(new object[] { sender, e });
		}


		/// <summary>
		/// Expects the array built in Invoke, with the sender at index 0 and the
		/// ExtractedHistoriesEventArgs at index 1; any other order fails the cast.
		/// </summary>
		protected override IAsyncResult DoBeginInvoke(Delegate d, object[] args, AsyncCallback ac, object state)
		{
			return ((ExtractedHistoriesEventHandler)d).BeginInvoke(args[0], 
				(ExtractedHistoriesEventArgs) args[1], ac, state);
		}
    
		protected override void DoEndInvoke(Delegate d, IAsyncResult ar)
		{
			((ExtractedHistoriesEventHandler)d).EndInvoke(ar);
		}
	}
}
