using System.Collections.Generic;
using System.Net.Sockets;

using GaltaVan.Emit;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Server.Log;
using GaltaVan.LabAssistant.Server.MockBus;
using GaltaVan.LabAssistant.Server.Core;
using GaltaVan.DataStructures;
using GaltaVan.Com.Socket;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories
{
    /// <summary>
    /// Wires a virtual serial port so the lab software can talk to emulated accessory-box devices;
    /// Open must precede use and Close stops every added device before the socket closes.
    /// </summary>
    public class AccBoxEmulator
    {
        readonly AccBoxStreamBusMonitor m_streamBusMonitor;
        readonly AccBoxStreamBusEmulator m_streamBusEmulator;
        readonly AccBoxSocket m_accBoxSocket;
        readonly ReceiverSocket m_computerReceiver;

        List<MockRemoteDevice> remoteDevices = new List<MockRemoteDevice>();

        public AccBoxEmulator()
        {
            var accBoxFemSocket = new BottomFemaleSocket();

            // the AccBoxSocket object sits on top of the bottom half of the virtual serial port.
            // the Access Box itself sits at the top half.
            // two racks are thus sitting on *the same* underlying socket. this deems operations on the AccBox *visible* to our software.
            var temperatureLogicReceiver = accBoxFemSocket.getSocket(true);
            m_computerReceiver = accBoxFemSocket.getSocket(false);
            // The box is configured at 57600 baud; the socket it feeds is the other half of the
            // same virtual port the computer side reads.
            var accBoxInfo = new AccBoxInfo(57600, true);
            m_accBoxSocket = new AccBoxSocket(temperatureLogicReceiver, accBoxInfo);

            m_streamBusMonitor = new AccBoxStreamBusMonitor(m_accBoxSocket);
            m_streamBusMonitor.Address = null; // "null" is MASTER
            m_streamBusEmulator = new AccBoxStreamBusEmulator(m_streamBusMonitor);
        }

        public void Open()
        {
            // The bus emulator is started before the socket opens, so traffic arriving on open has
            // a running bus to go to.
            m_streamBusEmulator.Start();
            m_accBoxSocket.open();
        }

        public void Close()
        {
            // Remote devices stop first so none keeps using the socket or bus while they shut
            // down.
            foreach (var d in remoteDevices)
                d.stop();

            m_accBoxSocket.close();
            m_streamBusEmulator.Stop();
        }

        public AccBoxStreamBusEmulator StreamBus
        {
            get { return m_streamBusEmulator; }
        }

        /// <summary>
        /// Hand this socket to code that expects a serial port; it is the computer-side half of the
        /// virtual port.
        /// </summary>
        public ReceiverSocket EmulatedSerialPortSocket
        {
            get { return m_computerReceiver; }
        }

        /// <summary>
        /// Devices added here are stopped by Close; the list is not synchronized, so add devices
        /// from one thread.
        /// </summary>
        public void AddRemoteDevice(MockRemoteDevice device)
        {
            remoteDevices.Add (device);
        }
    }
}
