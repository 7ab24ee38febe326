/*
 * Maps two RPC client classes to product ids, then on each client connection creates a
 * ThermostatServerDevice for regulator clients with a positive device id and ignores other
 * clients.
 */
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.Data;
using GaltaVan.DataSets;
using GaltaVan.DataSets.Util;
using TAM3BathRegulatorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathRegulatorRPC;
using TAM3BathSupervisorRPC = GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Thermostat.TAM4BathSupervisorRPC;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam3.Thermostat
{
	public class ThermostatServerProduct : ServerRPCProduct
	{
		static ThermostatServerProduct()
		{
			// The static constructor runs before the first instance is used, so both mappings
			// exist before any connection is handled.
			RPCDatabase.registerRPCClientClass(typeof(TAM3BathRegulatorRPC), RPCIds.PID_TAM2_THERMOSTAT);
			RPCDatabase.registerRPCClientClass(typeof(TAM3BathSupervisorRPC), RPCIds.PID_TAM2_THERMOSTAT_SUPERVISOR);
		}

		public override void rpcClientConnected(RPCClient rpcClient)
		{
			// RPC and data set failures are swallowed, so a failed lookup or construction leaves
			// that client without a device.
			try
			{
				// Registration of the device:
				if (!(rpcClient is TAM3BathRegulatorRPC))
					return;

				int idDevice = ThermostatServerDevice.getIdDevice(rpcClient);
				if (idDevice <= 0)
					return; // not registered

				new ThermostatServerDevice(idDevice, (TAM3BathRegulatorRPC)rpcClient);
			}
			catch (RPCException)
			{
			}
			catch (DataSetException)
			{
			}
		}
	}
}
