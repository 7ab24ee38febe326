namespace GaltaVan.DataSets
{
	/// <summary>
	/// Identifies the value server connection that a client value belongs to.
	/// </summary>
	public interface IValueServerContext
	{
	}
}
