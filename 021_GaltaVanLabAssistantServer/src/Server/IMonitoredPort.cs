/*
 * Declares a read-only integer count of the bytes buffered for a port.
 */
namespace GaltaVan.LabAssistant.Server.Server 
{
    public interface IMonitoredPort 
    {
        int NumBufferedBytes 
        {
            get;
        }
        
    }
}
