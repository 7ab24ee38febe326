using System;

namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>
	/// Represents an exception occuring during a device action.
	/// </summary>
	[Serializable]
	public class DeviceActionException : ApplicationException
	{
		/// <summary>
		/// Creates a new DeviceActionException exception.
		/// </summary>
		public DeviceActionException()
			: base()
		{
		}


		/// <summary>
		/// Creates a new DeviceActionException exception with the specified message.
		/// </summary>
		public DeviceActionException( string message )
			: base( message )
		{
		}


		/// <summary>
		/// Creates a new DeviceActionException exception with the specified message and inner exception.
		/// </summary>
		public DeviceActionException( string message, Exception innerException )
			: base( message, innerException )
		{
		}

		#region Implementation

		/// <summary>
		/// Creates a new  exception from the specified serialization data.
		/// </summary>
		private DeviceActionException( 
			System.Runtime.Serialization.SerializationInfo info, 
			System.Runtime.Serialization.StreamingContext context )
			: base( info, context )
		{
		}

		#endregion
	}
}
