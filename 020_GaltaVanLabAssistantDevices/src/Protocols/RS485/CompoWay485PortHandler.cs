/*
 * Opens a CompoWay RS-485 bus on a serial port for the server's port-handling framework. OpenPort
 * chooses a plain COM socket or an FTDI socket by the handle's type, both at 9600 baud, 7 data
 * bits, even parity and two stop bits. It wraps the socket in a CompoWay485Bus and a
 * CompoWayBusManager and returns a Session whose Open and Close forward to that manager.
 */
using System.IO.Ports;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Server.Server;

namespace GaltaVan.LabAssistant.Devices.Protocols.RS485
{
    public class CompoWay485PortHandler : IRS232PortHandler
    {
        class Session : IHandledRS232PortSession
        {
            CompoWayBusManager busManager;
            internal Session(CompoWayBusManager busManager)
            {
                this.busManager = busManager;
            }

            public void Open()
            {
                busManager.Open();
            }

            public void Close()
            {
                busManager.Close();
            }

            /// <summary>
            /// Always false, so callers never see this session as failed.
            /// </summary>
            public bool Failed
            {
                get { return false; }
            }
        }
        #region IRS232PortHandler Members

        public IHandledRS232PortSession OpenPort(IPortHandle portHandle)
        {
            RS232PortSettings settings = new RS232PortSettings(9600);
            settings.databits = 7;
            settings.stopbits = StopBits.Two;
            settings.parity = Parity.Even;


            ReceiverSocket socket = null;
            if (portHandle is ComPortHandle)
            {
                int comPort = ((ComPortHandle) portHandle).ComPort;
                socket = new FrameworkRS232Socket(comPort, settings);
            }
            if (portHandle is FTDIPortHandle)
            {
                string serialNo = ((FTDIPortHandle) portHandle).SerialNo;

                FTDI232Socket ftdiSocket = new FTDI232Socket(serialNo, settings);
                // Only the FTDI path sets this option; the COM socket gets the line settings
                // alone.
                ftdiSocket.LowerRTSAfterEachPacket = true;
                socket = ftdiSocket;
            }

            // Any other handle type is rejected before a bus is built.
            if (socket == null)
                throw new System.IO.IOException("Unknown type of PortHandle");

            CompoWay485Bus bus = new CompoWay485Bus(socket);
            CompoWayBusManager busManager = new CompoWayBusManager(bus);

            // The bus is not opened here; it opens when the caller calls Open on the returned
            // session.
            Session session = new Session(busManager);
            return session;
        }

        #endregion
    }
}
