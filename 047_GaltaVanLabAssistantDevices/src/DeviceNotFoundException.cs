using System;

namespace GaltaVan.LabAssistant.Devices {	
	/// <summary>
	/// An exception indicating that a device does not exist.
	/// </summary>
	public class DeviceNotFoundException : ApplicationException {
		/// <summary>
		/// Instantiates a new instance of this class.
		/// </summary>
		public DeviceNotFoundException() {
		}
		/// <summary>
		/// Instantiates a new instance of this class.
		/// </summary>
		/// <param name="msg">The message.</param>
		public DeviceNotFoundException( String msg ) : base( msg ) {
		}

	}
}
