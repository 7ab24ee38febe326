namespace GaltaVan.LabAssistant.Devices
{
	/// <summary>Describes the signature of server connection state event handlers. </summary>
	public delegate void ServerConnectionStateEventHandler(object source, ServerConnectionStateEventArgs e);
}
