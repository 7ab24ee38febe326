/*
 * Declares per-board reading and writing of an info string and a type string, plus the hardware's
 * RPC version and slot number.
 */
using GaltaVan.LabAssistant.Dsp;
using GaltaVan.LabAssistant.TAM3Communication;


namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
    public interface IC166HardwareInterface
    {
        string ReadInfo(int board);
        void WriteInfo(int board, string info);
        string ReadType(int board);
        void WriteType(int board, string info);
        int RPCVersion { get; }
        int Slot { get; }
    }
}
