/*
 * Declares opening a USB session from a port handle and returning that session.
 */
namespace GaltaVan.LabAssistant.Server.Device
{
    public interface IUSBPortHandler
    {
        IHandledUSBPortSession OpenPort (IPortHandle port);
    }
}
