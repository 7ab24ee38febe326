namespace GaltaVan.Util
{
	public class Unexpected
	{
	}
}
