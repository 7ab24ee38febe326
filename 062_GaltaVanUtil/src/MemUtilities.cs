namespace GaltaVan.Util
{
	public class MemUtilities
	{
	}
}
