namespace GaltaVan.LabAssistant.PingServer
{
	/// <summary>
	/// The message kinds of the ping protocol (the byte after the header and the version): a
	/// client's ping and the server's answer with its service providers.
	/// </summary>
	internal enum ResponseCode
	{
		PingRequest = 1,
		Response = 2,
	}
}
