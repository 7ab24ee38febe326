/*
 * Keeps a table from product description to registered port handler, and a timer whose tick polls
 * a USB device-control component. Each tick runs under the PortManager's lock and asks for the
 * devices connected under a fixed GUID string. When a list comes back, the tick takes the first
 * device name, asks for that device's descriptor and then pauses. Every exception in the tick is
 * swallowed, so one failed poll does not end polling.
 */
using System;
using GaltaVan.LabAssistant.Server.Device;
namespace GaltaVan.LabAssistant.Server
{
	internal class USBPortMonitor
	{
		private PortManager portManager;

		private GaltaVan.Util.VanillaTimer timer;
		private TAM4USBDeviceControlLib.ITAM4USBDevice device;
		private bool bPipeOpen;
		private int monitorCount;

		/// <summary>
		/// Product description to registered port handler, filled by RegisterPortHandler.
		/// </summary>
		private System.Collections.Hashtable registeredHandlers = new System.Collections.Hashtable();
		private System.Collections.Hashtable regdDevices = new System.Collections.Hashtable();

		private bool bConnected;
		private string deviceGuidStr = "90426148-5B58-4a3d-8111-2A0FF5B37724";
		private string deviceName  = "";

		public USBPortMonitor(PortManager portManager)
		{
			this.portManager = portManager;
			this.timer = new GaltaVan.Util.VanillaTimer(new EventHandler(timer_Tick), 1000);
			this.timer.SnappyStart = true;
			// The tick takes this same PortManager lock, so polling never overlaps handler
			// selection or the opening and closing of ports.
			this.timer.SyncRootObject = SyncRoot;

		}

		/// <summary>
		/// Gets the synchronization root of the PortManager.
		/// </summary>
		private object SyncRoot
		{
			get { return this.portManager.SyncRoot; }
		}

		//initial used when starting up the system
		internal void Open()
		{
			this.timer.Enabled = false;
		}

		//when shut down
		internal void Close()
		{
			this.timer.Enabled = false;
		}

		/// <summary>
		/// A later registration with the same description replaces the earlier one.
		/// </summary>
		internal void RegisterPortHandler(string productDescription, RegisteredPortHandler portHandler)
		{
			this.registeredHandlers[productDescription] = portHandler;
		}
	
		/// <summary>
		/// Returns null for a description that was never registered.
		/// </summary>
		private RegisteredPortHandler GetPortHandler(string productDescription)
		{
			return (RegisteredPortHandler) this.registeredHandlers[productDescription];
		}

		private void timer_Tick(object sender, EventArgs e)
		{
			object deviceList;
			System.Array sA;
			object descriptor;

            lock (this.SyncRoot)
            {
                try
                {
                    // A new device-control object is created on every tick.
                    this.device = new TAM4USBDeviceControlLib.TAM4USBDeviceClass();

				    if (this.device != null)
				    {
					    deviceList = device.GetConnectedDevices(deviceGuidStr);

					    if (deviceList != null)
					    {
						    this.bPipeOpen = false;
						    sA =  (System.Array) deviceList;

						    // Get the device name from the array.
						    if (sA != null)
						    {
							    // Only the first device in the returned array is used.
							    deviceName = ((string)sA.GetValue(0)).Substring(0);

							    try
							    {
								    device.GetDeviceDescriptor(deviceName, out descriptor);
								    System.Threading.Thread.Sleep(1000);
							    }
							    catch (Exception)
							    {
							    }
							    finally
							    {
								    if (bPipeOpen)
								    {
									    device.ClosePipe();
								    }
							    }

							    sA = null;
							    deviceList = null;
							    GC.Collect();
							    System.Threading.Thread.Sleep(500);
						    }
					    }   
				    }
                }
                catch (Exception)
                {
                }
            }
		}
	}
}
