/*
 * Holds the shared device-type identifier constant for this peristaltic device.
 */
namespace GaltaVan.LabAssistant.Devices.Implementations.Renbenex.Accessories.Flow.Peristaltic3814
{
    public class PeristalticCommon
  	{
  		public const string IdDeviceType = "Peristaltic3814";
  		public PeristalticCommon()
  		{
  		}
  	}
} 
