/*
 * Registers two RPC client classes with RPCDatabase under fixed numbers, then reacts to client
 * connections. Only a TAM4CalorimeterRPC client leads to a CalorimeterServerDevice being
 * constructed, and only when CalorimeterServerDevice.getIdDevice returns a positive id. RPC and
 * dataset exceptions from that lookup or construction go to Unexpected.exception instead of
 * reaching the caller.
 */
using System;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.LabAssistant.DataSets;
using GaltaVan.Com;
using GaltaVan.LabAssistant.Server.Device;
using GaltaVan.DataSets;
using System.Net.Sockets;
using GaltaVan.LabAssistant.ServerCore;
using GaltaVan.Data.SqlClient;
using GaltaVan.Configuration;
using GaltaVan.Configuration.Com;
using GaltaVan.Util;

namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Tam4.Calorimeter
{
	// The product class for the server; registers client classes and triggers device instance creation.
	//
	public class CalorimeterServerProduct : ServerRPCProduct
	{
		/// <summary>
		/// A static constructor runs once, before the type is first used, so both registrations
		/// happen before any connection callback on this product.
		/// </summary>
		static CalorimeterServerProduct() {
			RPCDatabase.registerRPCClientClass(typeof(TAM4CalorimeterRPC), 9239);
			RPCDatabase.registerRPCClientClass(typeof(TAM4CalorimeterSupervisorRPC), 9240);
		}

		public override void rpcClientConnected(RPCClient rpcClient) {
			try {
				if (!(rpcClient is TAM4CalorimeterRPC))
					return;

				int idDevice = CalorimeterServerDevice.getIdDevice(rpcClient);

				// An id of zero or below means no device is created for this connection.
				if (idDevice > 0) {
					Console.WriteLine("Creating CalorimeterServerDevice");
					new CalorimeterServerDevice(idDevice);
				}
			} catch (RPCException e) {
				Unexpected.exception(e);
			} catch (DataSetException e) {
				Unexpected.exception(e);
			}
		}
	}
}
