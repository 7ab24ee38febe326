/*
 * Extends the RS232 session with a close-if-empty call that returns a boolean outcome.
 */
namespace GaltaVan.LabAssistant.Server.Device
{
    public interface IMonitoredRS232PortSession : IHandledRS232PortSession
    {
        bool CloseIfEmpty ();
    }
}
