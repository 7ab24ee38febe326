namespace GaltaVan.Util
{
	public class Unit
	{
	}
}
