namespace GaltaVan.LabAssistant.Server
{
	using System;
	using System.Collections;
	
	using GaltaVan.LabAssistant.Server.Server;
	using GaltaVan.Util;
	using GaltaVan.LabAssistant.Server.Device;
	
	/// <summary>
	/// A <see cref="FTDIPortMonitor"/> monitors the FTDI devices.
	/// </summary>
	internal class FTDIPortMonitor
	{
		/// <summary>
		/// The port manager.
		/// </summary>
		private PortManager portManager;
		
		/// <summary>
		/// Makes a new <see cref="FTDIPortMonitor"/> for a
		/// <see cref="PortManager"/>.
		/// </summary>
		/// <param name="portManager">A port manager.</param>
		public FTDIPortMonitor( PortManager portManager )
		{
			this.portManager = portManager;
			
			// The timer fires every second. SnappyStart and the shared lock object are set before
			// Open enables it.
			timer = new VanillaTimer( new EventHandler( timer_Tick ), 1000 );
			timer.SnappyStart = true;
			// The tick runs under the port manager's lock, so device scans do not overlap with
			// handler changes.
			timer.SyncRootObject = SyncRoot;
		}
		
		/// The registered port handlers.
		private Hashtable registeredHandlers = new Hashtable();
		
		/// The registered devices.
		private Hashtable regdDevices = new Hashtable();
		
		/// <summary>
		/// Gets the synchronization handle to use when accessing 
		/// this object's members.
		/// </summary>
		object SyncRoot
		{
			get { return portManager.SyncRoot; }
		}

		/// <summary>
		/// Opens this port monitor.
		/// </summary>
		internal void Open()
		{
			timer.Enabled = true;
		}
		
		/// <summary>
		/// Closes this port monitor.
		/// </summary>
		internal void Close()
		{
			timer.Enabled = false;
		}
		
		/// <summary>
		/// Registers a port handler for a product.
		/// </summary>
		/// <param name="productDescription">A product description.</param>
		/// <param name="portHandler">The port handler.</param>
		internal void RegisterPortHandler(
			string productDescription, RegisteredPortHandler portHandler )
		{
			// No lock is taken here. A later registration for the same product description
			// replaces the earlier handler.
			registeredHandlers[productDescription] = portHandler;
		}

		/// <summary>
		/// Gets the registered port handler for a particular 
		/// product description.
		/// </summary>
		/// <param name="productDescription">A product description.</param>
		/// <returns>The registered port handler, or null.</returns>
		private RegisteredPortHandler GetPortHandler( 
			string productDescription )
		{
			return (RegisteredPortHandler) 
				registeredHandlers[productDescription];
		}
		
		/// <summary>
		/// Periodically check for connected devices.
		/// </summary>
		private VanillaTimer timer;
		
		/// <summary>
		/// Handles the timer tick.
		/// </summary>
		/// <param name="sender">
		/// The Object that triggered the event.
		/// </param>
		/// <param name="e">
		/// An eventArgs instance containing the event data.
		/// </param>
		private void timer_Tick( object sender, EventArgs e )
		{
			lock( SyncRoot )
			{
				foreach(
					GaltaVan.LabAssistant.Server.Server.FTDIDeviceInfo info in
					FTDI232Implementation.EnumerateConnectedDevices() )
				{
					string serialNo = info.SerialNo;
					// Devices whose description has no registered handler get null, which leaves
					// them detached.
					RegisteredPortHandler portHandler =
						GetPortHandler( info.ProductDescription );

					// Reselecting a handler closes the port's session, so an adapter is
					// reselected only when its handler has changed.
					if( regdDevices.ContainsKey( serialNo ) && regdDevices[serialNo] == portHandler )
						continue;
					regdDevices[serialNo] = portHandler;
					
					// First, we remove the handler in case it has changed,
					// then we select the current one.
					portManager.SelectHandler(
						new FTDIPortHandle( serialNo ), null );

					// Devices that are unplugged are not detached by this loop.
					portManager.SelectHandler(
						new FTDIPortHandle( serialNo ), portHandler );
				}
			}
		}
	}
}
