/*
 * Declares Open and Close plus a read-only failure flag for a USB port session.
 */
namespace GaltaVan.LabAssistant.Server.Device
{
    public interface IHandledUSBPortSession
    {
        void Open ();
        void Close ();
        bool Failed { get; }
    }
}
