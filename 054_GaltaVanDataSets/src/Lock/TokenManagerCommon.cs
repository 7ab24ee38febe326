/*
 * Holds the integer command codes 1 to 6, shared by inheritance; ServerWriteTokenManager writes
 * and reads them as each packet's leading byte.
 */
namespace GaltaVan.DataSets.Lock
{
	/// <summary> Command codes shared by the token managers.</summary>
	public class TokenManagerCommon
	{
		internal const int CMD_TOKEN_REQUEST = 1;
		internal const int CMD_TOKEN_GRANTED = 2;
		internal const int CMD_RETURN_TOKEN_PLEAD = 3;
		internal const int CMD_TOKEN_RETURNED = 4;
		internal const int CMD_TOKEN_REQUEST_REPEAT = 5;
		internal const int CMD_PING = 6;
		
		public TokenManagerCommon()
		{
		}
	}
}
