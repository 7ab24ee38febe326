/*
 * Describes the stirrer device interface type. It gives a fixed identifier, localized singular and
 * plural names, and small and large images. Each image is loaded from embedded resources anew on
 * every property read.
 */
using System.Drawing;

using GaltaVan.UI;
using GaltaVan.LabAssistant.Devices;
using GaltaVan.LabAssistant.Core;

namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Stirrers
{
	public class StirrerDeviceInterfaceType : IBaseDeviceInterfaceType
	{
		#region IBaseDeviceInterfaceType Members

		public string Identifier
		{
			get
			{
				// Fixed key string; unlike Name it is not localized.
				return "accessory.stirrer";
			}
		}

		public string Name
		{
			get
			{
				return LabAssistantResources.GetDefaultString("stirrer");
			}
		}

		public string PluralName
		{
			get
			{
				return LabAssistantResources.GetDefaultString("stirrers");
			}
		}

		public Image SmallImage
		{
			get
			{
				return ImageLoader.loadBitmapFromResource(typeof (StirrerDeviceInterfaceType), "syringe_sm.bmp", true);
			}
		}

		public Image LargeImage
		{
			get
			{
				return ImageLoader.loadBitmapFromResource(typeof (StirrerDeviceInterfaceType), "syringe_lg.bmp", true);
			}
		}

		#endregion
	}
}
