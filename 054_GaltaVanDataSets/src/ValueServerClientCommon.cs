/*
 * Holds the socket ids and command codes shared by the value server and its clients. The socket
 * ids reuse the numbers 2 and 3 that also belong to commands, so the meaning of a number depends
 * on where it appears.
 */
using GaltaVan.Com;
using GaltaVan.Util;


namespace GaltaVan.DataSets
{
	#region ValueServerClientCommon
	internal class ValueServerClientCommon
	{
		internal const int ID_TOKENSOCKET		=	2;
		internal const int ID_SIDEBANDSOCKET	=	3;

		internal const int CMD_OPEN_CHANNEL		=	1;
		internal const int CMD_ALLOCATE_ID		=	2;
		internal const int CMD_ID_ALLOCATED		=	3;
		internal const int CMD_GREET_ME			=	4;
		internal const int CMD_WELCOME			=	5;
	}
	#endregion ValueServerClientCommon
}
