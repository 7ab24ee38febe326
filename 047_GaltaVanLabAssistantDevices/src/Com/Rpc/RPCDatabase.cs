/*
 * Static registry that maps product ids to the RPC client type to use, with one fallback type for
 * products that were never registered.
 */
using System;
using System.Collections;
using GaltaVan.Util;


namespace GaltaVan.LabAssistant.Devices.Com.Rpc
{
	public class RPCDatabase
	{
		private static System.Type unknownRPCClientClass;
		
		private static Hashtable registeredClasses = new Hashtable();

		public static System.Type getRPCClass(int idProduct)
		{
			Type cl = (System.Type)registeredClasses[new CInteger(idProduct)];
			if(cl != null) return cl;
			// Returns null if no fallback type has been set.
			return unknownRPCClientClass;
		}

		public static void registerRPCClientClass(System.Type rpcClass, 
			int idProduct)
		{
			// Registering the same product id again replaces the earlier type.
			registeredClasses[new CInteger(idProduct)] = rpcClass;
		}

		public static void setUnknownRPCClientClass(System.Type rpcClass)
		{
			unknownRPCClientClass = rpcClass;
		}
	}
}
