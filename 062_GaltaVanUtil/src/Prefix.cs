namespace GaltaVan.Util
{
	public class Prefix
	{
	}
}
