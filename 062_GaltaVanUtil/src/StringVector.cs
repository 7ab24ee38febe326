namespace GaltaVan.Util
{
	public class StringVector
	{
	}
}
