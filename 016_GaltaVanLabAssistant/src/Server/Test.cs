/*
 * Empty public class whose only constructor does nothing.
 */
namespace GaltaVan.LabAssistant.Server
{
	public class Test
	{
		public Test()
		{

		}
	}
}
