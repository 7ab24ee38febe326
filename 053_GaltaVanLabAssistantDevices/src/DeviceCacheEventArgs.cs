using System;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>Holds the event arguments for device cache events</summary>
	public class DeviceCacheEventArgs : EventArgs
	{
		/// <summary>
		/// Null is accepted and passed through unchanged.
		/// </summary>
		private DeviceCache cache;

		/// <summary>Creates a cache event</summary>
		public DeviceCacheEventArgs(DeviceCache cache)
		{
			this.cache = cache;
		}

		/// <summary>Get the cache generating the event.</summary>
		public DeviceCache Cache
		{
			get { return cache; }
		}
	}

	/// <summary>The device cache event handler delegate signature. </summary>
	public delegate void DeviceCacheEventHandler(object source, DeviceCacheEventArgs e);
}
