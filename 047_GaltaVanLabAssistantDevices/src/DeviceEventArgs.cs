/*
 * Carries a single Device as event data for the DeviceAdded and DeviceRemoved handlers of
 * DeviceManager.
 */
using System;
using System.Runtime.Remoting;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;


namespace GaltaVan.LabAssistant.Devices
{
	[Serializable]
	public class DeviceEventArgs : System.EventArgs
	{
		private Device device;

		public DeviceEventArgs(Device device)
		{
			this.device = device;
		}

		public Device Device
		{
			get{ return device; }
		}
	}
}
