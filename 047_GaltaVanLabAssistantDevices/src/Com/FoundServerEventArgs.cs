/*
 * Declares the delegate type for handlers that receive found-server notifications.
 */
using GaltaVan;

namespace GaltaVan.LabAssistant.Devices.Com
{
	public delegate void FoundServerHandler( object sender, FoundServerEventArgs e );


}
