namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// The kind of program that uses the core library. The client's names in the parts (desktop
	/// or embedded) are aliases of one value each.
	/// </summary>
	public enum ApplicationType
	{
		Client,
		ClientApp = Client,
		Desktop = Client,
		EmbeddedClient,
		ClientEmbedded = EmbeddedClient,
		Embedded = EmbeddedClient,
		Server,
		SecurityServer,
		ResultsDbServer,
		SystemUpdater,
		Console,
	}
}
