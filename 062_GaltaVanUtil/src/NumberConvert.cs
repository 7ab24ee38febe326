namespace GaltaVan.Util
{
	public class NumberConvert
	{
	}
}
