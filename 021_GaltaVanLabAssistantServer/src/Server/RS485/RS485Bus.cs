namespace GaltaVan.LabAssistant.Server.Server.RS485
{
using System;
using System.Threading;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Devices.Com;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Siemens95;
using GaltaVan.LabAssistant.Server.Device.Siemens95;
using GaltaVan.LabAssistant.Devices.Maxum;
using GaltaVan.LabAssistant.Server.Device.Maxum;
using GaltaVan.Util; 

    /// <summary>
    /// Wraps an RS485Port that works together with TokenBus.
    /// </summary>
    public class RS485Bus : TokenBus, SimpleBusInterface, IDoorMetaphor
    {
        #region Snooping on snooping
        /// <summary>
        /// This class is used to monitor socket errors. 
        /// The interface could perhaps be changed to avoid the need for this class...
        /// </summary>
        class WatchdogSnooper : SenderSocket
        {
            private readonly RS485Bus m_owner;
            // Some more or less random watchdog timeout.
            private MiniWatchdog m_mw_receiveBackwardPacket;

            internal WatchdogSnooper(RS485Bus owner)
            {
                m_owner = owner;
                // This watchdog is reset by every packet coming back from the bus. If nothing
                // arrives for 20 s, the MiniWatchdog fires under the "receiveBackwardPacket" name.
                m_mw_receiveBackwardPacket = new MiniWatchdog(TimeSpan.FromSeconds(20), "receiveBackwardPacket", dbgLogger); 
            }

            public override void receiveBackwardPacket(Packet packet, int hFrom)
            {
                m_mw_receiveBackwardPacket.Reset();
            }

            public override void senderFailed()
            {
                dbgLogger.Warn("sender failed"); 
            }
        }
        #endregion

        #region Fields

        private static GaltaVan.Diagnostics.ILogger dbgLogger = GaltaVan.Diagnostics.LoggerManager.GetLogger(typeof(RS485Bus)); 

        /// <summary>
        /// This is the physical bus which we are interacting with.
        /// For designing we usually (only?) use a socket multiplexer socket wrapping a comport physical connection.
        /// </summary>
        private readonly ReceiverSocket m_physBusSocket;

        // Lock sendPacket and the sending thread in Run
        private MutexMonitorStruct m_sendMutex = MutexMonitorStruct.Create();
	
        private readonly RS485Port m_rs485Port;

        private bool m_shouldTerminate; 
        private RS485Bus.WatchdogSnooper m_watchdogSnooper;

        #endregion
        #region Construction
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="physBusSocket">the socket we're gonna communicate with RS485 protocol.</param>
        /// <param name="address">address in the RS485 bus.</param>
        /// <param name="server">if true, bus token is given to the bus instance.</param>
        public RS485Bus(
            ReceiverSocket physBusSocket,
            int address,
            bool server)
        {
            m_physBusSocket = physBusSocket;

            // The port is created in non-loose mode.
            bool loose = false;
            m_rs485Port = new RS485Port(m_physBusSocket, address, loose);

            // The server instance starts holding the token, so one station on the bus can transmit
            // from the beginning.
            if (server)
            {
                m_rs485Port.SetToken(true);
            }

            // This snooper sees all traffic from the port. It exists only to feed the receive
            // watchdog and log sender failure.
            m_watchdogSnooper = new WatchdogSnooper(this);
            m_rs485Port.AddSnooper(m_watchdogSnooper); 
        }
        #endregion

        #region TokenBus stuff
        protected ReceiverSocket PhysicalBusSocket
        {
            get { return m_physBusSocket; }
        }
        #endregion

        #region Opening/Closing

        /// <summary>
        /// Call this method to start all threads used for reading and writing.
        /// </summary>
        public virtual void Open()
        {
			GaltaVan.Util.ThreadEx t = new ThreadEx(new ThreadStart(Run));
            t.Name = "RS485 Idle";
			// This is a background thread, so it does not keep the process alive if Close is never
			// called.
			t.IsBackground = true; 
            t.Priority = ThreadPriority.AboveNormal;
            t.Start();
        }

        /// <summary>
        /// Call this method before quitting the application. Includes shutting down threads and freeing resourses.
        /// </summary>
        public virtual void Close()
        {
            // Close only sets the flag. Run stops within about 20 ms, and the physical socket is
            // left open.
            m_shouldTerminate = true;
        }
        #endregion

        public void addSnooper(GaltaVan.Com.Socket.SenderSocket snooper)
        {
            m_rs485Port.AddSnooper(snooper); 
        }
        public void removeSnooper(GaltaVan.Com.Socket.SenderSocket snooper)
        {
            m_rs485Port.RemoveSnooper(snooper); 
        }
    
        #region IO
        /// <summary>
        /// Use this method to send data over something that acts as a RS485 bus. All sending is
        /// performed by <em>this</em> thread. This guarantees clean data with no overlaps.
        /// </summary>
        /// <param name="packet">Holds array of bytes as well as length and index of first byte.</param>
        /// <param name="address">Address of the receiving end.</param>
        /// <param name="port">Port in receiving end. See frame format of FIFO for more info.</param>
        public void sendPacket(Packet packet, int address, int port)
        {
            using (m_hd_sendPacket.CommenceDetection("sendPacket"))
            {
                // PostPacket only queues data. The shared mutex keeps it from running while Run is
                // flushing the buffer in TrySendBuffer.
                using (GaltaVan.Util.MutexMonitorLock l = m_sendMutex.Lock())
                {
                    m_rs485Port.PostPacket(address, port, packet.Data, packet.start, packet.Length);
                }
            }
        }
        
        /// <summary>
        /// Grants or revokes bus access.
        /// </summary>
        /// <param name="hasToken">True grants access. False revokes</param>
        public void setToken(bool hasToken)
        {
            m_rs485Port.SetToken(hasToken);
            return; 
        }
    
        private HangDetector m_hd_sendPacket = new HangDetector(); 
        private HangDetector m_hd_TrySendBuffer = new HangDetector(); 
        private void Run()
        {
            while (!m_shouldTerminate)
            {
                // The send buffer is flushed every 20 ms. This sets the minimum latency for a
                // posted packet.
                Thread.Sleep(20);
                
                using (m_hd_TrySendBuffer.CommenceDetection("TrySendBuffer"))
                {
                    using (GaltaVan.Util.MutexMonitorLock l = m_sendMutex.Lock())
                    {
                        m_rs485Port.TrySendBuffer();
                    }
                }
            }
        }
        #endregion

        #region IDoorMetaphor Members
        public bool couldTransmitImmediately(GaltaVan.Com.Packet packet)
        {
            return true;
        }
        #endregion
	}
}
