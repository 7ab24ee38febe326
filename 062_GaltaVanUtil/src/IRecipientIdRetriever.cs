namespace GaltaVan.Util
{
	/// <summary>
	/// Tells which remote recipient (for example the channel URI of a client) a remote object
	/// belongs to, so that a dispatcher can drop every handler of a recipient that is gone.
	/// </summary>
	public interface IRecipientIdRetriever
	{
		object GetRecipientId(System.MarshalByRefObject mbr);
	}
}
