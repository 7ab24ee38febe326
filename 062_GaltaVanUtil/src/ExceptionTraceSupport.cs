namespace GaltaVan.Util
{
	public class ExceptionTraceSupport
	{
	}
}
