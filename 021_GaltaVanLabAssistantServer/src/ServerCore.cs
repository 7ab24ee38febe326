using System ;

using GaltaVan.Util ;
using GaltaVan.Diagnostics ;
using GaltaVan.Com ;
using GaltaVan.Com.Socket ;

using GaltaVan.LabAssistant.Devices.Com ;

namespace GaltaVan.LabAssistant.Server
{
	/// <summary>
	/// Static holder for a per-process instance id, drawn at random once when the class initializes
	/// and read through IdInstance, plus a logger and a lock object. The private constructor stops
	/// it from being created.
	/// </summary>
	public class ServerCore
	{
		private ServerCore()
		{
		}
		
		static IDetailedLogger dbgLogger = LoggerManager.GetLogger( typeof( ServerCore ) ) ;
		
		private static int idInstance = new Random().Next() ;
		public static int IdInstance
		{
			get{ return idInstance ; }
		}
		
		static object logMutex = new object() ;
	}
}
