/*
 * Connects the packet socket chain to an FTDI serial device chosen by serial number. Opening
 * creates an FTDI232Implementation from the stored port settings and registers the nested Sender
 * with it as a snooper, through which incoming packets are relayed backward and sender failures
 * are reported. Outgoing packets pass through receiveForwardPacket to SendPacket. Send errors,
 * sends while closed and sender failures all go through NotifyReceiverFailed, which reports at
 * most once.
 */
using System;
using System.IO;
using GaltaVan.Com;
using GaltaVan.Com.Socket;
using GaltaVan.LabAssistant.Util;

namespace GaltaVan.LabAssistant.Server.Server
{
    public class FTDI232Socket : ReceiverSocket
    {

        #region Private data
        private string serialNo;
        private RS232PortSettings settings;
        private FTDI232Implementation ftdi232Implementation;
        private bool isConnected;
        private bool lowerRTSAfterEachPacket;
        private Sender sender;
        /// <summary>
        /// Upper bound on waiting for the RTS line to drop after a packet when
        /// LowerRTSAfterEachPacket is set.
        /// </summary>
        private TimeSpan durationRTSTimeout = TimeSpan.FromSeconds(1.0);

        #endregion

        #region Construction/Destruction
        public FTDI232Socket(string serialNo, RS232PortSettings settings)
        {
            this.serialNo = serialNo;
            this.settings = settings;
            this.sender = new Sender(this);
        }

        public FTDI232Socket(string serialNo, int baudrate) : this(serialNo, new RS232PortSettings(baudrate))
        {
        }
        #endregion

        #region Device properties
        public String SerialNo
        {
            get
            {
                return serialNo;
            }
        }

        public bool LowerRTSAfterEachPacket
        {
            get
            {
                return lowerRTSAfterEachPacket;
            }
            set
            {
                lowerRTSAfterEachPacket = value;
            }
        }
        #endregion

        #region Opening and closing

        /// <summary>
        /// Set on the first report and never cleared in this class, so receiverFailed runs at most
        /// once per socket; the flag is tested under the lock and receiverFailed is called after it
        /// is released.
        /// </summary>
        bool hasNotifiedFailure = false;
        private void NotifyReceiverFailed()
        {
            
            bool callReceiverFailed = false;
            lock (this)
            {
                callReceiverFailed = !hasNotifiedFailure;
                hasNotifiedFailure = true;
            }
            if (callReceiverFailed) receiverFailed();
        }

        public override void ReceiverOpen(bool open)
        {
            base.ReceiverOpen(open);
            if (open)
            {
                // Failures while creating or opening the device propagate to the caller,
                // IOException included.
                try
                {
                    ftdi232Implementation = new FTDI232Implementation(serialNo, settings.baudrate, settings.databits, settings.stopbits, settings.parity, settings.xOnxOff);
                    ftdi232Implementation.AddSnooper(sender);
                    ftdi232Implementation.Open();

                }
                catch (IOException)
                {
                    throw;
                }
            }
            else
            {
                // The snooper is removed first so nothing more is relayed from this device, and
                // the field is cleared before Close, so sends that start afterwards find null and
                // report a failure.
                FTDI232Implementation impl = ftdi232Implementation;
                if (impl != null) 
                {
                    impl.RemoveSnooper(sender);
                    ftdi232Implementation = null;

                    impl.Close();
                }

                
            }
        }

        public void open()
        {
            ReceiverOpen(true);
        }

        public void close()
        {
            ReceiverOpen(false);
        }
        #endregion

        #region ReceiverSocket Members

        public override void receiveForwardPacket(Packet packet, int hTarget)
        {
            // The field is read once so a concurrent close cannot turn it null between the check
            // and the send.
            FTDI232Implementation impl = ftdi232Implementation;
            if (impl != null)
            {
                try
                {
                    impl.SendPacket(packet);
                    if (lowerRTSAfterEachPacket)
                        impl.WaitForRTSDescent(durationRTSTimeout);
                }
                catch (IOException)
                {
                    NotifyReceiverFailed();
                }
            }
            else
                NotifyReceiverFailed();
        }

        public override bool isSuccessfullyConnected()
        {
            return isConnected;
        }
        #endregion

        #region SenderSocket class

        private class Sender : SenderSocket
        {
            private FTDI232Socket owner;

            internal Sender(FTDI232Socket owner)
            {
                this.owner = owner;
            }

            public override void receiveBackwardPacket(Packet packet, int hFrom)
            {
                // Incoming packets are pushed straight back up the chain by the owning socket.
                owner.relayBackwardPacket(packet, hFrom);
            }

            public override void senderFailed()
            {
                owner.NotifyReceiverFailed();
            }
        }
        #endregion
    }
}
