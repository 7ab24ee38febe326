using System;
using GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories;
using GaltaVan.Com.Socket;
using GaltaVan.Com;
using GaltaVan.Util;
using GaltaVan.Diagnostics;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.LundPump
{
    /** 
    Class created by UnitOpener. Determines LundPump type by inspecting send messages.
    @see UnitOpener
     @ingroup renbenex
    */
    internal class LundPumpUnitOpener : AccBoxUnit
    {
        public const bool UseRPC = true;
        ReceiverSocket receiver;
        AccBoxUnitInfo info;
        bool useRPC;

        int syringeType;
        double stepsPerMM;

        // Assume we dont have valid data
        bool receivedIntegerSteps = false;
        bool receivedFloatSteps = false;
        bool isConnected = false;

        /**
        Create a received-triggered lund pump unit.

        @see UnitOpener
        @param receiver Low-level connection info.
        @param info Unit info for device.
        */
        public LundPumpUnitOpener(ReceiverSocket receiver, AccBoxUnitInfo info)
            : base(receiver, info.Identifier)
        {
            this.receiver = receiver;
            this.info = info;
            this.useRPC = UseRPC;

            // RPC is used only when the accessory box has its stream bus enabled.
            if (!info.AccBoxInfo.StreamBusEnabled)
                useRPC = false;

            // '@' marks the newer pump; every other tag is treated as the old model.
            this.syringeType = (info.Tag == '@') ? LundPumpUnit.ST_LUND2 : LundPumpUnit.ST_OLD_LUND;
			this.stepsPerMM = (syringeType == LundPumpUnit.ST_LUND2) ? LundPumpUnit.LUND2_DEFAULT_STEPS_PER_MM : LundPumpUnit.OLDLUND_STEPS_PER_MM;
        }

        /**
        Initialize for newly opened device.
        */
        public override void initialize()
        {
            sendPrimitiveCommand('&');
        }

        private static readonly IDetailedLogger dbgLogger = LoggerManager.GetLogger(typeof(LundPumpUnitOpener));

        // This function will be called when all params are ready, if syringtype is Lund2.
        // The reason for this design is that the other lundpumpunits implement this function in their
        // own constructor, so they will always be ready to use when created.
        // However, this class is a temporary version of LundPumpUnit, and will be changed for an LundPumpUnit created
        // in this method when all data is retreived.
        private void checkConnect()
        {
            if (!isConnected) {
                if (!this.HasVersion)
                    return;

                // Firmware 0x213 and later waits for the float steps per mm, 0x212 for the integer
                // value, and older firmware connects at once.
                if (Version >= 0x213)
                    isConnected = receivedFloatSteps;
                else if (Version >= 0x212)
                    // If STEPS_PER_MM is not received
                    isConnected = receivedIntegerSteps;
                else if (Version >= 0)
                    isConnected = true;

                if (isConnected) {
					// Firmware 0x300 and above on RPC is left to the RPC path, so no unit is
					// created here.
					if (Version >= 0x300 && this.useRPC) {
                        return;
                    }
                    if (Version >= 0x300)
                        syringeType = LundPumpUnit.ST_LUND3;
                    if (Version >= 0x216)
                        sendPrimitiveCommand('u', 1);

                    dbgLogger.Warn(String.Format(  "(Not really a warning) Creating a LundPumpUnit. Version: {0}, Identifier: {1}, syringeType: {2}, stepsPerMM: {3}, receivedIntegerSteps: {4}, receivedFloatSteps: {5}",
                        Version, info.Identifier, syringeType, DoubleUtilities.toString(stepsPerMM), receivedIntegerSteps, receivedFloatSteps));
                    LundPumpUnit newUnit;
                    newUnit = new LundPumpUnit(receiver, info.Identifier, Version, syringeType, stepsPerMM);

                    newUnit.initialize();
                                        
                    // The new unit takes over this unit's slot before this one is closed, so
                    // incoming messages keep a handler.
                    this.Replace(newUnit);
                    this.close();

                    Connector c = new Connector(newUnit);
                    // The server device is built on its own thread, away from the receive path.
                    ThreadEx newThread = new ThreadEx(c.DoConnect);
                    newThread.Start();
                }
            }
        }

        class Connector
        {
            private LundPumpUnit lundPumpUnit;
            internal Connector(LundPumpUnit lundPumpUnit) {
                this.lundPumpUnit = lundPumpUnit;
            }
            internal void DoConnect() {
                new LundPumpServerDevice(lundPumpUnit);
            }
        }


        // For pumps with syringe type LS_LUND2
        //! Process integer commands from base
        protected override void processIntegerCommand(char ch, int value)
        {
            switch (ch) {
                case 'A':
                    // A float value, being more exact, is never overwritten by a later integer
                    // value.
                    if (!receivedFloatSteps)
                        this.stepsPerMM = value;
                    receivedIntegerSteps = true;
                    break;
                default:
                    base.processIntegerCommand(ch, value);
                    break;
            }
            checkConnect();
        }

        //! Process float commands from base
        protected override void processFloatCommand(char ch, float value)
        {
            switch (ch) {
                case 'a':
                    this.stepsPerMM = value;
                    receivedFloatSteps = true;
                    break;
                default:
                    base.processFloatCommand(ch, value);
                    break;
            }
            checkConnect();
        }
    }
}
