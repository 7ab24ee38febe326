namespace GaltaVan.Util
{
	/// <summary>A forward-only walk over elements.</summary>
	public interface IEnumeration
	{
		bool hasMoreElements();
		object nextElement();
	}
}
