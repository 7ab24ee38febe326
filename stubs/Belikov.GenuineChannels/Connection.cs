// Stand-in for Belikov.GenuineChannels (the remoting library): the kinds of connection a security
// session may ask for. Over the TCP channel every call takes the channel's own connection.
namespace Belikov.GenuineChannels.Connection
{
	public enum GenuineConnectionType
	{
		Persistent,
	}
}
