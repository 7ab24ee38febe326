/*
 * Shared integer codes: two socket ids and a set of command codes. The command values are not
 * contiguous; the confirm codes 32, 33 and 34 sit apart from the rest. Each code must stay
 * distinct from the others in its group, or a receiver comparing against them could not tell two
 * commands apart.
 */
namespace GaltaVan.DataSets
{
	using GaltaVan.Util;
	
	public class ChannelCommon
	{
		internal const int ID_TOKENSOCKET = 1;
		internal const int ID_ROOTSOCKET = 2;
		
		internal const int CMD_WRITE_LOCK_AQUIRED = 1;
		internal const int CMD_UPLOAD_CHANGE_TO_SERVER = 3;
        internal const int CMD_UPLOAD_CHANGE_TO_SERVER_CONFIRM = 33;
        internal const int CMD_WRITE_LOCK_RELEASED = 4;
        internal const int CMD_GREET_ME = 9;
        internal const int CMD_WELCOME = 10;
        internal const int CMD_BLOCK = 11;
        internal const int CMD_BLOCK_CONFIRM = 32;
        internal const int CMD_UPLOAD_CHANGE_TO_CLIENT = 13;
        internal const int CMD_UPLOAD_CHANGE_TO_CLIENT_RECURSIVE = 14;
        internal const int CMD_UNBLOCK = 15;
        internal const int CMD_UPLOAD_CHANGE_TO_CLIENT_CONFIRM = 18;
        internal const int CMD_UPLOAD_CHANGE_TO_CLIENT_RECURSIVE_CONFIRM = 34;
        internal const int CMD_PING_TO_CLIENT = 19;
        internal const int CMD_CLOSE = 20;
        internal const int CMD_CLOSED = 21;
        internal const int CMD_DOWNLOAD_NONRECURSIVE = 22;
        internal const int CMD_DOWNLOADED_NONRECURSIVE = 23;
        internal const int CMD_LOCALCLIENT_DOWNLOAD_NONRECURSIVE = 26;
        internal const int CMD_LOCALCLIENT_DOWNLOADED_NONRECURSIVE = 28;
        internal const int CMD_UPLOAD_VALUE = 29;
        internal const int CMD_INSTANCIATE_VALUE = 30;
	}
}
