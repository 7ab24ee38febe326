/*
 * Creates the RPC client class registered for a product id. createRPC looks up the type with
 * RPCDatabase.getRPCClass(info.idProduct), and construct finds a public constructor taking
 * (ReceiverSocket, ExtensiveRPCInfo) by reflection, invokes it and casts the result to RPCClient.
 * construct returns null when there is no such constructor, or after reporting an exception thrown
 * by the invocation or the cast. createRPC turns that null, and a product id with no registered
 * type, into an IOException.
 */
using System ;

using GaltaVan.LabAssistant.Devices.Com ;
using GaltaVan.LabAssistant.Devices.Com.Rpc ;

using GaltaVan.Util ;
using GaltaVan.Com.Socket ;

namespace GaltaVan.LabAssistant.Server.Server
{
	public class RPCFactory
	{
		private static RPCClient construct( Type rpcClass, ReceiverSocket receiver, ExtensiveRPCInfo info )
		{
			try
			{
				System.Reflection.ConstructorInfo ci = rpcClass.GetConstructor( new Type[] { typeof( ReceiverSocket ), typeof( ExtensiveRPCInfo ) } ) ;
				if ( ci == null )
					return null ;

				object rpcObj = ci.Invoke( new object[] { receiver, info } );

				RPCClient rpcClient = (RPCClient)rpcObj ;
				
				Console.WriteLine( rpcClass.FullName + " created" ) ;
				
				return rpcClient ;
			}
			catch ( Exception ex )
			{
				Unexpected.exception( ex ) ;
				return null ;
			}
		}
		
		public static RPCClient createRPC( ReceiverSocket receiver, ExtensiveRPCInfo info )
		{
			int idProduct = info.idProduct ;

			Type type = RPCDatabase.getRPCClass( idProduct ) ;
			if ( type != null )
			{
				RPCClient c = construct( type, receiver, info ) ;
				if ( c != null )
				{
					return c ;
				}
				else
				{
					throw new System.IO.IOException( "Could not create rpc. idProduct = " + idProduct + " className = " + type.Name ) ;
				}
			}
			
			throw new System.IO.IOException( "Unknown rpc product id" ) ;
		}
	}
}
