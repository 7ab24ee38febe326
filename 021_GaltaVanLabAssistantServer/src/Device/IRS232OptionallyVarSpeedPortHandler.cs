namespace GaltaVan.LabAssistant.Server.Device
{
	using GaltaVan.Util;

	/// <summary>
	/// Opens a session on a port at the handler's own settings or at a chosen baud rate; an
	/// undefined baud rate keeps the handler's own.
	/// </summary>
	public interface IRS232OptionallyVarSpeedPortHandler : IRS232PortHandler, IRS232VarSpeedPortHandler
	{
		IHandledRS232PortSession DoOpenPort(IPortHandle portHandle, IntEx baudrate);
	}
}
