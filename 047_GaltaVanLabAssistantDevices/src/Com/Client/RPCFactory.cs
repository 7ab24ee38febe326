using System;
using System.Reflection;

using GaltaVan.Util;
using GaltaVan.LabAssistant.Util;
using GaltaVan.LabAssistant.Devices.Com.Rpc;
using GaltaVan.Com.Socket;
using GaltaVan.Com;

namespace GaltaVan.LabAssistant.Devices.Com.Client{
	/// <summary>
	/// Description of RPCFactory.
	/// </summary>
	public class RPCFactory{
		public RPCFactory()
		{
		}
		
		// get a class of RPCClient type created by its constructor, using the Reflection API.
		static Rpc.RPCClient construct(System.Type rpcClass, ReceiverSocket receiver, ExtensiveRPCInfo info)
		{
			// Check class, and get constructor signature
			// NB: i make the explorative parts of this more than necessary, to get space for error messages.
			try{
				Type[] ctypes = new Type[2];
				ctypes[0] = typeof(ReceiverSocket);
				ctypes[1] = typeof(ExtensiveRPCInfo);
				ConstructorInfo rpcCtor = rpcClass.GetConstructor(ctypes);
				if (rpcCtor == null)
				{
					return null;
				}
				Object[] cargs = new Object[2];
				cargs[0] = receiver;
				cargs[1] = info;
				Object rpcObj = rpcCtor.Invoke(cargs);
				Rpc.RPCClient ret = (Rpc.RPCClient)rpcObj;
				System.Console.WriteLine(rpcClass.FullName+" created");
				return ret;
			}catch(Exception e)
			{
				// Every failure is reported and turned into a null result, so callers must check
				// for null.
				Unexpected.exception(e);
				return null;
			}
		}
	}
}
