/*
 * Tracks and drives a thermostat's vacuum pump through the bath regulator RPC. The constructor
 * records whether the RPC offers the pump call. Start reads the stored hasPump flag and pushes the
 * current local state. The Active setter sends a new state only when it differs from the last one
 * sent, then reports the change to the device.
 */
using GaltaVan.DataSets;
using System;
using GaltaVan;
using GaltaVan.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using TAM3BathRegulatorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorRPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
   class VacuumPumpManager
    {
        BathSupervisorServer server;

        internal VacuumPumpManager(BathSupervisorServer server)
        {
            this.server = server;

            TAM3BathRegulatorRPC bathRegulator = server.bathRegulator;

            // The RPC support check happens once here, so later calls rely on this cached flag.
            if (bathRegulator.implements("setVacuumPumpActive"))
            {
                rpcImplementsVacuumPump = true;
            }
        }

        void SendState(bool state)
        {
            server.bathRegulator.setVacuumPumpActive(state);

            sentActive = state;
        }



        internal void Start()
        {
            // ImplementsVacuumPump and the Active setter read this value, so Start must run before
            // either is used.
            boolValHasPump = (BooleanValue) server.device.ThermostatData
                .getValue("persistentData.publicData.vacuumPump.hasPump");

            if (rpcImplementsVacuumPump)
            {
                SendState(isActive);
            }

        }

        bool rpcImplementsVacuumPump;

        internal bool ImplementsVacuumPump
        {
            get
            {
                if (!rpcImplementsVacuumPump)
                {
                    return false;
                }

                // The pump counts as present only when the RPC supports it and the stored data
                // says a pump is fitted.
                if(!boolValHasPump.GetRaw())
                {
                    return false;
                }

                return true;
            }
        }

        bool isActive;

        BooleanEx sentActive;

        BooleanValue boolValHasPump;

        internal bool Active
        {
            get
            {
                return isActive;
            }
            set
            {
                if (!this.ImplementsVacuumPump)
                {
                    throw new InvalidOperationException("Vacuum pump not supported");
                }

                // Skips both the RPC and the change report when the last sent state is known and
                // equals the new value.
                if (sentActive.Valid && value == sentActive)
                {
                    return;
                }

                SendState(value);

                // isActive is updated only after SendState returns, so if the RPC throws, the
                // local state keeps its old value.
                isActive = value;

                server.device.DeviceImpl.ReportVacuumPumpActiveChanged();
            }
        }
    }
}
