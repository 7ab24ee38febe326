/*
 * A temporary unit that sends '&' and, on each integer or float reply, checks whether the device
 * version is known yet. Once a version is known, it swaps itself for a PeristalticUnit, closes,
 * and builds a PeristalticServerDevice on a separate thread. The swap is skipped when Version is
 * at least 256 and RPC is allowed. RPC is disabled whenever the box's stream bus is not enabled.
 */
using System;

using GaltaVan.Com.Socket;

using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Accessories;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
    /// <summary>
    /// Summary description for PeristalticUnitOpener.
    /// </summary>
    internal class PeristalticUnitOpener : AccBoxUnit
    {
        public const bool UseRPC = true;

        private ReceiverSocket receiver;
        private AccBoxUnitInfo info;
        /// <summary>
        /// Per-instance copy of UseRPC, set to false in the constructor when the stream bus is
        /// disabled.
        /// </summary>
        private bool useRPC;
        /// <summary>
        /// Set once a version is known, so checkConnect acts at most once per opener.
        /// </summary>
        private bool isConnected;

        public PeristalticUnitOpener(ReceiverSocket receiver, AccBoxUnitInfo info) : base(receiver, info.Identifier)
        {
            this.receiver = receiver;
            this.info = info;
            this.useRPC = UseRPC;
            if (!info.AccBoxInfo.StreamBusEnabled)
            {
                useRPC = false;
            }
        }

        /// <summary>
        /// Does not call base.initialize; only '&amp;' is sent.
        /// </summary>
        public override void initialize()
        {
            sendPrimitiveCommand('&');
        }

        private void checkConnect()
        {
            if (!isConnected)
            {
                // Without a version nothing changes, and the next reply tries again.
                if (!HasVersion)
                    return;

                isConnected = true;

                // isConnected is already true here, so this opener never creates a
                // PeristalticUnit.
                if (Version >= 256 && useRPC)
                    return;

                if (isConnected)
                {
                    # region V2

                    // The new unit is given to Replace before this opener is closed.
                    PeristalticUnit peristalticUnit = new PeristalticUnit(receiver, Identifier, Version);
                    Replace(peristalticUnit);
                    close();

                    Connector connector = new Connector(peristalticUnit);
                    // Runs on its own ThreadEx, so the reply handler that called checkConnect
                    // returns without waiting for the server device to be built.
                    ThreadEx connectorThread = new ThreadEx(new System.Threading.ThreadStart(connector.DoConnect));
                    connectorThread.Start();

                    # endregion
                }
            }
        }

        protected override void processIntegerCommand(char ch, int value)
        {
            // checkConnect runs after base handling of the reply.
            base.processIntegerCommand(ch, value);
            checkConnect();
        }

        protected override void processFloatCommand(char ch, float value)
        {
            base.processFloatCommand(ch, value);
            checkConnect();
        }

        # region --- Private classes ---

        private class Connector{
            PeristalticUnit peristalticUnit;
            
            internal Connector(PeristalticUnit peristalticUnit){
                this.peristalticUnit = peristalticUnit;
            }

            internal void DoConnect()
            {
                new PeristalticServerDevice(peristalticUnit);                
            }
        }
        # endregion
    }
}
