/*
 * Adds the numeric RPC identifiers 5200 through 5203 to the shared partial RPCIds class.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex
{
    public partial class RPCIds
    {
        public const int PID_TAM2_FLOWCONTROLLER = 5200;
        public const int PID_TAM2_LUNDPUMP = 5201;
        public const int PID_TAM2_TRIPLE_PERISTALTIC = 5202;
        public const int PID_TAM2_SOLCAL = 5203;

    }
}
