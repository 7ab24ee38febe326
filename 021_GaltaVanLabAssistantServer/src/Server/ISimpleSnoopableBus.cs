/*
 * Declares a bus that registers IPacketSnooper listeners and sends a packet to an address and
 * port.
 */
namespace GaltaVan.LabAssistant.Server.Server 
{
    using GaltaVan.Com;

    public interface ISimpleSnoopableBus 
    {
        void AddSnooper (IPacketSnooper snooper);
        void RemoveSnooper (IPacketSnooper snooper);
        void SendPacket (Packet packet, int address, int port);
    }
}
