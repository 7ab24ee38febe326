/*
 * Declares opening an RS232 session from a port handle, with no baud rate argument.
 */
namespace GaltaVan.LabAssistant.Server.Device 
{
    public interface IRS232PortHandler 
    {
        IHandledRS232PortSession OpenPort (IPortHandle port);
    }
}
