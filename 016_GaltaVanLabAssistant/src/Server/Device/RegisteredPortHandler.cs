namespace GaltaVan.LabAssistant.Server.Device
{
	/// <summary>
	/// A port handler as the PortManager registered it: the handle by which a port, a protocol or
	/// a port monitor selects the handler.
	/// </summary>
	public abstract class RegisteredPortHandler
	{
	}
}
