/*
 * Declares opening an RS232 session from a port handle at a caller-given baud rate.
 */
namespace GaltaVan.LabAssistant.Server.Device 
{
    public interface IRS232VarSpeedPortHandler 
    {
        IHandledRS232PortSession OpenPort (IPortHandle port, int baudrate);
    }
}
