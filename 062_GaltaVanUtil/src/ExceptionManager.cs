namespace GaltaVan.Util
{
	public class ExceptionManager
	{
	}
}
