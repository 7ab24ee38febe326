/*
 * Declares a callback that receives a packet with its address and port.
 */
namespace GaltaVan.LabAssistant.Server.Server 
{
    using GaltaVan.Com;

    public interface IPacketSnooper 
    {
        void SnoopedPacket (Packet packet, int address, int port);
    }
}
