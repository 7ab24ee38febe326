/*
 * Carries a device's name, short name and full name in an immutable event payload. A matching
 * dispatcher delivers it to local handlers synchronously, then to remote handlers through the base
 * class. The handler collection is created lazily and shared.
 */
using System;

using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Class for device name event arguments.
	/// </summary>
	[Serializable]
	public class DeviceNameEventArgs : EventArgs
	{
		string name;
		string shortName;
		string fullName;

		public DeviceNameEventArgs(string name, string shortName, string fullName)
		{
			this.name = name;
			this.shortName = shortName;
			this.fullName = fullName;
		}

		public string Name
		{
			get {return this.name;}
		}

		public string ShortName
		{
			get {return this.shortName;}
		}

		public string FullName
		{
			get {return this.fullName;}
		}
	}

	/// <summary>
	/// A dispatcher suitable for device name changed events
	/// </summary>
	public sealed class DeviceNameEventDispatcher : DelegateDispatcher
	{
		DeviceNameEventHandlerCollection collection;

		public DeviceNameEventDispatcher() : base( false )
		{
		}

		public DeviceNameEventDispatcher(bool allowSynchronous ) : base( allowSynchronous )
		{
		}

		/// <summary>
		/// A reference to the collection of dispatched handlers.
		/// </summary>
		public DeviceNameEventHandlerCollection Collection
		{
			get
			{
				// The lock means that concurrent first reads still create only one collection, so
				// every caller adds handlers to the same object.
				lock( this )
				{
					if(collection == null)
					{
						collection = new DeviceNameEventHandlerCollection( this);
					}
					return collection;
				}
			}
		}
		
		public void Invoke( object sender, DeviceNameEventArgs e )
		{
			// LocalHandlers is null when no local handler is registered, hence the check.
			DeviceNameEventHandler LocalHandler = (DeviceNameEventHandler)LocalHandlers;
			if(LocalHandler != null)
			{
				LocalHandler.Invoke( sender, e );
			}

			// Only lookup and bundle info if needed!
			if(HasRemoteHandlers )
			{
				// The argument order sender, e must match the args[0]/args[1] indexing and casts
				// in DoBeginInvoke.
				InvokeRemoteHandlers( new object[] {sender, e} );
			}
		}

		protected override IAsyncResult DoBeginInvoke( Delegate d, object[] args, AsyncCallback ac, object state )
		{
			return ((DeviceNameEventHandler)d).BeginInvoke( args[0], (DeviceNameEventArgs)args[1], ac, state );
		}

		protected override void DoEndInvoke( Delegate d, IAsyncResult ar )
		{
			((DeviceNameEventHandler)d).EndInvoke( ar );
		}

	}
}
