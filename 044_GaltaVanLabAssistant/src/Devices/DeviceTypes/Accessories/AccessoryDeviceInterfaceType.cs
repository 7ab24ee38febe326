/*
 * Describes the accessory device category with a fixed identifier, a singular and a plural display
 * name, and small and large syringe icons. Each image getter calls the resource loader again on
 * every read, with this type as the resource anchor.
 */
using System.Drawing;

using GaltaVan;
using GaltaVan.UI;
using GaltaVan.LabAssistant.UI;
using GaltaVan.LabAssistant.Experiments;
using GaltaVan.LabAssistant.Devices;


namespace GaltaVan.LabAssistant.Devices.DeviceTypes.Accessories
{
	public class AccessoryDeviceInterfaceType : IBaseDeviceInterfaceType
	{

		public AccessoryDeviceInterfaceType()
		{

		}

		#region IBaseDeviceInterfaceType Members

		public string Identifier
		{
			// The flow controller category's identifier, "accessory.flowControl", extends this one
			// with a dotted suffix.
			get { return "accessory"; }
		}

		public string Name
		{
			get { return "Accessory"; }
		}

		public string PluralName
		{
			get {return "Accessories";}
		}

		public System.Drawing.Image SmallImage
		{
			get
			{
				return ImageLoader.loadBitmapFromResource(typeof(AccessoryDeviceInterfaceType), "syringe_sm.bmp", true);
			}
		}


		public System.Drawing.Image LargeImage
		{
			get
			{
				return ImageLoader.loadBitmapFromResource(typeof(AccessoryDeviceInterfaceType), "syringe_lg.bmp", true);
			}
		}

		#endregion
	}
}
