namespace GaltaVan.Util
{
	public class TextConvert
	{
	}
}
