/*
 * Declares an empty class that only this assembly can construct.
 */
namespace GaltaVan.LabAssistant.Server.Server
{
	public class DeviceComponentInfo
	{
		internal DeviceComponentInfo()
		{

		}
	}
}
