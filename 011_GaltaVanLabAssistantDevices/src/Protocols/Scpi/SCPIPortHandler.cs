/*
 * Opens SCPI sessions on serial ports for COM-port handles. The line terminator is chosen from the
 * baud rate: CR at 2400 baud, LF at every other rate. When no rate is given, 9600 is used.
 */
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Protocols.Scpi;

namespace GaltaVan.LabAssistant.Devices.Protocols.Scpi {
    class SCPIPortHandler : IRS232PortHandler, IRS232VarSpeedPortHandler {
        public const int DefaultBaudrate = 9600;
        #region IRS232PortHandler
        
        public IHandledRS232PortSession OpenPort(IPortHandle portHandle, int baudrate) {
            // Any handle other than ComPortHandle is rejected with an IOException before a session
            // is built.
            if (!(portHandle is ComPortHandle)) {
                throw new System.IO.IOException("Unknown type of PortHandle");
            }

            int comPort = ((ComPortHandle)portHandle).ComPort;

            ASCIILineTerminator terminator = ASCIILineTerminator.LF;
            
            if (baudrate == 2400) {
                terminator = ASCIILineTerminator.CR;
            }
            return SCPIServerDeviceManager.CreateRS232SCPISession(comPort, baudrate, terminator);
        }


        public IHandledRS232PortSession OpenPort(IPortHandle portHandle) {
            return OpenPort(portHandle, DefaultBaudrate);
        }
        #endregion
    }
}
