/*
 * Raised when a registered control form or mini viewer cannot be built. Each constructor passes
 * its message and inner exception to ApplicationException.
 */
namespace GaltaVan.LabAssistant.Devices
{
	using System;

	public class InvalidDeviceViewerException : System.ApplicationException
	{
		public InvalidDeviceViewerException()
		{
		}

		public InvalidDeviceViewerException( string msg ) : base( msg )
		{
		}

		public InvalidDeviceViewerException( string msg, Exception innerException ) : base( msg, innerException )
		{
		}
	}
}
