namespace GaltaVan.DataSets
{
	/// <summary>
	/// A session that values are changed in; ISessionParser turns it into text and back.
	/// </summary>
	public interface ISession
	{
	}
}
