namespace GaltaVan.Util
{
	/// <summary>
	/// Makes the new instances that a pool hands out when it has none free.
	/// </summary>
	public interface IObjectCreator
	{
		object newInstance();
	}

	public delegate object CreateObjectHandler();
}
