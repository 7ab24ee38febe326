namespace GaltaVan.LabAssistant.Core
{
	/// <summary>
	/// The remoting lifetimes and call timeouts that LabAssistantCore sets up: the runtime's
	/// own, long ones, or short ones for debugging.
	/// </summary>
	public enum RemoteTimeouts
	{
		Normal,
		Lenient,
		DebugTimeouts,
	}
}
